using System.Xml;
using Meldatec.Backend;
using Meldatec.MediaService;
using Xunit;

namespace Meldatec.Tests
{
    // The result DataTransfer.UploadChunk builds from the service's reply to a chunk; the upload
    // operations read the finished upload from it and decide from it whether to send again.
    public class DataUploadResultTests
    {
        [Fact]
        public void LastChunkReplyGivesTheFinishedUpload()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<rsp stat=\"ok\"><UploadCompleteResult><new_version>7</new_version>"
                + "<image_info><image_id xmlns=\"http://dataaccessservice.meldatec.com/\">4411</image_id></image_info>"
                + "</UploadCompleteResult></rsp>");
            XmlNode rsp = doc.GetElementsByTagName("rsp")[0];

            DataUploadResult result = new DataUploadResult(DataTransferCode.Success, rsp.FirstChild);

            Assert.True(result.Successful);
            Assert.Equal(7, result.UploadCompleteResult.new_version);
            Assert.Equal(4411, result.UploadCompleteResult.image_info.image_id);
        }

        [Fact]
        public void OnlyConnectionAccountAndStateFailuresAreSentAgain()
        {
            Assert.True(new DataUploadResult(DataTransferCode.NetworkError).CanRetry);
            Assert.True(new DataUploadResult(DataTransferCode.AccountError, FileUploadError.StorageExceeded).CanRetry);

            DataUploadResult stateError = new DataUploadResult(DataTransferCode.UploadError, FileUploadError.StateError);
            Assert.True(stateError.CanRetry);
            Assert.True(stateError.NeedsStateUpdate);

            DataUploadResult checksum = new DataUploadResult(DataTransferCode.UploadError, FileUploadError.ChecksumError);
            Assert.False(checksum.CanRetry);
            Assert.False(checksum.NeedsStateUpdate);
            Assert.False(new DataUploadResult(DataTransferCode.ParameterError, FileUploadError.UnknownState).CanRetry);
        }
    }
}
