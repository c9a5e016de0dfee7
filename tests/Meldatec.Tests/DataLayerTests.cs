/*
 * Tests the per-user SQLite data layer through DataCache, DataConnection, DataManagement and
 * FileBin. It covers storing objects converted from the service's types and reading them back
 * through a fresh DataCache, section order, removal, searches, file status and repair, packing,
 * and file-bin size counting. The CacheRoot fixture points XDG_DATA_HOME at a temporary folder and
 * calls FactoryImpl.Setup once, before any test makes a DataCache, and deletes the folder at
 * process exit. Each test calls NewUser for a database of its own, so tests never read each
 * other's rows. StoreAlbum and StoreImage keep the program's order of steps: convert, assign local
 * ids and links, then add through a thread connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using MeldatecUtilities;
using Xunit;

namespace Meldatec.Tests
{
    // The program keeps every user's database under the cache root; here that root is a temporary
    // folder (Mono puts LocalApplicationData under XDG_DATA_HOME), and each test has its own user.
    public class DataLayerTests : IClassFixture<DataLayerTests.CacheRoot>
    {
        // The program reads the cache root once a process, so every test class shares this one.
        public class CacheRoot
        {
            /// <summary>
            /// This field is static, so the folder name is fixed once for the process and shared by
            /// every fixture instance.
            /// </summary>
            static readonly string _root = Path.Combine(Path.GetTempPath(), "meldatec-tests-" + Guid.NewGuid().ToString("N"));

            /// <summary>
            /// A static constructor runs once, before the first CacheRoot is made. That sets the
            /// variable before FactoryImpl.Setup and before any test opens a database.
            /// </summary>
            static CacheRoot()
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
                FactoryImpl.Setup();
                // The folder is deleted only at process exit, because every test user's database
                // stays in it until then.
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(_root, true);
            }
        }

        // Above the ids the media service stand-in gives its accounts, which have their own users here.
        static long _nextUserId = 100000;

        internal static long NewUser()
        {
            // Interlocked.Increment gives each caller a distinct id even across test classes
            // running in parallel. The first user is 100001.
            long userId = Interlocked.Increment(ref _nextUserId);
            // After this the user's database file exists, and QueryDatabaseFileStatus reports it
            // Ok.
            DataManagement.CreateUser(userId);
            return userId;
        }

        // An album as the service sends it, converted and stored the way Validator and
        // RetrieveAlbumImpl do: ConvertFrom, local ids from AllocateID, then AddObject.
        internal static LocalAlbum StoreAlbum(DataCache cache, string name, string[] sectionNames)
        {
            // album_id is 7000 plus the counter at the time of the call, so for user 100001, with
            // no other user made since, it is 107001.
            LocalAlbum album = cache.ConvertFrom<LocalAlbum, Album>(new Album
            {
                album_id = 7000 + _nextUserId,
                name = name,
                descr = "the " + name + " album",
                album_type = AlbumType.Dated,
                start_date = new DateTime(2008, 6, 1),
                end_date = new DateTime(2008, 6, 3),
                creation_date = new DateTime(2008, 6, 4),
                slideshow_time_per_image = 4.5,
                groups = new GroupAlbumMembership[0],
                version = 3
            });
            // The local key from AllocateID must be set before the sections below copy it into
            // their AlbumID.
            album.UniqueID = cache.AllocateID();

            List<LocalSection> sections = new List<LocalSection>();
            foreach (string sectionName in sectionNames)
            {
                LocalSection section = cache.ConvertFrom<LocalSection, Section>(new Section { name = sectionName, descr = sectionName + " section" });
                section.UniqueID = cache.AllocateID();
                section.AlbumID = album.UniqueID;
                sections.Add(section);
            }
            // LocalOrder records the section ids in the order of sectionNames, and reads later use
            // it to order the album's sections.
            album.LocalOrder = StringOrdinal.FromArray(StringOrdinal.ExtractOrder(sections, MemberType.Immutable, "UniqueID"));

            // The album is added before its sections on one connection, and any AddObject that
            // returns false fails the test.
            using (DataConnection dc = DataConnection.FromThreadContext(cache))
            {
                Assert.True(cache.AddObject(dc, album));
                foreach (LocalSection section in sections)
                    Assert.True(cache.AddObject(dc, section));
            }
            return album;
        }

        static LocalImage StoreImage(DataCache cache, LocalAlbum album, LocalSection section, long serviceId, string caption, string filename)
        {
            // serviceId becomes the image's ServiceID, and serviceId + 1 becomes the rendition's
            // service id.
            LocalImage image = cache.ConvertFrom<LocalImage, ImageInfo>(new ImageInfo
            {
                image_id = serviceId,
                upload_date = new DateTime(2008, 6, 5, 10, 30, 0),
                image_date = new DateTime(2008, 6, 2, 14, 0, 0),
                original_width = 3000,
                original_height = 2000,
                original_filename = filename,
                original_filesize = 2500000,
                caption = caption,
                video_duration = 1.25,
                version = 2
            });
            // Local ids and links are set after conversion: the image points at the album and the
            // section, and the rendition points at the image.
            image.UniqueID = cache.AllocateID();
            image.AlbumID = album.UniqueID;
            image.SectionID = section.UniqueID;

            LocalImageRendition rendition = cache.ConvertFrom<LocalImageRendition, ImageRendition>(new ImageRendition
            {
                rendition_id = serviceId + 1,
                rendition_type = ImageRenditionType.Web,
                width = 640,
                height = 427,
                filesize = 90000,
                quality = 85,
                media_type = RenditionMediaType.Jpeg
            });
            rendition.UniqueID = cache.AllocateID();
            rendition.ImageID = image.UniqueID;

            using (DataConnection dc = DataConnection.FromThreadContext(cache))
            {
                Assert.True(cache.AddObject(dc, image));
                Assert.True(cache.AddObject(dc, rendition));
            }
            return image;
        }

        // RemoveObjects puts its expression after WHERE in dc.Command; the value goes in as a
        // parameter of that command, which is cleared after as the program clears it.
        static bool RemoveObjects<T>(DataCache cache, DataConnection dc, string column, long value) where T : BaseObject
        {
            IDbDataParameter parameter = dc.Command.CreateParameter();
            parameter.ParameterName = "@Value";
            parameter.DbType = DbType.Int64;
            parameter.Value = value;
            dc.Command.Parameters.Add(parameter);
            try
            {
                return cache.RemoveObjects<T>(dc, column + "=@Value");
            }
            finally
            {
                // Clearing in finally leaves dc.Command without the parameter for the next
                // statement on that connection, even if RemoveObjects throws.
                dc.Command.Parameters.Clear();
            }
        }

        [Fact]
        public void AnAlbumStoredInANewUsersDatabaseComesBackWithItsSectionImageAndRendition()
        {
            long userId = NewUser();
            DataCache cache = new DataCache(userId);
            // A new user's root reports the user id its cache was built for.
            Assert.Equal(userId, cache.GetLocalRoot().UserID);

            LocalAlbum album = StoreAlbum(cache, "Beach", new[] { "Day one" });
            LocalSection section;
            using (DataConnection dc = DataConnection.FromThreadContext(cache))
                section = cache.GetObjects<LocalSection>(dc, "AlbumID", album.UniqueID, 0)[0];
            LocalImage image = StoreImage(cache, album, section, 555001, "Sunset", @"C:\Photos\sunset.jpg");

            // An edit is recorded and written through UpdateContext, as the program's operations do.
            using (UpdateContext context = new UpdateContext(image))
            {
                image.Caption = "Sunset at the pier";
                image.Hide = true;
                using (DataConnection dc = DataConnection.FromThreadContext(cache))
                    Assert.True(context.Commit<LocalImage>(dc));
            }

            // A new DataCache has an empty memory store, so everything below is read from the file.
            DataCache reopened = new DataCache(userId);
            LocalAlbum loaded = reopened.GetObject<LocalAlbum>(album.UniqueID, 3);
            // NotSame shows the album was built again from the file, not handed back from the
            // first cache's memory.
            Assert.NotSame(album, loaded);
            Assert.Equal("Beach", loaded.Name);
            Assert.Equal(AlbumType.Dated, loaded.AlbumType);
            Assert.Equal(new DateTime(2008, 6, 3), loaded.EndDate);
            Assert.Equal(4.5, loaded.SlideshowTimePerImage);

            LocalSection loadedSection = Assert.Single(loaded.Sections);
            Assert.Equal("Day one", loadedSection.Name);
            LocalImage loadedImage = Assert.Single(loadedSection.Images);
            Assert.Equal("Sunset at the pier", loadedImage.Caption);
            Assert.True(loadedImage.Hide);
            Assert.Equal(new DateTime(2008, 6, 2, 14, 0, 0), loadedImage.ImageDate);
            // ServiceID holds the image_id given to ConvertFrom.
            Assert.Equal(555001, loadedImage.ServiceID);
            LocalImageRendition loadedRendition = Assert.Single(loadedImage.Renditions);
            Assert.Equal(ImageRenditionType.Web, loadedRendition.RenditionType);
            Assert.Equal(RenditionMediaType.Jpeg, loadedRendition.MediaType);

            // And back to the service's form.
            ImageInfo info = loadedImage.ConvertTo(reopened);
            // Converting back maps ServiceID to image_id and carries the committed caption.
            Assert.Equal(555001, info.image_id);
            Assert.Equal("Sunset at the pier", info.caption);
            Assert.Equal(3000, info.original_width);
            Assert.Equal(640, loadedRendition.ConvertTo(reopened).width);
        }

        // Sections come back in the album's stored order (its LocalOrder), not in the order the
        // rows were written; an order that no longer matches the sections marks the album for
        // validation and still shows every section.
        [Fact]
        public void SectionsFollowTheAlbumsOrderString()
        {
            long userId = NewUser();
            DataCache cache = new DataCache(userId);
            LocalAlbum ordered = StoreAlbum(cache, "Ordered", new[] { "First", "Second", "Third" });
            LocalAlbum stale = StoreAlbum(cache, "Stale", new[] { "One", "Two" });

            using (DataConnection dc = DataConnection.FromThreadContext(cache))
            {
                // ids holds the section ids in stored order, First, Second, Third. The committed
                // order puts them as Third, First, Second.
                long[] ids = StringOrdinal.ToArray(ordered.LocalOrder);
                using (UpdateContext context = new UpdateContext(ordered))
                {
                    ordered.LocalOrder = StringOrdinal.FromArray(new[] { ids[2], ids[0], ids[1] });
                    Assert.True(context.Commit<LocalAlbum>(dc));
                }
                using (UpdateContext context = new UpdateContext(stale))
                {
                    // This keeps only the first stored id and adds 999999, which no section has,
                    // so the order no longer matches the album's two sections.
                    stale.LocalOrder = StringOrdinal.FromArray(new[] { StringOrdinal.ToArray(stale.LocalOrder)[0], 999999L });
                    Assert.True(context.Commit<LocalAlbum>(dc));
                }
            }

            // A fresh cache's root reads both albums from the file.
            LocalRoot root = new DataCache(userId).GetLocalRoot();
            LocalAlbum loaded = root.GetAlbum(ordered.UniqueID);
            Assert.Equal(new[] { "Third", "First", "Second" }, Names(loaded.Sections));
            // The reordered album keeps the version 3 it was converted with.
            Assert.Equal(3, loaded.Version);

            LocalAlbum loadedStale = root.GetAlbum(stale.UniqueID);
            Assert.Equal(2, loadedStale.Sections.Count);
            // The mismatched order shows here as Version 0, while both sections are still listed.
            Assert.Equal(0, loadedStale.Version);
        }

        static string[] Names(IEnumerable<LocalSection> sections)
        {
            List<string> names = new List<string>();
            foreach (LocalSection section in sections)
                names.Add(section.Name);
            return names.ToArray();
        }

        [Fact]
        public void RemovedObjectsAreGoneFromTheFileAndTheMemoryStore()
        {
            long userId = NewUser();
            DataCache cache = new DataCache(userId);
            LocalAlbum album = StoreAlbum(cache, "Trip", new[] { "Main" });
            LocalSection section = album.Sections[0];
            LocalImage kept = StoreImage(cache, album, section, 600001, "kept", "/photos/kept.jpg");
            LocalImage removed = StoreImage(cache, album, section, 600002, "removed", "/photos/removed.jpg");

            using (DataConnection dc = DataConnection.FromThreadContext(cache))
            {
                // AllExist is true only when every id is found, so after the removal the same pair
                // gives false.
                Assert.True(cache.AllExist<LocalImage>(dc, new[] { kept.UniqueID, removed.UniqueID }));
                Assert.True(cache.RemoveObject<LocalImage>(dc, removed.UniqueID));
                Assert.False(cache.Exists<LocalImage>(dc, removed.UniqueID));
                Assert.False(cache.AllExist<LocalImage>(dc, new[] { kept.UniqueID, removed.UniqueID }));
                Assert.Null(cache.GetObject<LocalImage>(dc, removed.UniqueID, 0));
                // Nothing left to remove under that key.
                Assert.False(cache.RemoveObject<LocalImage>(dc, removed.UniqueID));

                // The removed image's rendition is deleted by its ImageID column, and none are
                // left under that id.
                Assert.True(RemoveObjects<LocalImageRendition>(cache, dc, "ImageID", removed.UniqueID));
                Assert.Empty(cache.GetObjects<LocalImageRendition>(dc, "ImageID", removed.UniqueID, 0));
            }

            // A fresh cache finds only the kept image in the section, so the removal reached the
            // file.
            LocalImage only = Assert.Single(new DataCache(userId).GetObject<LocalSection>(section.UniqueID, 2).Images);
            Assert.Equal(kept.UniqueID, only.UniqueID);

            using (DataConnection dc = DataConnection.FromThreadContext(cache))
            {
                // RemoveAll clears every LocalImage row, including the kept image.
                Assert.True(cache.RemoveAll<LocalImage>(dc));
                Assert.False(cache.Exists<LocalImage>(dc, kept.UniqueID));
            }
        }

        [Fact]
        public void AUserGlobalRemovedAndStoredAgainIsReadBackWithItsNewValues()
        {
            long userId = NewUser();
            DataCache cache = new DataCache(userId);
            // Builds a user-global record for this user with the given account type and an empty
            // address list.
            Func<RegisteredUserType, ServiceUserGlobal> global = type => cache.ConvertFrom<ServiceUserGlobal, RegisteredUserGlobal>(new RegisteredUserGlobal { uid = userId, type = type, email_addresses = new RegisteredUserEmailAddress[0] });

            using (DataConnection dc = DataConnection.FromThreadContext(cache))
            {
                // The record is added, removed and added again under the same uid. The read must
                // return Premium, the value from the second add.
                Assert.True(cache.AddObject(dc, global(RegisteredUserType.Free)));
                Assert.True(cache.RemoveObject<ServiceUserGlobal>(dc, userId));
                Assert.True(cache.AddObject(dc, global(RegisteredUserType.Premium)));
                Assert.Equal(RegisteredUserType.Premium, cache.GetObject<ServiceUserGlobal>(dc, userId, 1).Type);
            }
        }

        // A list fetch of more rows than its first row-marking array holds.
        [Fact]
        public void AListOfMoreThan10240ImagesIsFetchedWhole()
        {
            long userId = NewUser();
            DataCache cache = new DataCache(userId);
            LocalAlbum album = StoreAlbum(cache, "Many", new[] { "Main" });

            using (DataConnection dc = DataConnection.FromThreadContext(cache))
            {
                // All 10241 adds run inside one transaction and are committed together.
                using (IDbTransaction transaction = dc.BeginTransaction())
                {
                    // 10241 is one row more than 10240, so the fetch has to go past its first
                    // array.
                    for (int i = 0; i < 10241; i++)
                    {
                        // Factory.Create makes a blank image, and only its key and links are set.
                        LocalImage image = Factory.Create<LocalImage>(cache);
                        image.UniqueID = cache.AllocateID();
                        image.AlbumID = album.UniqueID;
                        image.SectionID = album.Sections[0].UniqueID;
                        Assert.True(cache.AddObject(dc, image));
                    }
                    transaction.Commit();
                }
            }

            // A new DataCache has an empty memory store, so every row is read from the file.
            DataCache reopened = new DataCache(userId);
            using (DataConnection dc = DataConnection.FromThreadContext(reopened))
                Assert.Equal(10241, reopened.GetObjects<LocalImage>(dc, "AlbumID", album.UniqueID, 0).Count);
        }

        [Fact]
        public void AnUpdateTheDatabaseRefusesIsReportedAsFailed()
        {
            DataCache cache = new DataCache(NewUser());
            LocalAlbum album = StoreAlbum(cache, "Dated", new[] { "Main" });

            using (DataConnection dc = DataConnection.FromThreadContext(cache))
                Assert.False(cache.UpdateObject<LocalAlbum>(dc, album.UniqueID, new[] { new ObjectChange("StartDate", null) }));
        }

        [Fact]
        public void EachUsersThreadConnectionOpensThatUsersDatabase()
        {
            long first = NewUser(), second = NewUser();
            // The first user's thread connection is opened first, so the assertion checks that the
            // second cache gets a connection to its own user's database instead.
            new DataCache(first).GetThreadConnection();

            Assert.Equal(Paths.GetConnectionString(second), new DataCache(second).GetThreadConnection().ConnectionString);
        }

        [Fact]
        public void DatabaseFileStatusTellsAGoodAMissingAndARepairedFile()
        {
            long userId = NewUser();
            Assert.Equal(DatabaseFileStatus.Ok, DataManagement.QueryDatabaseFileStatus(userId));
            // userId + 100000 is far above the ids NewUser hands out in a run, so no file exists
            // for it.
            Assert.Equal(DatabaseFileStatus.Missing, DataManagement.QueryDatabaseFileStatus(userId + 100000));

            DataCache cache = new DataCache(userId);
            LocalAlbum album = StoreAlbum(cache, "Damaged", new[] { "Main" });

            // Overwrite the page that holds the Albums table with garbage.
            string path = Paths.GetDatabasePath(userId);
            long page;
            using (System.Data.IDbConnection connection = DataCache.CreateConnection(path))
            using (System.Data.IDbCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA page_size";
                long pageSize = Convert.ToInt64(command.ExecuteScalar());
                command.CommandText = "SELECT rootpage FROM sqlite_master WHERE name='Albums'";
                // SQLite numbers pages from 1, so page n starts at byte (n − 1) × page size. For
                // example, a page size of 4096 and root page 3 start the write at byte 8192.
                page = (Convert.ToInt64(command.ExecuteScalar()) - 1) * pageSize;
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Write))
                {
                    file.Position = page;
                    byte[] garbage = new byte[pageSize];
                    // The whole Albums root page is filled with 0xA5, and the rest of the file is
                    // left untouched.
                    for (int i = 0; i < garbage.Length; i++)
                        garbage[i] = 0xA5;
                    file.Write(garbage, 0, garbage.Length);
                }
            }

            // The damaged rows are dropped and the rest of the cache opens again, as Cache.Load
            // goes on to read it.
            Assert.Equal(DatabaseFileStatus.Ok, DataManagement.QueryDatabaseFileStatus(userId));
            DataCache reopened = new DataCache(userId);
            using (DataConnection dc = DataConnection.OneUse(reopened))
            {
                // After the repair the system info row still holds the current schema version and
                // the section row survives, while the album row is gone.
                Assert.Equal(DataManagement.CurrentSchemaVersion, reopened.GetObject<DataSystemInfo>(dc, null, 0).SchemaVersion);
                Assert.False(reopened.Exists<LocalAlbum>(dc, album.UniqueID));
                Assert.True(reopened.Exists<LocalSection>(dc, album.Sections[0].UniqueID));
            }
        }

        [Fact]
        public void ADatabaseFileThatCannotBeRepairedIsReportedCorrupt()
        {
            long userId = NewUser();
            // 8192 bytes of 0xA5 replace the whole file, including the SQLite header, which leaves
            // nothing to repair.
            byte[] garbage = new byte[8192];
            for (int i = 0; i < garbage.Length; i++)
                garbage[i] = 0xA5;
            File.WriteAllBytes(Paths.GetDatabasePath(userId), garbage);

            Assert.Equal(DatabaseFileStatus.Corrupt, DataManagement.QueryDatabaseFileStatus(userId));
        }

        // Overwriting a file in a capped bin counts only the new size, so the file is not evicted.
        [Fact]
        public void OverwritingAFileInACappedBinKeepsItAndCountsItOnce()
        {
            long userId = NewUser();
            // The bin is capped at 1000 bytes. Two 600-byte writes counted separately would make
            // 1200, which is over the cap.
            FileBin bin = new FileBin(new FileCache(userId), "Capped", FileAccessBehavior.LeastRecentlyUsed, 1000, Paths.GetFileCachePath(userId));
            byte[] data = new byte[600];

            Assert.True(bin.Write(1, 2, data, 0, data.Length));
            Assert.True(bin.Write(1, 2, data, 0, data.Length));

            Assert.True(bin.Exists(1, 2));
            // The total is 600, not 1200, because the second write under key (1, 2) replaced the
            // first one's size.
            Assert.Equal(600, bin.GetTotalSize());
        }

        [Fact]
        public void PackDatabaseGivesBackTheSpaceOfRemovedRows()
        {
            long userId = NewUser();
            DataCache cache = new DataCache(userId);
            LocalAlbum album = StoreAlbum(cache, "Big", new[] { "Main" });
            // Forty images with 8000-character captions add about 320,000 characters of rows.
            // Removing them should free more than the 200000 bytes the assertion asks for.
            for (int i = 0; i < 40; i++)
                StoreImage(cache, album, album.Sections[0], 700000 + i, new string('x', 8000), "/photos/" + i + ".jpg");
            using (DataConnection dc = DataConnection.FromThreadContext(cache))
                Assert.True(RemoveObjects<LocalImage>(cache, dc, "AlbumID", album.UniqueID));

            string path = Paths.GetDatabasePath(userId);
            long before = new FileInfo(path).Length;
            // Packing must shrink the file and keep the remaining rows readable, as the album read
            // below checks.
            DataManagement.PackDatabase(userId);
            long after = new FileInfo(path).Length;

            Assert.True(after < before - 200000, before + " -> " + after);
            Assert.Equal("Big", new DataCache(userId).GetObject<LocalAlbum>(album.UniqueID, 0).Name);
        }

        [Fact]
        public void LocalSearchFindsStoredAlbumsAndImages()
        {
            long userId = NewUser();
            DataCache cache = new DataCache(userId);
            LocalAlbum beach = StoreAlbum(cache, "Summer Beach", new[] { "Main" });
            LocalAlbum city = StoreAlbum(cache, "City", new[] { "Main" });
            LocalImage sunset = StoreImage(cache, beach, beach.Sections[0], 800001, "Sunset over the sea", "/photos/trip/dsc001.jpg");
            LocalImage tower = StoreImage(cache, city, city.Sections[0], 800002, null, "/photos/city/trip-tower.jpg");

            using (DataConnection dc = DataConnection.FromThreadContext(cache))
            {
                // Every term must match, and case is ignored: "beach" and "summer" both occur in
                // "Summer Beach". No single album holds both "beach" and "city".
                Assert.Equal(new[] { beach.UniqueID }, cache.SearchAlbums(dc, new[] { "beach", "summer" }));
                Assert.Empty(cache.SearchAlbums(dc, new[] { "beach", "city" }));

                // The tower image has a null caption, so only the sunset image matches "sunset".
                Assert.Equal(new[] { sunset.UniqueID }, cache.SearchImages(dc, new[] { "sunset" }, true, true, false));
                // Without full paths only the file's own name counts: "trip" is in the folder of
                // the first image but in the name of the second.
                Assert.Equal(new[] { tower.UniqueID }, cache.SearchImages(dc, new[] { "trip" }, true, true, false));
                long[] withPaths = cache.SearchImages(dc, new[] { "trip" }, true, true, true);
                Array.Sort(withPaths);
                Assert.Equal(new[] { sunset.UniqueID, tower.UniqueID }, withPaths);

                // AlbumContainingImage takes a service image id: 800002 gives the city album's
                // local id, and the unknown 800009 gives null.
                Assert.Equal(city.UniqueID, cache.AlbumContainingImage(dc, 800002));
                Assert.Null(cache.AlbumContainingImage(dc, 800009));
            }
        }

        [Fact]
        public void ImagesWithoutAFullRenditionAreListedAsMissingTheirFullSize()
        {
            long userId = NewUser();
            DataCache cache = new DataCache(userId);
            LocalAlbum album = StoreAlbum(cache, "Fulls", new[] { "Main" });
            LocalImage withFull = StoreImage(cache, album, album.Sections[0], 900001, null, "/photos/a.jpg");
            LocalImage webOnly = StoreImage(cache, album, album.Sections[0], 900002, null, "/photos/b.jpg");

            using (DataConnection dc = DataConnection.FromThreadContext(cache))
            {
                // Only withFull gets a Full rendition. Both images already have the Web rendition
                // that StoreImage adds, and that one does not count.
                LocalImageRendition full = Factory.Create<LocalImageRendition>(cache);
                full.UniqueID = cache.AllocateID();
                full.ImageID = withFull.UniqueID;
                full.RenditionType = ImageRenditionType.Full;
                Assert.True(cache.AddObject(dc, full));
            }

            // GetImagesMissingFullsize is called without a connection and lists only webOnly.
            Assert.Equal(new[] { webOnly.UniqueID }, cache.GetImagesMissingFullsize());
        }
    }
}
