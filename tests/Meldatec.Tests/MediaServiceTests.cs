using System;
using Meldatec.MediaService;
using Xunit;

namespace Meldatec.Tests
{
    /// <summary>
    /// Signing in and an album round trip through the program's MediaService proxy, which finds
    /// the service through its settings, as the program does before the Cache takes over.
    /// </summary>
    [Collection("Service settings")]
    public class MediaServiceTests
    {
        [Fact]
        public void SignsInOverHttpsAndKeepsAnAlbumThroughRenameAndSync()
        {
            using (StandIn standIn = new StandIn())
            using (MediaService.MediaService login = new MediaService.MediaService())
            using (MediaService.MediaService service = new MediaService.MediaService())
            {
                // Sign-in goes over HTTPS to MediaServiceURL, as Cache.GetLoginService sends it.
                login.Url = Properties.Settings.Default.MediaServiceURL.Replace("http://", "https://");
                Session session;
                long? uid;
                bool firstLogin, migrate;
                MeldatecNode home, media;
                Assert.Equal(ReturnCode.ErrorIncorrectPassword, login.Authenticate(StandIn.Email, "wrong", true, null, out session, out uid, out firstLogin, out home, out media, out migrate));
                Assert.Equal(ReturnCode.Success, login.Authenticate(StandIn.Email, StandIn.Password, true, null, out session, out uid, out firstLogin, out home, out media, out migrate));
                Assert.Equal(standIn.UserID, uid);
                Assert.True(firstLogin);
                string cookie = session.session_cookie;

                Album album = new Album { name = "Summer", start_date = new DateTime(2024, 7, 1), end_date = new DateTime(2024, 7, 3) };
                album.sections = new[] { new Section { name = "Beach" }, new Section { name = "Hills" } };
                Album created;
                Assert.Equal(ReturnCode.Success, service.NewAlbum(cookie, uid.Value, album, false, out created));
                Assert.Equal(new[] { "Beach", "Hills" }, Array.ConvertAll(created.sections, s => s.name));

                int[] versions, stale;
                Assert.Equal(ReturnCode.Success, service.UpdateAlbums(cookie, uid.Value, new[] { created.album_id }, new[] { created.version }, new Album { name = "Summer 2024" }, new[] { "name" }, out versions));
                Assert.Equal(ReturnCode.StaleVersion, service.UpdateAlbums(cookie, uid.Value, new[] { created.album_id }, new[] { created.version }, new Album { name = "Lost" }, new[] { "name" }, out stale));

                SynchronizeClientResults results;
                ClientVersions known = new ClientVersions { albums = new[] { new AlbumAndVersion { album_id = created.album_id, version = created.version, need_image_infos = true } }, groups = new GroupAndVersion[0] };
                Assert.Equal(ReturnCode.Success, service.SynchronizeClient(cookie, uid.Value, known, out results));
                Album synced = Assert.Single(results.outdated_albums);
                Assert.Equal("Summer 2024", synced.name);
                Assert.Equal(versions[0], synced.version);
                Assert.Equal(RegisteredUserType.Free, results.registered_user_global.type);
                Assert.Contains(results.new_albums, a => a.album_type == AlbumType.RecycleBin);

                standIn.Server.Data.ExpireSessions(uid.Value);
                Album again;
                Assert.Equal(ReturnCode.BadSession, service.GetAlbum(cookie, uid.Value, created.album_id, false, out again));
            }
        }
    }
}
