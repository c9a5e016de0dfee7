/*
 * Drives the signed-in Engine through whole jobs and checks each result both in the local cache
 * and in the service's own data, read back through a separate proxy. Helpers create albums and
 * images, read an album as the service stores it, and poll for conditions that finish on
 * background threads. Each test signs in first, because every helper passes the cache's session
 * cookie and user ID. Validate calls then run the sync that brings service-side changes into the
 * local root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Xunit;

namespace Meldatec.Tests
{
    /// <summary>
    /// One test per job below the screens, against the media service stand-in, through the
    /// signed-in Cache that Engine builds (see there for which parts of Cache.Load it leaves out).
    /// </summary>
    [Collection("Service settings")]
    public class JobTests
    {
        // The service's own view, through a second proxy with the same session.
        internal static MediaService.MediaService Service(Engine engine)
        {
            // Each call makes a new proxy holding only the URL, which callers dispose with using;
            // the session travels in each call's arguments.
            return new MediaService.MediaService { Url = engine.StandIn.Server.ServiceUrl };
        }

        /// <summary>
        /// Reads the album from the service and fails the test unless GetAlbum returns Success; the
        /// proxy is disposed before the album is returned.
        /// </summary>
        internal static Album ServerAlbum(Engine engine, long albumServiceId)
        {
            Album album;
            using (MediaService.MediaService service = Service(engine))
                Assert.Equal(ReturnCode.Success, service.GetAlbum(engine.Cache.SessionCookie, engine.Cache.UserID, albumServiceId, true, out album));
            return album;
        }

        /// <summary>
        /// Polls the condition every 50 ms for at most 400 tries, about 20 seconds, then asserts it
        /// once more, so a condition that never holds fails the test instead of hanging it.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 400 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        // Images made on the service (no upload) and brought down by the periodic sync.
        internal static void NewServerImages(Engine engine, long albumServiceId, ImageInfo[] images)
        {
            // The album's current version is read first and passed to NewImages alongside its ID.
            Album server = ServerAlbum(engine, albumServiceId);
            int? version;
            ImageInfo[] added;
            FileUploadState[] states;
            // Each image's original_filesize is passed as its own array, in the same order as the
            // images.
            using (MediaService.MediaService service = Service(engine))
                Assert.Equal(ReturnCode.Success, service.NewImages(engine.Cache.SessionCookie, engine.Cache.UserID, server.album_id, server.version, images, null, null, images.Select(i => i.original_filesize).ToArray(), false, null, out version, out added, out states));
            // Validate runs the sync so that the new images reach the local cache before this
            // returns.
            Assert.Equal(ReturnCode.OK, engine.Cache.Validator.Validate());
        }

        internal static LocalAlbum NewAlbum(Engine engine, string name)
        {
            LocalAlbum album = LocalAlbum.CreateDefault(engine.Cache.GetLocalRoot());
            album.Name = name;
            Assert.Equal(CacheResult.Success, engine.Cache.AddAlbum(album));
            // Settle runs before returning because callers read album.ServiceID straight away, and
            // it must already be set.
            engine.Settle();
            return album;
        }

        [Fact]
        public void SignsInCreatesTheLocalDatabaseAndSignsInAgainWithTheSavedSession()
        {
            using (Engine engine = new Engine())
            {
                // A wrong password is tried first, so the failed sign-in must leave the engine
                // able to sign in on the next call.
                Assert.Equal(ReturnCode.ErrorIncorrectPassword, engine.SignIn("wrong"));
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                Assert.Equal(DatabaseFileStatus.Ok, DataManagement.QueryDatabaseFileStatus(engine.Cache.UserID));
                Assert.True(engine.Cache.IsActive);
                // The first validation brought the account's own albums (the recycle bin).
                Assert.Contains(engine.Cache.GetLocalRoot().Albums, a => a.AlbumType == AlbumType.RecycleBin);

                LocalAlbum album = NewAlbum(engine, "Kept");
                // SignInAgain reuses the saved session, and the album created before it must still
                // be there with the same ServiceID.
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                Assert.Contains(engine.Cache.GetLocalRoot().Albums, a => a.Name == "Kept" && a.ServiceID == album.ServiceID);

                // Expiring the user's sessions on the service makes the saved session unusable, so
                // the next SignInAgain reports BadSession.
                engine.StandIn.Server.Data.ExpireSessions(engine.Cache.UserID);
                Assert.Equal(ReturnCode.BadSession, engine.SignInAgain());
            }
        }

        [Fact]
        public void ANewAlbumReachesTheServiceAndAServerSideRenameComesBackWithTheNextSync()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalAlbum album = NewAlbum(engine, "Summer");
                Assert.NotNull(album.ServiceID);
                Album server = ServerAlbum(engine, album.ServiceID.Value);
                Assert.Equal("Summer", server.name);
                // A new album carries exactly one section on the service.
                Assert.Single(server.sections);

                int[] versions;
                // Only the name changes: the Album passed holds just that field, the field list
                // names only "name", and the version read above goes with it.
                using (MediaService.MediaService service = Service(engine))
                    Assert.Equal(ReturnCode.Success, service.UpdateAlbums(engine.Cache.SessionCookie, engine.Cache.UserID, new[] { server.album_id }, new[] { server.version }, new Album { name = "Summer 2024" }, new[] { "name" }, out versions));

                // Validate runs the sync that brings the service-side rename into the local root.
                Assert.Equal(ReturnCode.OK, engine.Cache.Validator.Validate());
                Assert.Equal("Summer 2024", engine.Cache.GetLocalRoot().GetAlbum(album.UniqueID).Name);
            }
        }

        [Fact]
        public void AValidateCalledWhileAnotherRunsWaitsForItAndBothReturn()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                Validator validator = engine.Cache.Validator;
                // _count is private, so it is read through reflection; the test waits until it
                // reaches 1 to know that the first Validate is running.
                FieldInfo running = typeof(Validator).GetField("_count", BindingFlags.Instance | BindingFlags.NonPublic);
                ReturnCode[] codes = new ReturnCode[2];
                // Each lambda captures its own i from Select, so the threads write codes[0] and
                // codes[1] separately. Background threads do not keep the test process alive if
                // one hangs.
                Thread[] calls = Enumerable.Range(0, 2).Select(i => new Thread(() => codes[i] = validator.Validate()) { IsBackground = true }).ToArray();
                // The service, its data locked, holds the first run in its sync call until the second waits.
                lock (engine.StandIn.Server.Data.SyncRoot)
                {
                    calls[0].Start();
                    WaitFor(() => (int)running.GetValue(validator) == 1);
                    calls[1].Start();
                    // The second thread counts as blocked once its state has the WaitSleepJoin
                    // flag. Leaving the lock then lets the service answer the first run.
                    WaitFor(() => (calls[1].ThreadState & System.Threading.ThreadState.WaitSleepJoin) != 0);
                }
                // Each Join waits up to 30000 ms; both runs must finish, and both must return OK.
                Assert.True(calls[0].Join(30000) && calls[1].Join(30000), "a Validate did not return");
                Assert.Equal(new[] { ReturnCode.OK, ReturnCode.OK }, codes);
            }
        }

        [Fact]
        public void AnImportedVideoGetsItsRenditionsAndReachesTheService()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalAlbum album = NewAlbum(engine, "Clips");
                LocalSection section = album.Sections[0];
                // A unique temp name keeps repeated or parallel runs from sharing a clip.
                string clip = Path.Combine(Path.GetTempPath(), "meldatec-" + Guid.NewGuid().ToString("N") + ".mp4");
                // ffmpeg must be found on the PATH. It writes a 2-second, 640x480, 10 fps test
                // pattern encoded as mpeg4, overwriting any existing file (-y) without reading
                // stdin.
                using (Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -nostdin -y -f lavfi -i testsrc=size=640x480:rate=10:duration=2 -c:v mpeg4 \"" + clip + "\"") { UseShellExecute = false }))
                    ffmpeg.WaitForExit();

                // As the add-files command does, with the work queue running.
                PreimportResult preimport = engine.Cache.Importer.PreimportFiles(album, section, new[] { clip });
                Assert.Equal(PreimportStatus.Success, preimport.Status);
                engine.Cache.Importer.ImportFiles(album, section, null, preimport, false);
                LocalImage image = null;
                // Each poll reads the image back from DataCache through a one-use connection and
                // stops once PendingImport is false.
                WaitFor(() =>
                {
                    using (DataConnection dc = DataConnection.OneUse(engine.Cache.DataCache))
                        image = engine.Cache.DataCache.GetObject<LocalImage>(dc, section.Images[0].UniqueID, 1);
                    return !image.PendingImport;
                });
                // The full rendition keeps the clip's exact byte length.
                Assert.Equal(new FileInfo(clip).Length, image.FullRendition.FileSize);
                Assert.NotNull(image.ThumbnailRendition);
                // The thumbnail records its own size, scaled down from the clip's 640x480 frame.
                Assert.Equal(new[] { 119, 89 }, new[] { image.ThumbnailRendition.Width, image.ThumbnailRendition.Height });

                // The image is made on the service and its normal rendition uploaded; the
                // service makes its thumbnails from those bytes. (The upload then hands the
                // full-size file to FullSizeQueue, which Engine cannot build.)
                WaitFor(() =>
                {
                    // image_infos can be null until the image exists on the service, hence the
                    // null-conditional; the wait ends once a Thumbnail640x480 rendition is listed.
                    ImageInfo server = ServerAlbum(engine, album.ServiceID.Value).sections[0].image_infos?.FirstOrDefault();
                    return server != null && server.renditions.Any(r => r.rendition_type == ImageRenditionType.Thumbnail640x480);
                });
                File.Delete(clip);
            }
        }
    }
}
