/*
 * Each test makes its own Engine, signs in with StandIn.Password, runs jobs through engine.Cache
 * as a screen would, and calls engine.Settle before checking anything. It then reads the album
 * back from the service with JobTests.ServerAlbum and compares it with the local objects. It
 * checks them again after SignInAgain, looking the album up afresh through GetLocalRoot. The
 * helpers AddSection and ServerImages settle before they return, so a test can go on at once to
 * use a section's ServiceID and its Images. xUnit does not run tests in the "Service settings"
 * collection in parallel with each other.
 */
using System;
using System.Linq;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using MeldatecUtilities;
using Xunit;

namespace Meldatec.Tests
{
    /// <summary>
    /// The album, section and trash jobs, through the signed-in Cache that Engine builds, called
    /// as the screens call them (CommonCommands, AlbumListingAdvisor, ThumbnailPanel).
    /// </summary>
    [Collection("Service settings")]
    public class AlbumJobTests
    {
        /// <summary>
        /// Adds a section named name to album, built by LocalSection.CreateDefault from the local
        /// root. It asserts that the Cache accepts it and settles before returning, because callers
        /// such as ServerImages go on to read section.ServiceID.Value.
        /// </summary>
        static LocalSection AddSection(Engine engine, LocalAlbum album, string name)
        {
            LocalSection section = LocalSection.CreateDefault(engine.Cache.GetLocalRoot(), album);
            section.Name = name;
            Assert.Equal(CacheResult.Success, engine.Cache.AddSection(album, section));
            engine.Settle();
            return section;
        }

        // Images made on the server (no upload) and brought down by the periodic sync.
        static void ServerImages(Engine engine, LocalAlbum album, LocalSection section, params DateTime[] dates)
        {
            // Each date becomes one ImageInfo in the given section, named by its index with a size
            // of 10. For example, three dates give img0.jpg, img1.jpg and img2.jpg, the names the
            // reorder test expects to see reversed.
            JobTests.NewServerImages(engine, album.ServiceID.Value, dates.Select((d, i) => new ImageInfo { section_id = section.ServiceID.Value, image_date = d, original_filename = "img" + i + ".jpg", original_filesize = 10 }).ToArray());
            engine.Settle();
            // The count check makes sure the sync brought down every image before the caller
            // indexes section.Images.
            Assert.Equal(dates.Length, section.Images.Count);
        }

        [Fact]
        public void AddSectionReachesTheService()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalAlbum album = JobTests.NewAlbum(engine, "Trip");
                LocalSection section = AddSection(engine, album, "Day two");

