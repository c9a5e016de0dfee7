using System;
using System.Collections.Generic;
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
    public class DataLayerTests
    {
        static long _nextUserId = 1000;

        static DataLayerTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "meldatec-tests-" + Guid.NewGuid().ToString("N")));
            FactoryImpl.Setup();
        }

        static long NewUser()
        {
            long userId = Interlocked.Increment(ref _nextUserId);
            DataManagement.CreateUser(userId);
            return userId;
        }

        // An album as the service sends it, converted and stored the way Validator and
        // RetrieveAlbumImpl do: ConvertFrom, local ids from AllocateID, then AddObject.
        static LocalAlbum StoreAlbum(DataCache cache, string name, string[] sectionNames)
        {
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
            album.UniqueID = cache.AllocateID();

            List<LocalSection> sections = new List<LocalSection>();
            foreach (string sectionName in sectionNames)
            {
                LocalSection section = cache.ConvertFrom<LocalSection, Section>(new Section { name = sectionName, descr = sectionName + " section" });
                section.UniqueID = cache.AllocateID();
                section.AlbumID = album.UniqueID;
                sections.Add(section);
            }
            album.LocalOrder = StringOrdinal.FromArray(StringOrdinal.ExtractOrder(sections, MemberType.Immutable, "UniqueID"));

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

        [Fact]
        public void AnAlbumStoredInANewUsersDatabaseComesBackWithItsSectionImageAndRendition()
        {
            long userId = NewUser();
            DataCache cache = new DataCache(userId);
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
            Assert.Equal(555001, loadedImage.ServiceID);
            LocalImageRendition loadedRendition = Assert.Single(loadedImage.Renditions);
            Assert.Equal(ImageRenditionType.Web, loadedRendition.RenditionType);
            Assert.Equal(RenditionMediaType.Jpeg, loadedRendition.MediaType);

            // And back to the service's form.
            ImageInfo info = loadedImage.ConvertTo(reopened);
            Assert.Equal(555001, info.image_id);
            Assert.Equal("Sunset at the pier", info.caption);
            Assert.Equal(3000, info.original_width);
            Assert.Equal(640, loadedRendition.ConvertTo(reopened).width);
        }
    }
}
