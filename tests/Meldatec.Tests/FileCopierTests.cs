using System;
using System.IO;
using System.Security.Cryptography;
using Meldatec.Utilities;
using Xunit;

namespace Meldatec.Tests
{
    public class FileCopierTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "FileCopierTests-" + Guid.NewGuid().ToString("N"));

        public FileCopierTests() { Directory.CreateDirectory(_dir); }

        public void Dispose() { Directory.Delete(_dir, true); }

        static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create()) return Convert.ToBase64String(md5.ComputeHash(data));
        }

        string WriteSource(string name, int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void CopiesFilesIntoPlaceWithTheirMd5AndTheThreadBuffer()
        {
            // Two copies in a row on one thread: the second hash must not carry state from the first.
            foreach (int length in new[] { 200 * 1000, 70 * 1000 })
            {
                string source = WriteSource("src" + length, length, length);
                string target = Path.Combine(_dir, "dst" + length);
                ThreadBuffer buffer = new ThreadBuffer();

                FileCopyResult result = FileCopier.Copy(source, target, true, buffer);

                byte[] expected = File.ReadAllBytes(source);
                Assert.Equal(FileCopyResultCode.Success, result.Code);
                Assert.Equal(expected, File.ReadAllBytes(target));
                Assert.Equal(Md5(expected), result.Hash);
                Assert.True(result.IsBufferValid);
                Assert.Equal(expected, new ArraySegment<byte>(buffer.Buffer, 0, length));
                Assert.False(File.Exists(target + ".copytemp"));
            }
        }

        [Fact]
        public void ReplacesAnExistingTarget()
        {
            string source = WriteSource("src", 5000, 1);
            string target = WriteSource("dst", 3000, 2);

            FileCopyResult result = FileCopier.Copy(source, target, true, null);

            Assert.Equal(FileCopyResultCode.Success, result.Code);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
            Assert.False(File.Exists(target + ".copytemp"));
        }

        [Fact]
        public void ReportsAMissingSourceAsNotFoundAndLeavesNoTarget()
        {
            string target = Path.Combine(_dir, "dst");

            FileCopyResult result = FileCopier.Copy(Path.Combine(_dir, "missing"), target, true, null);

            Assert.Equal(FileCopyResultCode.NotFound, result.Code);
            Assert.False(File.Exists(target));
            Assert.False(File.Exists(target + ".copytemp"));
        }
    }
}