                // The server lists the default "Main Section" first and the added section second.
                // The added section's section_id must equal the local ServiceID.
                Album server = JobTests.ServerAlbum(engine, album.ServiceID.Value);
                Assert.Equal(new[] { "Main Section", "Day two" }, server.sections.Select(s => s.name));
                Assert.Equal(server.sections[1].section_id, section.ServiceID);
                // LocalOrder must be the UniqueIDs of the local sections, joined by
                // StringOrdinal.FromArray in list order.
                Assert.Equal(StringOrdinal.FromArray(album.Sections.Select(s => s.UniqueID).ToArray()), album.LocalOrder);
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                Assert.Equal(new[] { "Main Section", "Day two" }, engine.Cache.GetLocalRoot().GetAlbum(album.UniqueID).Sections.Select(s => s.Name));
            }
        }

        [Fact]
        public void RenameAndRedateReachTheService()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalAlbum album = JobTests.NewAlbum(engine, "Trip");
                ObjectChange[] changes;
                // UpdateContext collects the changes made to album inside its block. The array is
                // taken before the block ends and is what UpdateAlbum receives.
                using (UpdateContext ctx = new UpdateContext(album))
                {
                    album.Name = "Trip to the coast";
                    changes = ctx.Changes.ToArray();
                }
                Assert.Equal(CacheResult.Success, engine.Cache.UpdateAlbum(album, changes));
                engine.Settle();
                // The two dates are given out of order, 9 May and then 2 May, so the redate below
                // has to find the earliest and latest rather than take the first and last.
                ServerImages(engine, album, album.Sections[0], new DateTime(2023, 5, 9, 9, 0, 0), new DateTime(2023, 5, 2, 14, 30, 0));
                Assert.True(album.AutoDate);
                // Before RedateAlbum the server's start date does not yet come from the images,
                // even though AutoDate is on.
                Assert.NotEqual(2023, JobTests.ServerAlbum(engine, album.ServiceID.Value).start_date.Year);
                Assert.Equal(CacheResult.Success, engine.Cache.RedateAlbum(album.UniqueID));
                engine.Settle();

                Album server = JobTests.ServerAlbum(engine, album.ServiceID.Value);
                Assert.Equal("Trip to the coast", server.name);
                // Images at 2 May 14:30 and 9 May 9:00 give a start of 2 May and an end of 9 May.
                // Only the Date parts are compared, so times of day do not matter.
                Assert.Equal(new DateTime(2023, 5, 2), server.start_date.Date);
                Assert.Equal(new DateTime(2023, 5, 9), server.end_date.Date);
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                LocalAlbum local = engine.Cache.GetLocalRoot().GetAlbum(album.UniqueID);
                Assert.Equal("Trip to the coast", local.Name);
                Assert.Equal(new DateTime(2023, 5, 2), local.StartDate.Date);
                Assert.Equal(new DateTime(2023, 5, 9), local.EndDate.Date);
            }
        }

        [Fact]
        public void ReorderSectionsAndImagesReachTheService()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalAlbum album = JobTests.NewAlbum(engine, "Trip");
                LocalSection second = AddSection(engine, album, "Second");
                ServerImages(engine, album, second, new DateTime(2023, 5, 1), new DateTime(2023, 5, 2), new DateTime(2023, 5, 3));

                // As AlbumListingAdvisor.ReorderSection drops "Second" first.
                string sectionOrder;
                // Move(1, 0) puts "Second" ahead of "Main Section". The order string is built from
                // UniqueIDs while the lock on SyncRoot is still held, so it matches the moved
                // list.
                lock (album.Sections.SyncRoot)
                {
                    album.Sections.Move(1, 0);
                    sectionOrder = StringOrdinal.FromArray(StringOrdinal.ExtractOrder<LocalSection>(album.Sections, MemberType.Property, "UniqueID"));
                }
                Assert.Equal(CacheResult.Success, engine.Cache.ReorderSections(album, sectionOrder));
                // As ThumbnailPanel's reverse sort.
                string imageOrder;
                lock (second.Images.SyncRoot)
                {
                    // Reversing img0, img1, img2 gives img2, img1, img0, the order the server and
                    // the reloaded album must both show.
                    second.Images.Reverse();
                    imageOrder = StringOrdinal.FromArray(StringOrdinal.ExtractOrder<LocalImage>(second.Images, MemberType.Property, "UniqueID"));
                }
                Assert.Equal(CacheResult.Success, engine.Cache.ReorderImages(second, imageOrder));
                engine.Settle();

                // "Second" is now first, so its images are read from sections[0] on the server and
                // from Sections[0] locally.
                Album server = JobTests.ServerAlbum(engine, album.ServiceID.Value);
                Assert.Equal(new[] { "Second", "Main Section" }, server.sections.Select(s => s.name));
                Assert.Equal(new[] { "img2.jpg", "img1.jpg", "img0.jpg" }, server.sections[0].image_infos.Select(i => i.original_filename));
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                LocalAlbum local = engine.Cache.GetLocalRoot().GetAlbum(album.UniqueID);
                Assert.Equal(new[] { "Second", "Main Section" }, local.Sections.Select(s => s.Name));
                Assert.Equal(new[] { "img2.jpg", "img1.jpg", "img0.jpg" }, local.Sections[0].Images.Select(i => i.OriginalFilename));
            }
        }

        [Fact]
        public void AnAlbumStylePickedFromTheCatalogueReachesTheServiceAndComesBackWithTheNextSync()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalRoot root = engine.Cache.GetLocalRoot();
                // The style picker lists root.Styles, which the sync fills from the service's catalogue.
                ServiceStyle style = root.Styles.First(s => s.ServiceID != root.WebsiteInfo.StyleID);
                // The style is picked so that it differs from WebsiteInfo.StyleID, which makes the
                // album's change a real one. The test expects that style to be named "Harbour
                // Blue".
                Assert.Equal("Harbour Blue", style.FullName);
                LocalAlbum album = JobTests.NewAlbum(engine, "Trip");

                // As StylePickerDialog.Save with a style picked for the album.
                ObjectChange[] changes;
                using (UpdateContext ctx = new UpdateContext(album))
                {
                    album.StyleID = style.ServiceID;
                    changes = ctx.Changes.ToArray();
                }
                Assert.Equal(CacheResult.Success, engine.Cache.UpdateAlbum(album, changes));
                engine.Settle();
                Album server = JobTests.ServerAlbum(engine, album.ServiceID.Value);
                // The cast makes both sides of the comparison int? so that Assert.Equal matches
                // them.
                Assert.Equal((int?)style.ServiceID, server.style);

                // Renamed elsewhere, the album comes back whole with the next sync, and its style with it.
                int[] versions;
                // The rename goes straight to the service with the album's current version and a
                // field list naming only "name". Validator.Validate then plays the next sync, and
                // the local album must take the new name while keeping the style set earlier.
                using (MediaService.MediaService service = JobTests.Service(engine))
                    Assert.Equal(ReturnCode.Success, service.UpdateAlbums(engine.Cache.SessionCookie, engine.Cache.UserID, new[] { server.album_id }, new[] { server.version }, new Album { name = "Trip 2024" }, new[] { "name" }, out versions));
                Assert.Equal(ReturnCode.OK, engine.Cache.Validator.Validate());
                LocalAlbum local = engine.Cache.GetLocalRoot().GetAlbum(album.UniqueID);
                Assert.Equal("Trip 2024", local.Name);
                Assert.Equal(style.ServiceID, local.StyleID);
            }
        }

        /// <summary>
        /// Returns the service's code instead of asserting it, so a test can check that an album
        /// can no longer be fetched.
        /// </summary>
        static ReturnCode TryServerAlbum(Engine engine, long albumServiceId, out Album album)
        {
            using (MediaService.MediaService service = JobTests.Service(engine))
                return service.GetAlbum(engine.Cache.SessionCookie, engine.Cache.UserID, albumServiceId, true, out album);
        }

        [Fact]
        public void ImagesASectionAndAnAlbumGoToTheTrashAndComeBack()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalRoot root = engine.Cache.GetLocalRoot();
                LocalAlbum album = JobTests.NewAlbum(engine, "Trip");
                LocalSection second = AddSection(engine, album, "Second");
                ServerImages(engine, album, album.Sections[0], new DateTime(2023, 5, 1), new DateTime(2023, 5, 2));

                // As CommonCommands.RemoveImages, RemoveSection and RemoveAlbum with "Move to Trash".
                LocalImage image = album.Sections[0].Images[0];
                // The three removals run with no Settle between them, in this order: one image of
                // the main section, the whole second section, then the album.
                Assert.Equal(CacheResult.Success, engine.Cache.RemoveImages(album.Sections[0], new[] { image }, DeleteMode.ToTrash));
                Assert.Equal(CacheResult.Success, engine.Cache.RemoveSection(album, second, DeleteMode.ToTrash));
                Assert.Equal(CacheResult.Success, engine.Cache.RemoveAlbum(album, DeleteMode.ToTrash));
                engine.Settle();
                Album bin = JobTests.ServerAlbum(engine, root.RecycleAlbum.ServiceID.Value);
                Assert.Contains(bin.sections[0].image_infos, i => i.image_id == image.ServiceID);
                Assert.Contains(bin.sections, s => s.section_id == second.ServiceID);
                Album server = JobTests.ServerAlbum(engine, album.ServiceID.Value);
                // The trashed album stays on the server as a RecycleBin album holding only what
                // was left in it. The removed image and section are found in the recycle album
                // instead.
                Assert.Equal(AlbumType.RecycleBin, server.album_type);
                Assert.Equal(new[] { "Main Section" }, server.sections.Select(s => s.name));
                Assert.Equal(new[] { "img1.jpg" }, server.sections[0].image_infos.Select(i => i.original_filename));
                Assert.Equal(AlbumType.RecycleBin, album.AlbumType);
                Assert.Contains(second, root.RecycleAlbum.Sections);
                Assert.Contains(image, root.RecycleAlbum.Sections[0].Images);

                // Back, as CommonCommands.UndeleteAlbum and UndeleteSection.
                ObjectChange[] changes;
                // Only the type change is made inside UpdateContext. DeletedDate and the re-sort
                // happen after the block, so they are not in changes.
                using (UpdateContext ctx = new UpdateContext(album))
                {
                    album.AlbumType = AlbumType.User;
                    changes = ctx.Changes.ToArray();
                }
                album.DeletedDate = null;
                root.SortAlbums();
                Assert.Equal(CacheResult.Success, engine.Cache.UpdateAlbum(album, changes));
                // The trashed section comes back as a new album of its own, which takes the
                // section's name and description with both group flags off.
                LocalAlbum target = LocalAlbum.CreateDefault(root);
                target.Name = second.Name;
                target.InFamilyGroup = false;
                target.InFriendsGroup = false;
                target.Description = second.Description;
                Assert.Equal(CacheResult.Success, engine.Cache.AddAlbum(target));
                root.SortAlbums();
                // MoveSection carries second out of the recycle album into target.
                Assert.Equal(CacheResult.Success, engine.Cache.MoveSection(root.RecycleAlbum, target, second, null));
                // The later checks expect second to be target's only section, so Sections[0] here
                // is the section target already had before the move, and it goes to purgatory.
                Assert.Equal(CacheResult.Success, engine.Cache.RemoveSection(target, target.Sections[0], DeleteMode.ToPurgatory));
                engine.Cache.RedateAlbum(target);
                engine.Settle();

                Assert.Equal(AlbumType.User, JobTests.ServerAlbum(engine, album.ServiceID.Value).album_type);
                Assert.Equal(new[] { second.ServiceID }, JobTests.ServerAlbum(engine, target.ServiceID.Value).sections.Select(s => (long?)s.section_id));
                Assert.DoesNotContain(JobTests.ServerAlbum(engine, root.RecycleAlbum.ServiceID.Value).sections, s => s.section_id == second.ServiceID);
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                root = engine.Cache.GetLocalRoot();
                Assert.Equal(AlbumType.User, root.GetAlbum(album.UniqueID).AlbumType);
                Assert.Equal(new[] { "img1.jpg" }, root.GetAlbum(album.UniqueID).Sections[0].Images.Select(i => i.OriginalFilename));
                // The section keeps its UniqueID through the move out of the trash.
                Assert.Equal(new[] { second.UniqueID }, root.GetAlbum(target.UniqueID).Sections.Select(s => s.UniqueID));
                Assert.DoesNotContain(root.RecycleAlbum.Sections, s => s.UniqueID == second.UniqueID);
            }
        }

        [Fact]
        public void ASectionAndAnAlbumArePurgedFromTheTrash()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                LocalRoot root = engine.Cache.GetLocalRoot();
                LocalAlbum album = JobTests.NewAlbum(engine, "Old");
                LocalSection second = AddSection(engine, album, "Second");
                ServerImages(engine, album, second, new DateTime(2023, 5, 1));
                LocalImage image = second.Images[0];
                Assert.Equal(CacheResult.Success, engine.Cache.RemoveSection(album, second, DeleteMode.ToTrash));
                Assert.Equal(CacheResult.Success, engine.Cache.RemoveAlbum(album, DeleteMode.ToTrash));
                engine.Settle();

                // As CommonCommands.RemoveSection and RemoveAlbum on what is in the trash: "Delete Forever".
                Assert.Equal(CacheResult.Success, engine.Cache.RemoveSection(root.RecycleAlbum, second, DeleteMode.ToPurgatory));
                // ToPurgatory on items already in the trash is the "Delete Forever" path. The
                // section is removed from RecycleAlbum, and the album is removed after it.
                Assert.Equal(CacheResult.Success, engine.Cache.RemoveAlbum(album, DeleteMode.ToPurgatory));
                engine.Settle();

                Album server;
                // After the purge, GetAlbum must no longer succeed for the album's old ServiceID.
                Assert.NotEqual(ReturnCode.Success, TryServerAlbum(engine, album.ServiceID.Value, out server));
                Album bin = JobTests.ServerAlbum(engine, root.RecycleAlbum.ServiceID.Value);
                Assert.DoesNotContain(bin.sections, s => s.section_id == second.ServiceID);
                Assert.DoesNotContain(bin.sections.SelectMany(s => s.image_infos), i => i.image_id == image.ServiceID);
                Assert.Equal(ReturnCode.OK, engine.SignInAgain());
                root = engine.Cache.GetLocalRoot();
                Assert.Null(root.GetAlbum(album.UniqueID));
                Assert.DoesNotContain(root.RecycleAlbum.Sections, s => s.UniqueID == second.UniqueID);
                // The purged image must also be gone from the local DataCache, not just from the
                // album tree.
                Assert.Null(engine.Cache.DataCache.GetObject<LocalImage>(image.UniqueID, 1));
            }
        }
    }
}
