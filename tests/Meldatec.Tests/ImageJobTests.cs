/*
 * Integration tests that sign an Engine in, create albums and captioned images on the media
 * service, and drive the Cache's image, website, account and search calls the way the screens do.
 * The static helpers build an album whose first section holds images on the service. They then
 * read that section back either from the local data cache or from the service. Most tests follow
 * one order: sign in, set up, call the Cache, Settle so the queued jobs reach the service, assert
 * on the service's copy, then SignInAgain so a new Cache rereads the local database, and assert
 * again. The removal test first builds the full-size upload queue by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.Collections;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Xunit;

namespace Meldatec.Tests
{
    /// <summary>
    /// The image, website, account and search jobs below the screens, through the signed-in Cache
    /// that Engine builds, as the screens call them. Images are made on the service and brought
    /// down by the Validator (the importer's image path names WPF types).
    /// </summary>
    [Collection("Service settings")]
    public class ImageJobTests
    {
        // A new album with the given captions as images in its first section, made on the service and synced down.
        static LocalSection AlbumWithImages(Engine engine, string name, params string[] captions)
        {
            // NewAlbum returns the local copy of the new album; ServiceID.Value throws
            // InvalidOperationException if that copy has no service id yet.
            LocalAlbum album = JobTests.NewAlbum(engine, name);
            // The server album is fetched afresh so its first section's id is known. The section
            // is then reloaded by the album's local UniqueID so the returned object includes the
            // newly synced images.
            NewServerImages(engine, JobTests.ServerAlbum(engine, album.ServiceID.Value), captions);
            return Section(engine, album.UniqueID);
        }

        // Images with the given captions made in the album's first section on the service, then a sync.
        static void NewServerImages(Engine engine, Album server, params string[] captions)
        {
            // Every image goes into the first section of the given server album. The filename is
            // the caption plus ".jpg", so "one" becomes "one.jpg", which lets tests match images
            // by caption or by filename. Size and dimensions are the same fixed values for all.
            JobTests.NewServerImages(engine, server.album_id, captions.Select(c => new ImageInfo { section_id = server.sections[0].section_id, caption = c, original_filename = c + ".jpg", original_width = 4, original_height = 3, original_filesize = 100 }).ToArray());
        }

        // The album's first section with its images, loaded as DragHelpers loads a source section.
        static LocalSection Section(Engine engine, long albumId)
        {
            // GetAlbum takes the album's local UniqueID, not its service id.
            LocalAlbum album = engine.Cache.GetLocalRoot().GetAlbum(albumId);
            // The section is read from the data cache by the first section's UniqueID, instead of
            // taking album.Sections[0] as it stands.
            using (DataConnection conn = DataConnection.FromThreadContext(engine.Cache.DataCache))
                return engine.Cache.DataCache.GetObject<LocalSection>(conn, album.Sections[0].UniqueID, 1);
        }

        /// <summary>
        /// Maps the section's local AlbumID to the album's service id and returns the service's
        /// image infos for its first section only.
        /// </summary>
        static ImageInfo[] ServerImages(Engine engine, LocalSection section)
        {
            return JobTests.ServerAlbum(engine, engine.Cache.GetLocalRoot().GetAlbum(section.AlbumID).ServiceID.Value).sections[0].image_infos;
        }

        [Fact]
        public void CaptionsSetOnOneImageOrOnSeveralReachTheService()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalSection section = AlbumWithImages(engine, "Captions", "one", "two", "three");
                LocalImage[] images = section.Images.ToArray();

                // As the captioner page does: one image, its change recorded by an UpdateContext.
                ObjectChange[] changes;
                // The UpdateContext records property changes made inside its block, so the changes
                // are copied out before it is disposed.
                using (UpdateContext update = new UpdateContext(images[0]))
                {
                    images[0].Caption = "Beach";
                    changes = update.Changes.ToArray();
                }
                Assert.Equal(CacheResult.Success, engine.Cache.UpdateImage(images[0], changes));

                // As the thumbnail panel does: several images from a delta and a named change.
                LocalImage delta = Factory.Create<LocalImage>();
                delta.Caption = "Sunset";
                Assert.Equal(CacheResult.Success, engine.Cache.UpdateImages(section.AlbumID, section.UniqueID, new[] { images[1].UniqueID, images[2].UniqueID }, delta, new[] { new ObjectChange("Caption", "Sunset") }));
                // Settle waits for the queued jobs, so the service is read only after the updates
                // have been sent.
                engine.Settle();

                // Ordering by image_id pairs the results with "one", "two", "three" only if the
                // service gives ids in creation order, so "Beach" lands on the first image.
                Assert.Equal(new[] { "Beach", "Sunset", "Sunset" }, ServerImages(engine, section).OrderBy(i => i.image_id).Select(i => i.caption));
                // The local database has them too (a new Cache reads it afresh).
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                Assert.Equal(new[] { "Beach", "Sunset", "Sunset" }, Section(engine, section.AlbumID).Images.OrderBy(i => i.ServiceID).Select(i => i.Caption));
            }
        }

        [Fact]
        public void ImagesMovedAndCopiedToAnotherAlbumAreMovedAndCopiedOnTheService()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalSection source = AlbumWithImages(engine, "From", "one", "two", "three");
                LocalSection target = Section(engine, JobTests.NewAlbum(engine, "To").UniqueID);
                LocalImage[] images = source.Images.OrderBy(i => i.ServiceID).ToArray();
                // The service ids are taken before the calls so they can be compared with the
                // target's ids afterwards.
                long movedId = images[0].ServiceID.Value, copiedId = images[1].ServiceID.Value;

                // As a drop does (DragHelpers.HandleImageDrop): sections and images loaded from the data cache.
                Assert.Equal(CacheResult.Success, engine.Cache.MoveImages(source.AlbumID, source, new[] { images[0] }, target.AlbumID, target, null));
                Assert.Equal(CacheResult.Success, engine.Cache.CopyImages(source.AlbumID, source, new[] { images[1] }, target.AlbumID, target, null));
                engine.Settle();

                // After one move and one copy, the source keeps "two" and "three" because the copy
                // leaves "two" in place. The target holds "one" then "two".
                ImageInfo[] from = ServerImages(engine, source), to = ServerImages(engine, target);
                Assert.Equal(new[] { "two", "three" }, from.Select(i => i.caption));
                Assert.Equal(new[] { "one", "two" }, to.Select(i => i.caption));
                // A move keeps the image's service id, while the copy at to[1] must get a new id
                // from the service.
                Assert.Equal(movedId, to[0].image_id);
                Assert.NotEqual(copiedId, to[1].image_id);

                // The local database agrees, the copy under the service's new id.
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                Assert.Equal(new[] { "two", "three" }, Section(engine, source.AlbumID).Images.Select(i => i.Caption));
                // The target's local images must carry the same service ids, in order, as the
                // service reports, including the copy's new id.
                Assert.Equal(to.Select(i => (long?)i.image_id), Section(engine, target.AlbumID).Images.Select(i => i.ServiceID));
            }
        }

        [Fact]
        public void SeveralImagesCopiedIntoASectionKeepTheirOrder()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalSection source = AlbumWithImages(engine, "From", "one", "two", "three");
                LocalSection target = Section(engine, JobTests.NewAlbum(engine, "To").UniqueID);
                LocalImage[] images = source.Images.OrderBy(i => i.ServiceID).ToArray();

                // Both images go in one call, and the target must list them in the order given.
                Assert.Equal(CacheResult.Success, engine.Cache.CopyImages(source.AlbumID, source, new[] { images[0], images[1] }, target.AlbumID, target, null));
                engine.Settle();

                Assert.Equal(new[] { "one", "two" }, ServerImages(engine, target).Select(i => i.caption));
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                Assert.Equal(new[] { "one", "two" }, Section(engine, target.AlbumID).Images.Select(i => i.Caption));
            }
        }

        [Fact]
        public void SeveralFilesAddedAtAPlaceInASectionKeepTheirOrder()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalSection section = AlbumWithImages(engine, "Clips", "first", "last");
                LocalAlbum album = engine.Cache.GetLocalRoot().GetAlbum(section.AlbumID);
                // A GUID in "N" form makes the temporary folder name unique, so separate runs do
                // not share files.
                string folder = Path.Combine(Path.GetTempPath(), "meldatec-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                string[] clips = Enumerable.Range(1, 6).Select(i => Path.Combine(folder, "clip" + i + ".mp4")).ToArray();
                // ffmpeg encodes one second of a 160x120 test pattern at 10 frames per second. -y
                // overwrites any existing file and -nostdin keeps it from waiting for input.
                // UseShellExecute = false starts the process directly.
                using (Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -nostdin -y -f lavfi -i testsrc=size=160x120:rate=10:duration=1 -c:v mpeg4 \"" + clips[0] + "\"") { UseShellExecute = false }))
                    ffmpeg.WaitForExit();
                // The other five clips are byte copies of the first, so only one encode is needed.
                foreach (string clip in clips.Skip(1))
                    File.Copy(clips[0], clip);

                // As a drop of files between the section's two images does.
                engine.Cache.Importer.ImportFiles(album, section, 1, engine.Cache.Importer.PreimportFiles(album, section, clips), false);
                engine.Settle();

                // Six clips inserted at index 1 push "last" from index 1 to index 7, giving eight
                // entries in all.
                string[] expected = { "first", "clip1", "clip2", "clip3", "clip4", "clip5", "clip6", "last" };
                // The same LocalSection object held by the test is checked, so it must be updated
                // in place.
                Assert.Equal(expected, section.Images.Select(i => Path.GetFileNameWithoutExtension(i.OriginalFilename)));
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                Assert.Equal(expected, Section(engine, section.AlbumID).Images.Select(i => Path.GetFileNameWithoutExtension(i.OriginalFilename)));
                // The folder is deleted recursively, but only when every assertion above passes.
                Directory.Delete(folder, true);
            }
        }

        // Cache.Load's full-size upload queue, which a removal asks to drop the removed images'
        // uploads. Its constructor names WPF's Application, so it is made here as that constructor
        // makes it where there is no Application, less its work-queue hooks.
        static void AddFullSizeQueue(Engine engine)
        {
            // GetUninitializedObject skips the constructor and all field initializers. Every field
            // the removal path touches must therefore be set by hand: the owning Cache, the lock
            // object and an empty entry list.
            FullSizeQueue queue = (FullSizeQueue)FormatterServices.GetUninitializedObject(typeof(FullSizeQueue));
            typeof(FullSizeQueue).GetField("Cache").SetValue(queue, engine.Cache);
            typeof(FullSizeQueue).GetField("_syncRoot", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(queue, new object());
            typeof(FullSizeQueue).GetField("_queue", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(queue, new FastLinkedList<FullSizeEntry>());
            // The queue is placed in the Cache's private field so that RemoveImages finds it.
            typeof(Cache).GetField("_fullSizeQueue", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(engine.Cache, queue);
        }

        [Fact]
        public void AnImageRemovedToATrashNotKeptOnThisComputerLeavesTheLocalDatabase()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                // The queue must be in place before RemoveImages runs, so it is added right after
                // sign-in.
                AddFullSizeQueue(engine);
                LocalSection section = AlbumWithImages(engine, "Trip", "one", "two");
                LocalImage image = section.Images[0];
                // The trash listed without its contents, as the Validator keeps an album whose image infos did not all come.
                engine.Cache.GetLocalRoot().RecycleAlbum.IsPresent = false;

                // As CommonCommands.RemoveImages with "Move to Trash".
                Assert.Equal(CacheResult.Success, engine.Cache.RemoveImages(section, new[] { image }, DeleteMode.ToTrash));
                engine.Settle();

                // The removed image must be gone from the local data cache right after Settle, and
                // not just missing from the section.
                Assert.Null(engine.Cache.DataCache.GetObject<LocalImage>(image.UniqueID, 1));
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                Assert.Equal(new[] { "two" }, Section(engine, section.AlbumID).Images.Select(i => i.Caption));
            }
        }

        /// <summary>
        /// Calls SynchronizeClient with an empty ClientVersions and returns the user-level results.
        /// The tests read the website and account info from these results. The service session is
        /// disposed before returning.
        /// </summary>
        static SynchronizeClientResults ServerUser(Engine engine)
        {
            SynchronizeClientResults results;
            using (MediaService.MediaService service = JobTests.Service(engine))
                Assert.Equal(ReturnCode.Success, service.SynchronizeClient(engine.Cache.SessionCookie, engine.Cache.UserID, new ClientVersions(), out results));
            return results;
        }

        [Fact]
        public void FeaturedImagesAndWebsiteInfoReachTheServiceAndHiddenImagesLeaveTheFeaturedList()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalSection section = AlbumWithImages(engine, "Featured", "one", "two", "three");
                LocalImage[] images = section.Images.ToArray();
                LocalRoot root = engine.Cache.GetLocalRoot();

                // As the thumbnail panel's "feature" command does, then its switch to the selected images.
                LocalFeaturedImage[] added = images.Select(image =>
                {
                    // Each featured entry gets a fresh local id and links the image's service id
                    // and local UniqueID. It is added to the root's list before the Cache call.
                    LocalFeaturedImage featured = Factory.Create<LocalFeaturedImage>(root.DataCache);
                    featured.UniqueID = engine.Cache.AllocateID();
                    featured.AlbumID = section.AlbumID;
                    featured.ServiceID = image.ServiceID;
                    featured.LocalID = image.UniqueID;
                    root.FeaturedImages.Add(featured);
                    return featured;
                }).ToArray();
                // The call gets the root's whole featured list together with the entries just
                // added.
                Assert.Equal(CacheResult.Success, engine.Cache.AddFeaturedImages(root.FeaturedImages.ToArray(), added));
                ObjectChange[] changes;
                using (UpdateContext context = new UpdateContext(root.WebsiteInfo))
                {
                    root.WebsiteInfo.LeadImageMode = FeaturedImageMode.All_selected_in_Sections;
                    root.WebsiteInfo.Title = "Our trips";
                    changes = context.Changes.ToArray();
                }
                Assert.Equal(CacheResult.Success, engine.Cache.UpdateWebsiteInfo(root.WebsiteInfo, changes));
                engine.Settle();

                RegisteredUserWebsiteInfo website = ServerUser(engine).registered_user_website_info;
                Assert.Equal(FeaturedImageMode.All_selected_in_Sections, website.lead_image_mode);
                Assert.Equal("Our trips", website.title);
                // Read in ordinal order, the featured list must hold the three images' service ids
                // in their section order.
                Assert.Equal(images.Select(i => i.ServiceID.Value), website.featured_images.OrderBy(f => f.ordinal).Select(f => f.image_id));

                // Hiding two of them (the thumbnail panel's toggle) takes them off the featured list.
                LocalImage delta = Factory.Create<LocalImage>();
                delta.Hide = true;
                // Hiding the first two images must leave only the third image's id in the featured
                // list, both on the service and locally after a fresh sign-in.
                Assert.Equal(CacheResult.Success, engine.Cache.UpdateImages(section.AlbumID, section.UniqueID, new[] { images[0].UniqueID, images[1].UniqueID }, delta, new[] { new ObjectChange("Hide", true) }));
                engine.Settle();

                Assert.Equal(new[] { images[2].ServiceID.Value }, ServerUser(engine).registered_user_website_info.featured_images.Select(f => f.image_id));
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                Assert.Equal(new[] { images[2].UniqueID }, engine.Cache.GetLocalRoot().FeaturedImages.Select(f => f.LocalID.Value));
                Assert.Equal("Our trips", engine.Cache.GetLocalRoot().WebsiteInfo.Title);
            }
        }

        [Fact]
        public void AccountInfoFromTheOptionsDialogReachesTheService()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalRoot root = engine.Cache.GetLocalRoot();

                // As the options dialog saves its caption and date choices.
                ObjectChange[] changes;
                using (UpdateContext context = new UpdateContext(root.AccountInfo))
                {
                    root.AccountInfo.AutoCaption = false;
                    root.AccountInfo.AutoCaptionFromFilename = true;
                    root.AccountInfo.BannedAutoCaptionStrings = "DSC|IMG";
                    root.AccountInfo.AutoDate = false;
                    changes = context.Changes.ToArray();
                }
                Assert.Equal(CacheResult.Success, engine.Cache.UpdateAccountInfo(root.AccountInfo, changes));
                engine.Settle();

                RegisteredUserAccountInfo account = ServerUser(engine).registered_user_account_info;
                // The four account values are compared as one array, so a mismatch shows them all
                // at once.
                Assert.Equal(new object[] { false, true, "DSC|IMG", false }, new object[] { account.autocaption, account.autocaption_from_filename, account.banned_auto_caption_strings, account.auto_date });
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                Assert.Equal("DSC|IMG", engine.Cache.GetLocalRoot().AccountInfo.BannedAutoCaptionStrings);
            }
        }

        [Fact]
        public void ASearchFindsLocalAlbumsAndImagesAndAsksTheServiceForAlbumsNotOnThisComputer()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalSection local = AlbumWithImages(engine, "Lake trip", "swimming in the lake", "sunset");
                // An album made elsewhere, listed here without its contents. The stand-in sends all of a new
                // album's image infos, so the Validator stores it as present; while it is still empty it is
                // marked as the Validator stores one whose infos did not all come.
                Album remote;
                // The album is made straight on the service with one section, so locally it exists
                // only after the Validator runs.
                using (MediaService.MediaService service = JobTests.Service(engine))
                    Assert.Equal(ReturnCode.Success, service.NewAlbum(engine.Cache.SessionCookie, engine.Cache.UserID, new Album { name = "Mountains", sections = new[] { new Section { name = "Day one" } } }, false, out remote));
                // Validate brings the new, still empty album down into the local database.
                Assert.Equal(ReturnCode.OK, engine.Cache.Validator.Validate());
                LocalAlbum listed = engine.Cache.GetLocalRoot().Albums.Single(a => a.ServiceID == remote.album_id);
                using (DataConnection conn = DataConnection.FromThreadContext(engine.Cache.DataCache))
                using (UpdateContext update = new UpdateContext(listed))
                {
                    // Commit writes IsPresent = false to the database through the connection, so
                    // the flag outlasts this object.
                    listed.IsPresent = false;
                    update.Commit<LocalAlbum>(conn);
                }
                // These images are made on the service after the album has been marked, so the
                // local copy does not hold them. A match in them has to come from the service.
                NewServerImages(engine, JobTests.ServerAlbum(engine, remote.album_id), "the lake at dawn", "summit");

                // As the search panel does: begin, subscribe, start; hits and status come on the search thread.
                SearchContext context = engine.Cache.SearchEngine.BeginSearch(new SearchQuery(SearchMode.All, "lake", true, true, false));
                ConcurrentQueue<SearchResult> hits = new ConcurrentQueue<SearchResult>();
                ManualResetEvent done = new ManualResetEvent(false);
                // One Hit event can carry several results, and the events arrive on the search
                // thread, so they are gathered in a ConcurrentQueue.
                context.Hit += (sender, results) => Array.ForEach(results, hits.Enqueue);
                // Any status at or past Completed sets the event. The assertions below then
                // require that the status is exactly Completed.
                context.StatusChanged += (sender, status) => { if (status >= SearchStatus.Completed) done.Set(); };
                context.Start();
                // The wait gives up after 30 seconds, and the test fails if no final status comes.
                Assert.True(done.WaitOne(30000));

                Assert.Equal(SearchStatus.Completed, context.Status);
                Assert.False(context.IsIncomplete);
                // The local album "Lake trip" and its image "swimming in the lake" are expected
                // hits, while "sunset" is not.
                Assert.Contains(hits, h => h.IsLocal && h.Type == SearchResultType.Album && h.UniqueID == local.AlbumID);
                Assert.Contains(hits, h => h.IsLocal && h.Type == SearchResultType.Image && h.UniqueID == local.Images[0].UniqueID);
                // Exactly one hit must come from the service. Its album name "Mountains" does not
                // contain the query, so the match comes from its image "the lake at dawn".
                SearchResult found = Assert.Single(hits, h => !h.IsLocal);
                Assert.Equal(new object[] { "Mountains", "the lake at dawn" }, new object[] { found.RemoteAlbum.name, found.RemoteImage.caption });
                // Two local hits plus one from the service make three.
                Assert.Equal(3, hits.Count);
            }
        }
    }
}
