using System;
using System.Security.Cryptography;
using Meldatec.Backend;
using Meldatec.Credentials;
using Meldatec.MediaService;
using Xunit;

namespace Meldatec.Tests
{
    // DataTransfer.UploadChunk sends a chunk of an upload state to the service's transfer address
    // on the home node and turns the reply into a DataUploadResult.
    [Collection("Service settings")]
    public class DataTransferTests
    {
        [Fact]
        public void SendsAnUploadInChunksAndReadsTheServicesRefusals()
        {
            using (StandIn standIn = new StandIn())
            using (MediaService.MediaService service = new MediaService.MediaService())
            {
                service.Url = Properties.Settings.Default.MediaServiceURL;
                Session session;
                long? uid;
                bool firstLogin, migrate;
                MeldatecNode home, media;
                Assert.Equal(ReturnCode.Success, service.Authenticate(StandIn.Email, StandIn.Password, true, null, out session, out uid, out firstLogin, out home, out media, out migrate));
                string cookie = session.session_cookie;

                byte[] clip = { 1, 2, 3, 4, 5, 6 };
                string hash;
                using (MD5 md5 = MD5.Create())
                    hash = Convert.ToBase64String(md5.ComputeHash(clip));
                AudioClip[] added;
                FileUploadState[] states;
                int? audioVersion;
                Assert.Equal(ReturnCode.Success, service.NewAudioClips(cookie, uid.Value, 1, new[] { new AudioClip { filesize = clip.Length, hash = hash } }, out added, out states, out audioVersion));
                long stateId = states[0].upload_state_id;

                Cache cache = new Cache(new UserCredentials(uid.Value, StandIn.Email));
                cache.SetupService(home, media);
                DataTransfer transfer = new DataTransfer(cache);

                DataUploadResult first = transfer.UploadChunk(cookie, uid.Value, stateId, 0, new byte[] { 1, 2, 3 });
                Assert.True(first.Successful);
                Assert.Null(first.UploadCompleteResult);

                // A chunk sent again at a position the service has passed.
                DataUploadResult again = transfer.UploadChunk(cookie, uid.Value, stateId, 0, new byte[] { 1, 2, 3 });
                Assert.Equal(DataTransferCode.UploadError, again.Code);
                Assert.Equal(FileUploadError.StateError, again.UploadCode);

                standIn.Server.Data.SetStorageLimit(uid.Value, 4);
                DataUploadResult full = transfer.UploadChunk(cookie, uid.Value, stateId, 3, new byte[] { 4, 5, 6 });
                Assert.Equal(DataTransferCode.AccountError, full.Code);
                Assert.Equal(FileUploadError.StorageExceeded, full.UploadCode);

                standIn.Server.Data.SetStorageLimit(uid.Value, null);
                DataUploadResult last = transfer.UploadChunk(cookie, uid.Value, stateId, 3, new byte[] { 4, 5, 6 });
                Assert.True(last.Successful);
                Assert.NotNull(last.UploadCompleteResult);

                // No home node before sign-in: nothing is sent.
                Assert.Equal(DataTransferCode.Disconnected, new DataTransfer(new Cache(new UserCredentials(uid.Value, StandIn.Email))).UploadChunk(cookie, uid.Value, stateId, 0, clip).Code);
            }
        }
    }
}
