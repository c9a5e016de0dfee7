/*
 * Checks DataTransfer against a StandIn service. One test signs in through MediaService, registers
 * a six-byte audio clip and sends it in two three-byte chunks, reading the service's refusals (a
 * repeated position, an exceeded storage limit) as DataTransferCode and FileUploadError values.
 * The other signs in through Engine, uploads two JPEG images to a new album and downloads their
 * thumbnail and web renditions, recording the image ids the completion callback reports. The class
 * joins an xUnit collection, so it does not run in parallel with the others in it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Meldatec.Backend;
using Meldatec.Credentials;
using Meldatec.MediaService;
using Xunit;

namespace Meldatec.Tests
{
    // DataTransfer.UploadChunk sends a chunk of an upload state to the service's transfer address
    // on the home node and turns the reply into a DataUploadResult; DownloadImageSet reads an
    // album's renditions back.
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
                // The session cookie from Authenticate is passed to every later service and
                // transfer call.
                string cookie = session.session_cookie;

                byte[] clip = { 1, 2, 3, 4, 5, 6 };
                string hash;
                // The clip's metadata carries its length and a Base64 MD5 of its bytes.
                using (MD5 md5 = MD5.Create())
                    hash = Convert.ToBase64String(md5.ComputeHash(clip));
                AudioClip[] added;
                FileUploadState[] states;
                int? audioVersion;
                Assert.Equal(ReturnCode.Success, service.NewAudioClips(cookie, uid.Value, 1, new[] { new AudioClip { filesize = clip.Length, hash = hash } }, out added, out states, out audioVersion));
                // NewAudioClips returns an upload state per clip; its id is what each chunk names.
                long stateId = states[0].upload_state_id;

                Cache cache = new Cache(new UserCredentials(uid.Value, StandIn.Email));
                // SetupService gives the Cache the home and media nodes from Authenticate, which
                // UploadChunk needs in order to send anything.
                cache.SetupService(home, media);
                DataTransfer transfer = new DataTransfer(cache);

                DataUploadResult first = transfer.UploadChunk(cookie, uid.Value, stateId, 0, new byte[] { 1, 2, 3 });
                Assert.True(first.Successful);
                // Only three of the six bytes are in, so the upload has no completion result yet.
                Assert.Null(first.UploadCompleteResult);

                // A chunk sent again at a position the service has passed.
                DataUploadResult again = transfer.UploadChunk(cookie, uid.Value, stateId, 0, new byte[] { 1, 2, 3 });
                Assert.Equal(DataTransferCode.UploadError, again.Code);
                Assert.Equal(FileUploadError.StateError, again.UploadCode);

                // A limit of 4 is below the clip's six bytes; the chunk at position 3 is then
                // refused with AccountError and StorageExceeded.
                standIn.Server.Data.SetStorageLimit(uid.Value, 4);
                DataUploadResult full = transfer.UploadChunk(cookie, uid.Value, stateId, 3, new byte[] { 4, 5, 6 });
                Assert.Equal(DataTransferCode.AccountError, full.Code);
                Assert.Equal(FileUploadError.StorageExceeded, full.UploadCode);

                standIn.Server.Data.SetStorageLimit(uid.Value, null);
                // Clearing the limit lets the identical chunk through, and reaching the clip's
                // full length yields the completion result.
                DataUploadResult last = transfer.UploadChunk(cookie, uid.Value, stateId, 3, new byte[] { 4, 5, 6 });
                Assert.True(last.Successful);
                Assert.NotNull(last.UploadCompleteResult);

                // No home node before sign-in: nothing is sent.
                Assert.Equal(DataTransferCode.Disconnected, new DataTransfer(new Cache(new UserCredentials(uid.Value, StandIn.Email))).UploadChunk(cookie, uid.Value, stateId, 0, clip).Code);
            }
        }

        [Fact]
        public void DownloadsEveryImageOfAnAlbumWhileTheCallerSaysToGoOn()
        {
            using (Engine engine = new Engine())
            using (Bitmap picture = new Bitmap(8, 6))
            using (MemoryStream jpeg = new MemoryStream())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                // An 8x6 bitmap saved as JPEG is the picture both images get.
                picture.Save(jpeg, ImageFormat.Jpeg);
                Album album = JobTests.ServerAlbum(engine, JobTests.NewAlbum(engine, "Two").ServiceID.Value);
                int? version;
                ImageInfo[] added;
                FileUploadState[] states;
                // Two images go into the album's first section against its current version, each
                // declared as jpeg.Length bytes.
                using (MediaService.MediaService service = JobTests.Service(engine))
                    Assert.Equal(ReturnCode.Success, service.NewImages(engine.Cache.SessionCookie, engine.Cache.UserID, album.album_id, album.version, new[] { new ImageInfo { section_id = album.sections[0].section_id }, new ImageInfo { section_id = album.sections[0].section_id } }, null, null, new[] { jpeg.Length, jpeg.Length }, false, null, out version, out added, out states));
                // The service makes each image's thumbnails from its uploaded picture.
                foreach (FileUploadState state in states)
                    Assert.True(engine.Cache.DataTransfer.UploadChunk(engine.Cache.SessionCookie, engine.Cache.UserID, state.upload_state_id, 0, jpeg.ToArray()).Successful);

                // Thumbnails are read whole, web renditions into a file; the callback says to go on after each read.
                foreach (ImageRenditionType type in new[] { ImageRenditionType.Thumbnail100x100, ImageRenditionType.Web })
                {
                    // Starts empty for each rendition type and collects ids in callback order.
                    List<long> arrived = new List<long>();
                    ImageSetResult result = engine.Cache.DataTransfer.DownloadImageSet(engine.Cache.SessionCookie, engine.Cache.UserID, album.album_id, null, type,
                        new DownloadImageSetOptions { DownloadShouldContinue = tag => true, DownloadImageCompleted = (tag, id, path) => { arrived.Add(id); return false; } });
                    Assert.Equal(DataTransferCode.Success, result.Code);
                    // Every added image arrives, in the order the service returned them, and the
                    // run is not reported as cancelled.
                    Assert.Equal(added.Select(i => i.image_id), arrived);
                    Assert.False(result.Cancelled);
                }
            }
        }
    }
}
