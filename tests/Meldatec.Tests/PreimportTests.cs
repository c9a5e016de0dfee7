using System;
using System.IO;
using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.Credentials;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Xunit;

namespace Meldatec.Tests
{
    // Importer.PreimportFiles, the check between picking files and importing them, against the
    // default limits (20 MiB an image, 500 items a section, 1 GB an account). Large files are
    // sparse, so they take no disk space.
    public class PreimportTests : IClassFixture<DataLayerTests.CacheRoot>, IDisposable
    {
        readonly string _folder = Path.Combine(Path.GetTempPath(), "meldatec-preimport-" + Guid.NewGuid().ToString("N"));
        readonly Cache _cache;
        readonly Importer _importer;
        readonly LocalAlbum _album;
        readonly LocalSection _section;

        public PreimportTests()
        {
            Directory.CreateDirectory(_folder);
            _cache = EngineCache.Create(new UserCredentials(DataLayerTests.NewUser(), StandIn.Email));
            _importer = new Importer(_cache);
            _album = DataLayerTests.StoreAlbum(_cache.DataCache, "Trip", new[] { "Day one" });
            using (DataConnection dc = DataConnection.FromThreadContext(_cache.DataCache))
                _section = _cache.DataCache.GetObjects<LocalSection>(dc, "AlbumID", _album.UniqueID, 0)[0];
            // The account type the Validator keeps from the service: a free account has the limit.
            _cache.GetLocalRoot().UserGlobal = _cache.DataCache.ConvertFrom<ServiceUserGlobal, RegisteredUserGlobal>(new RegisteredUserGlobal { type = RegisteredUserType.Free, email_addresses = new RegisteredUserEmailAddress[0] });
        }

        public void Dispose()
        {
            _importer.Dispose();
            _cache.WorkQueue.Dispose();
            Directory.Delete(_folder, true);
        }

        string File(string name, long length)
        {
            string path = Path.Combine(_folder, name);
            using (FileStream stream = new FileStream(path, FileMode.Create))
                stream.SetLength(length);
            return path;
        }

        [Fact]
        public void AcceptsKnownMediaAndGivesEachRejectedFileItsReason()
        {
            string photo = File("b.jpg", 1000);
            string video = File("a.avi", 5000);
            string thumbnail = File("a.thm", 10);
            string notes = File("notes.txt", 10);
            string huge = File("huge.png", 20971521);
            string missing = Path.Combine(_folder, "gone.jpg");

            PreimportResult result = _importer.PreimportFiles(_album, _section, new[] { photo, notes, thumbnail, huge, video, missing });

            Assert.Equal(PreimportStatus.FailedFiles, result.Status);
            Assert.Equal(new[] { video, photo }, result.Files.ConvertAll(f => f.FileName));
            Assert.True(result.Files[0].IsVideo);
            Assert.Equal(thumbnail, result.Files[0].AttachedFileName);
            Assert.Equal(new[] { PreimportFileStatus.FileError, PreimportFileStatus.ExceedsSize, PreimportFileStatus.UnknownExtension },
                result.FailedFiles.ConvertAll(f => f.Status).ToArray());
            // The estimate counts every file that could be sized, the oversized one too.
            Assert.Equal(1000 + 5000 + 20971521, result.EstimatedSize);
        }

        [Fact]
        public void TooManyItemsForTheSectionAreRefused()
        {
            string[] photos = new string[501];
            for (int i = 0; i < photos.Length; i++)
                photos[i] = File(i + ".jpg", 0);
            PreimportResult tooMany = _importer.PreimportFiles(_album, _section, photos);
            Assert.Equal(PreimportStatus.ExceedsItemLimit, tooMany.Status);
            Assert.Equal(501, tooMany.Files.Count);
        }
    }
}
