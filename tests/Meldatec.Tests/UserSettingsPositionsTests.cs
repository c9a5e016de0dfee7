using System.IO;
using Meldatec.UI;
using Xunit;

namespace Meldatec.Tests
{
    public class UserSettingsPositionsTests
    {
        [Fact]
        public void SavedPositionsSurviveTheSettingsFile()
        {
            // A random temp file keeps the test away from any real settings file; finally deletes
            // it even when an assert fails.
            string file = Path.Combine(Path.GetTempPath(), "Meldatec.Settings." + Path.GetRandomFileName() + ".xml");
            try
            {
                UserSettings.Load(file);
                WindowPositions positions = UserSettings.Instance.Positions;
                positions["AlbumsPage.ThumbnailSize"] = new PositionData(100.0);
                // The same name is saved a second time to check that it replaces the first entry,
                // not adds a second one.
                positions["AlbumsPage.ThumbnailSize"] = new PositionData(180.0);
                positions["AlbumsPage.AlbumListingWidth"] = new PositionData { Value = 2.5, IsStar = true };
                positions["LoginDialog"] = new PositionData { Left = 10, Top = 20, Width = 300, Height = 200, IsMaximized = true };
                UserSettings.Instance.Save();

                // Loading again reads from the file, so the asserts check what was written rather
                // than what is in memory.
                UserSettings.Load(file);
                positions = UserSettings.Instance.Positions;

                // Saving a name again replaces its entry.
                Assert.Equal(3, positions.Items.Count);
                Assert.Equal(180.0, positions["AlbumsPage.ThumbnailSize"].Value);
                Assert.True(positions["AlbumsPage.AlbumListingWidth"].IsStar);
                Assert.Equal(2.5, positions["AlbumsPage.AlbumListingWidth"].Value);
                PositionData login = positions["LoginDialog"];
                // Compared as double? so a missing value would show up as null, not 0.
                Assert.Equal(new double?[] { 10, 20, 300, 200 }, new[] { login.Left, login.Top, login.Width, login.Height });
                Assert.True(login.IsMaximized);

                // A name never saved reads as an entry without values.
                Assert.Null(positions["EditorPage.FilmstripSplitter"].Value);
                Assert.Null(positions["EditorPage.FilmstripSplitter"].Left);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void LocalSettingsFollowTheSignedInUser()
        {
            string file = Path.Combine(Path.GetTempPath(), "Meldatec.Settings." + Path.GetRandomFileName() + ".xml");
            try
            {
                UserSettings.Load(file);
                UserSettings.Instance.LastUserID = 1;
                UserSettings.Instance.Local.LastAlbumID = 11;

                // Changing LastUserID switches Local to the new user: its UserID is 2, and
                // LastAlbumID reads 0, not user 1's 11.
                UserSettings.Instance.LastUserID = 2;
                Assert.Equal(2, UserSettings.Instance.Local.UserID);
                Assert.Equal(0, UserSettings.Instance.Local.LastAlbumID);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
