using System;
using System.IO;
using System.Linq;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Xunit;

namespace Meldatec.Tests
{
    /// <summary>
    /// The music library's jobs (MusicLibrary's CompleteUpload, the title edit and the delete
    /// button) through the signed-in Cache that Engine builds, against the media service stand-in.
    /// </summary>
    [Collection("Service settings")]
    public class MusicJobTests
    {
        // The account's clips and space used as the service holds them, through a second proxy.
        internal static SynchronizeClientResults Service(Engine engine)
        {
            SynchronizeClientResults results;
            using (MediaService.MediaService service = new MediaService.MediaService { Url = engine.StandIn.Server.ServiceUrl })
                Assert.Equal(ReturnCode.Success, service.SynchronizeClient(engine.Cache.SessionCookie, engine.Cache.UserID, new ClientVersions { audio_version = 0 }, out results));
            results.audio_clips = results.audio_clips ?? new AudioClip[0];
            return results;
        }

        // A clip as ImportMusicDialog.AudioTrack makes it from an .mp3 file.
        internal static LocalAudioClip NewClip(string title, int size)
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".mp3");
            byte[] bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            LocalAudioClip clip = Factory.Create<LocalAudioClip>();
            clip.Filename = file;
            clip.FileSize = size;
            clip.Title = title;
            clip.Format = AudioFormat.MP3;
            return clip;
        }

        [Fact]
        public void AddedClipIsUploadedThenRenamedAndDeletedOnTheService()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalAudioClip clip = NewClip("Rain", 300 * 1024);
                Assert.Equal(CacheResult.Success, engine.Cache.AddAudioClips(clip));
                engine.Settle();

                Assert.NotNull(clip.ServiceID);
                SynchronizeClientResults server = Service(engine);
                Assert.Equal("Rain", server.audio_clips.Single(c => c.audio_clip_id == clip.ServiceID.Value).title);
                Assert.Equal(300 * 1024, server.registered_user_local.space_used); // the bytes arrived whole (hash checked)
                Assert.Null(engine.Cache.FileCache[clip.UniqueID]); // and the local copy is dropped

                ObjectChange[] changes;
                using (UpdateContext context = new UpdateContext(clip))
                {
                    clip.Title = "Rain at night";
                    changes = context.Changes.ToArray();
                }
                Assert.Equal(CacheResult.Success, engine.Cache.UpdateAudioClip(clip, changes));
                engine.Settle();
                Assert.Equal("Rain at night", Service(engine).audio_clips.Single(c => c.audio_clip_id == clip.ServiceID.Value).title);

                Assert.Equal(CacheResult.Success, engine.Cache.RemoveAudioClips(clip));
                engine.Settle();
                Assert.DoesNotContain(Service(engine).audio_clips, c => c.audio_clip_id == clip.ServiceID.Value);
                Assert.DoesNotContain(engine.Cache.GetLocalRoot().AudioClips, c => c.UniqueID == clip.UniqueID);
            }
        }

        [Fact]
        public void SeveralClipsRenamedTogetherAllChangeOnTheService()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalAudioClip first = NewClip("Rain", 1024), second = NewClip("Wind", 2048);
                Assert.Equal(CacheResult.Success, engine.Cache.AddAudioClips(first, second));
                engine.Settle();

                ObjectChange[] changes;
                using (UpdateContext context = new UpdateContext(first))
                {
                    first.Title = "Weather";
                    changes = context.Changes.ToArray();
                }
                Assert.Equal(CacheResult.Success, engine.Cache.UpdateAudioClips(new[] { first.UniqueID, second.UniqueID }, first, changes));
                engine.Settle();

                AudioClip[] clips = Service(engine).audio_clips;
                Assert.Equal("Weather", clips.Single(c => c.audio_clip_id == first.ServiceID.Value).title);
                Assert.Equal("Weather", clips.Single(c => c.audio_clip_id == second.ServiceID.Value).title);
            }
        }
    }
}
