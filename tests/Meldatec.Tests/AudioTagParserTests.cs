using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Meldatec.UI.Dialogs.MusicLibrary;
using Xunit;

namespace Meldatec.Tests
{
    /// <summary>
    /// Adding music reads the title, artist and album from the file's own tags.
    /// </summary>
    public class AudioTagParserTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "tags-" + Guid.NewGuid().ToString("N"));

        public AudioTagParserTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>An MP3 whose ID3v2.3 tag (Latin-1 text) is written by TagLibSharp, followed by some audio bytes.</summary>
        string WriteMp3(string title, string artist, string album)
        {
            TagLib.Id3v2.Tag.DefaultVersion = 3;
            TagLib.Id3v2.Tag.ForceDefaultVersion = true;
            TagLib.Id3v2.Tag.DefaultEncoding = TagLib.StringType.Latin1;
            TagLib.Id3v2.Tag.ForceDefaultEncoding = true;

            var tag = new TagLib.Id3v2.Tag();
            tag.Title = title;
            tag.Performers = new[] { artist };
            tag.Album = album;
            tag.Track = 7;

            string path = Path.Combine(_dir, "track.mp3");
            using (var stream = File.Create(path))
            {
                byte[] data = tag.Render().Data;
                stream.Write(data, 0, data.Length);
                stream.Write(new byte[] { 0xFF, 0xFB, 0x90, 0x64 }, 0, 4);
                stream.Write(new byte[4096], 0, 4096);
            }
            return path;
        }

        [Fact]
        public void ReadsTheId3v2TagOfAnMp3()
        {
            AudioInfo info = AudioTagParser.ParseFile(WriteMp3("Mar\u00e9e du matin", "The Harbour Band", "Coastlines"));

            Assert.Equal("Mar\u00e9e du matin", info.Title);
            Assert.Equal("The Harbour Band", info.Artist);
            Assert.Equal("Coastlines", info.Album);
            Assert.Equal(7, info.TrackNumber);
            Assert.False(info.IsProtected);
        }

        [Fact]
        public void ReadsTheId3v1TagOfAnMp3()
        {
            var tag = new TagLib.Id3v1.Tag { Title = "Mar\u00e9e du matin", Performers = new[] { "The Harbour Band" }, Album = "Coastlines" };
            string path = Path.Combine(_dir, "v1.mp3");
            using (var stream = File.Create(path))
            {
                stream.Write(new byte[] { 0xFF, 0xFB, 0x90, 0x64 }, 0, 4);
                stream.Write(new byte[4096], 0, 4096);
                byte[] data = tag.Render().Data;
                stream.Write(data, 0, data.Length);
            }

            AudioInfo info = AudioTagParser.ParseFile(path);
            Assert.Equal(new[] { "Mar\u00e9e du matin", "The Harbour Band", "Coastlines" }, new[] { info.Title, info.Artist, info.Album });
        }

        [Fact]
        public void ReadsTheId3v22TagOfAnMp3()
        {
            // ID3v2.2: three-letter frame IDs, each followed by a three-byte big-endian size, then encoding 0 (Latin-1) and the text.
            var frames = new MemoryStream();
            foreach (string[] frame in new[] { new[] { "TT2", "Morning Tide" }, new[] { "TP1", "The Harbour Band" }, new[] { "TAL", "Coastlines" } })
            {
                byte[] text = System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(frame[1]);
                frames.Write(System.Text.Encoding.ASCII.GetBytes(frame[0]), 0, 3);
                frames.Write(new byte[] { 0, 0, (byte)(text.Length + 1), 0 }, 0, 4);
                frames.Write(text, 0, text.Length);
            }
            frames.Write(new byte[16], 0, 16);

            string path = Path.Combine(_dir, "v2.mp3");
            using (var stream = File.Create(path))
            {
                stream.Write(new byte[] { (byte)'I', (byte)'D', (byte)'3', 2, 0, 0, 0, 0, 0, (byte)frames.Length }, 0, 10);
                frames.WriteTo(stream);
                stream.Write(new byte[] { 0xFF, 0xFB, 0x90, 0x64 }, 0, 4);
                stream.Write(new byte[4096], 0, 4096);
            }

            AudioInfo info = AudioTagParser.ParseFile(path);
            Assert.Equal(new[] { "Morning Tide", "The Harbour Band", "Coastlines" }, new[] { info.Title, info.Artist, info.Album });
        }

        [Fact]
        public void ReadsTheId3v2TagsFfmpegWrites()
        {
            // A title of over 127 bytes, not all ASCII: ID3v2.3 holds it as UTF-16 after a byte-order mark,
            // ID3v2.4 as UTF-8 in a frame of syncsafe size; ffmpeg ends every text with a zero.
            string title = "Mar\u00e9e du matin" + string.Concat(Enumerable.Repeat(", and the long swell", 10));
            foreach (int version in new[] { 3, 4 })
            {
                string path = Path.Combine(_dir, "v" + version + ".mp3");
                using (Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -nostdin -y -f lavfi -i anullsrc -t 0.5 -id3v2_version " + version
                    + " -metadata \"title=" + title + "\" -metadata \"artist=The Harbour Band\" -metadata album=Coastlines \"" + path + "\"") { UseShellExecute = false }))
                {
                    ffmpeg.WaitForExit();
                    Assert.Equal(0, ffmpeg.ExitCode);
                }

                AudioInfo info = AudioTagParser.ParseFile(path);
                Assert.Equal(new[] { title, "The Harbour Band", "Coastlines" }, new[] { info.Title, info.Artist, info.Album });
            }
        }
    }
}
