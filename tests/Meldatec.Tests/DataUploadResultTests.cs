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
