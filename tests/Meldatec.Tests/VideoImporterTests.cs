using System;
using System.Diagnostics;
using System.IO;
using Seltazo;
using Xunit;

namespace Meldatec.Tests
{
    public class VideoImporterTests : IDisposable
    {
        /// <summary>
        /// One fresh directory per test instance; Dispose removes it with everything in it.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "videoimporter-" + Guid.NewGuid().ToString("N"));

        public VideoImporterTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ImportGivesSizeDurationAndThumbnailOfAClip()
        {
            string clip = Path.Combine(_dir, "clip.mp4");
            // ffmpeg must be on the path. It makes a 64x48 test pattern at 10 fps for 2 s, which
            // gives the expected size and duration.
            ProcessStartInfo info = new ProcessStartInfo("ffmpeg", "-v error -nostdin -y -f lavfi -i testsrc=size=64x48:rate=10:duration=2 -c:v mpeg4 \"" + clip + "\"");
            info.UseShellExecute = false;
            using (Process ffmpeg = Process.Start(info))
            {
                ffmpeg.WaitForExit();
                Assert.Equal(0, ffmpeg.ExitCode);
            }

            // the importer queue's call
            VideoImportResult result = VideoImporter.Import(clip, true, true, true, false, true);

            Assert.Equal(VideoImportError.Success, result.Error);
            Assert.Equal(64, result.Width);
            Assert.Equal(48, result.Height);
            // Checked to one decimal place, since the measured duration need not be exactly 2.
            Assert.Equal(2.0, result.Duration, 1);
            Assert.NotNull(result.Thumbnail);
            Assert.Equal(64, result.Thumbnail.Width);
            Assert.Equal(48, result.Thumbnail.Height);
        }

        [Fact]
        public void MissingAndUnreadableFilesGiveTheirErrorsOrTheStaticImage()
        {
            Assert.Equal(VideoImportError.FileNotFound, VideoImporter.Import(Path.Combine(_dir, "none.mp4"), true, true, true, false, true).Error);

            string file = Path.Combine(_dir, "broken.MPG");
            File.WriteAllText(file, "not a video");
            // With these arguments a file that is not a video fails as UnknownFormat.
            Assert.Equal(VideoImportError.UnknownFormat, VideoImporter.Import(file, true, false, false).Error);

            // With these arguments the same file gives Ok with no size but still a thumbnail.
            VideoImportResult unrenderable = VideoImporter.Import(file, true, true, true);
            Assert.Equal(VideoImportError.Ok, unrenderable.Error);
            Assert.Equal(0, unrenderable.Width);
            Assert.NotNull(unrenderable.Thumbnail);
        }
    }
}
