using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Operations;
using Xunit;

namespace Meldatec.Tests
{
    /// <summary>
    /// The error paths the jobs rest on, through the signed-in Cache that Engine builds, against
    /// the media service stand-in.
    /// </summary>
    [Collection("Service settings")]
    public class ErrorPathJobTests
    {
        // Cache's Connected/Disconnected handlers, as Cache.Load hooks them onto Connectivity.
        static ConnectivityEventHandler Handler(Engine engine, string name)
        {
            return (ConnectivityEventHandler)Delegate.CreateDelegate(typeof(ConnectivityEventHandler), engine.Cache, typeof(Cache).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic));
        }

        [Fact]
        public void ChangesMadeWhileTheServiceIsDownWaitOfflineAndReachItWhenTheProgramComesBackOnline()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                ConnectivityEventHandler connected = Handler(engine, "Connectivity_Connected"), disconnected = Handler(engine, "Connectivity_Disconnected");
                Connectivity.Connected += connected;
                Connectivity.Disconnected += disconnected;
                try
                {
                    Connectivity.ForceOnline(); // as Cache.Login does after signing in
                    engine.StandIn.Server.Stop();
                    LocalAlbum album = LocalAlbum.CreateDefault(engine.Cache.GetLocalRoot());
                    album.Name = "Made offline";
                    Assert.Equal(CacheResult.Success, engine.Cache.AddAlbum(album));

                    // The failed call took the program offline and its operation waits in the queue.
                    JobTests.WaitFor(() => !engine.Cache.IsActive);
                    Assert.False(Connectivity.IsOnlineFast);
                    Assert.Equal(1, engine.Cache.WorkQueue.Count);
                    Assert.Null(album.ServiceID);

                    // Back online (forced, as Cache.Login does: the periodic test would need a network
                    // interface besides loopback); Cache's Connected handler replays the queue.
                    engine.StandIn.Server.Start();
                    Connectivity.ForceOnline();
                    Assert.True(engine.Cache.IsActive);
                    engine.Settle();
                    Assert.NotNull(album.ServiceID);
                    Assert.Equal("Made offline", JobTests.ServerAlbum(engine, album.ServiceID.Value).name);
                }
                finally
                {
                    Connectivity.Connected -= connected;
                    Connectivity.Disconnected -= disconnected;
                    Connectivity.ForceOffline(); // as the process started: the other tests find it so
                }
            }
        }

        [Fact]
        public void AnAccountFilledUpOnTheServiceRefusesTheNextImport()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                string photo = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".jpg");
                using (FileStream stream = new FileStream(photo, FileMode.Create))
                    stream.SetLength(100 * 1024);
                try
                {
                    // The account's quota is a setting of the service's; SetActive (queued as
                    // Cache's Connected handler does) loads it.
                    engine.StandIn.Server.Data.SetUserSetting(engine.Cache.UserID, "user.capacity", "400000");
                    using (DataConnection dc = DataConnection.FromThreadContext(engine.Cache.DataCache))
                        engine.Cache.WorkQueue.EnqueueSetActive(dc);
                    engine.Settle();
                    LocalAlbum album = JobTests.NewAlbum(engine, "Full");
                    Assert.Equal(PreimportStatus.Success, engine.Cache.Importer.PreimportFiles(album, album.Sections[0], new[] { photo }).Status);

                    // A music clip fills most of it; the next sync brings the service's space used.
                    Assert.Equal(CacheResult.Success, engine.Cache.AddAudioClips(MusicJobTests.NewClip("Long song", 300 * 1024)));
                    engine.Settle();
                    Assert.Equal(ReturnCode.OK, engine.Cache.Validator.Validate());
                    Assert.Equal(300 * 1024, engine.Cache.GetLocalRoot().TotalSpaceUsed);
                    Assert.Equal(PreimportStatus.ExceedsAccountCapacity, engine.Cache.Importer.PreimportFiles(album, album.Sections[0], new[] { photo }).Status);
                }
                finally
                {
                    // The settings are the process's: put back the default quota for the tests after.
                    engine.StandIn.Server.Data.SetUserSetting(engine.Cache.UserID, "user.capacity", null);
                    using (DataConnection dc = DataConnection.FromThreadContext(engine.Cache.DataCache))
                    using (MediaService.MediaService service = new MediaService.MediaService { Url = engine.StandIn.Server.ServiceUrl })
                        ApplicationSettings.FromService(dc, engine.Cache.SessionCookie, engine.Cache.UserID, service);
                    File.Delete(photo);
                }
            }
        }

        [Fact]
        public void AMusicUploadTheServiceRefusesIsDroppedAndTheClipListIsValidatedAgain()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                OperationResult? upload = null;
                bool validateQueued = false;
                engine.Cache.WorkQueue.RanOne += (sender, e) => { if (e.Operation.Type == typeof(AudioClipUploadImpl).ToString()) upload = e.Result; };
                engine.Cache.WorkQueue.Enqueued += (sender, e) => validateQueued |= e.Operation.Type == typeof(ValidateImpl).ToString();
                // The clip's file grew after it was picked: the service refuses bytes beyond the size announced.
                LocalAudioClip clip = MusicJobTests.NewClip("Grown", 300 * 1024);
                clip.FileSize -= 1024;
                Assert.Equal(CacheResult.Success, engine.Cache.AddAudioClips(clip));

                // A failure, not a retry (after it the error dialog, which needs WPF, holds the queue
                // under the tests); the clip list is queued for validation, the clip and its file stay.
                JobTests.WaitFor(() => upload.HasValue);
                Assert.Equal(OperationResult.ServiceFailure, upload);
                Assert.True(validateQueued);
                Assert.Contains(clip, engine.Cache.GetLocalRoot().AudioClips);
                Assert.NotNull(engine.Cache.FileCache[clip.UniqueID]);
                SynchronizeClientResults server = MusicJobTests.Service(engine);
                Assert.Contains(server.audio_clips, c => c.audio_clip_id == clip.ServiceID.Value);
                Assert.Equal(0, server.registered_user_local.space_used);
            }
        }
    }
}
