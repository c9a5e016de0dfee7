/*
 * Exercises BinaryDBConnection against a real file. Items are addressed by a container id and an
 * item id and carry a version and a size. The tests write, overwrite, check, read and remove
 * items, then reopen the file to see what was kept. Each test has its own file, which Dispose
 * deletes afterwards.
 */
using System;
using System.IO;
using Meldatec.BinaryDB;
using Xunit;

namespace Meldatec.Tests
{
    public class BinaryDBTests : IDisposable
    {
        /// <summary>
        /// A fresh name per instance, and xUnit makes a new instance for each test, so no two tests
        /// share a database file.
        /// </summary>
        readonly string _file = Path.Combine(Path.GetTempPath(), "binarydb-" + Guid.NewGuid().ToString("N") + ".phandb");

        public void Dispose()
        {
            File.Delete(_file);
        }

        static BinaryDBConnection NewConnection(bool ignoreMismatches)
        {
            // the sizes the thumbnail cache opens its database with
            return new BinaryDBConnection(new int[] { 8192, 16384, 32768 }, 16384, 1024, 5120, ignoreMismatches);
        }

        /// <summary>
        /// Byte i is (i + seed) mod 251, so Bytes(3, 1) is {1, 2, 3}, and different seeds give
        /// different contents that a read can be checked against.
        /// </summary>
        static byte[] Bytes(int size, int seed)
        {
            byte[] b = new byte[size];
            for (int i = 0; i < size; i++)
                b[i] = (byte)((i + seed) % 251);
            return b;
        }

        [Fact]
        public void StoresOverwritesReadsChecksAndRemovesItemsAcrossReopen()
        {
            using (var db = NewConnection(false))
            {
                Assert.Equal(OpenResult.Success, db.Open(_file, true));
                // Arguments run container, item id, version, size, data; a 3000-byte item and a
                // 100-byte item go into container 7.
                Assert.Equal(AccessResult.Success, db.Write(7, 1, 1, 3000, Bytes(3000, 1)));
                Assert.Equal(AccessResult.Success, db.Write(7, 2, 1, 100, Bytes(100, 2)));
                // overwrite with a larger item that needs another block size
                Assert.Equal(AccessResult.Success, db.Write(7, 1, 2, 12000, Bytes(12000, 3)));
                Assert.True(db.Contains(7, 1, 2, 12000));
                // The old version and size no longer match, so the overwrite replaced item 1
                // rather than keeping a second copy.
                Assert.False(db.Contains(7, 1, 1, 3000));
                Assert.Equal(AccessResult.Success, db.Remove(7, 2));
                Assert.False(db.Contains(7, 2, 1, 100));
            }

            using (var db = NewConnection(false))
            {
                // Opened without the create flag, so everything asserted below must have survived
                // closing the first connection.
                Assert.Equal(OpenResult.Success, db.Open(_file, false));
                byte[] buffer = new byte[32768];
                int size;
                Assert.Equal(AccessResult.Success, db.Read(7, 1, 2, 12000, buffer, out size));
                Assert.Equal(12000, size);
                Assert.Equal(Bytes(12000, 3), new ArraySegment<byte>(buffer, 0, size));

                // bulk read: item id 0 is skipped and sizes are filled in
                long[] ids = { 1, 0 };
                int[] versions = { 2, 0 };
                int[] sizes = { 12000, 0 };
                Assert.Equal(AccessResult.Success, db.Read(7, ids, versions, sizes, buffer));
                Assert.Equal(12000, sizes[0]);

                // Removing by container alone drops what it still holds, here item 1.
                Assert.Equal(AccessResult.Success, db.Remove(7));
                Assert.False(db.Contains(7, 1, 2, 12000));
            }
        }

        [Fact]
        public void ReadingAnOutdatedVersionDiscardsTheItem()
        {
            using (var db = NewConnection(false))
            {
                db.Open(_file, true);
                db.Write(3, 9, 5, 50, Bytes(50, 0));
                byte[] buffer = new byte[8192];
                int size;
                // Asking for version 6 of an item stored as version 5 is a mismatch and reports a
                // size of 0.
                Assert.Equal(AccessResult.ItemMismatch, db.Read(3, 9, 6, 50, buffer, out size));
                Assert.Equal(0, size);
                // With ignoreMismatches false the mismatched item is discarded, so even its stored
                // version no longer reads successfully.
                Assert.NotEqual(AccessResult.Success, db.Read(3, 9, 5, 50, buffer, out size));
            }
        }

        [Fact]
        public void AnEmptyExistingFileIsRecreatedOnOpen()
        {
            // A zero-length file already exists; with the create flag Open still succeeds and the
            // database accepts writes.
            File.WriteAllBytes(_file, new byte[0]);
            using (var db = NewConnection(false))
            {
                Assert.Equal(OpenResult.Success, db.Open(_file, true));
                Assert.Equal(AccessResult.Success, db.Write(1, 1, 1, 10, Bytes(10, 0)));
            }
        }

        [Fact]
        public void WritesToAContainerBeyondAFullContainerListAreRefusedEveryTime()
        {
            // room for a single container
            using (var db = new BinaryDBConnection(new int[] { 8192 }, 16, 1, 16, false))
            {
                Assert.Equal(OpenResult.Success, db.Open(_file, true));
                Assert.Equal(AccessResult.Success, db.Write(1, 1, 1, 10, Bytes(10, 0)));
                // A second container id does not fit, the refusal repeats on the next try, and
                // nothing is stored.
                Assert.Equal(AccessResult.Full, db.Write(2, 1, 1, 10, Bytes(10, 1)));
                Assert.Equal(AccessResult.Full, db.Write(2, 1, 1, 10, Bytes(10, 1)));
                Assert.False(db.Contains(2, 1, 1, 10));
            }
        }
    }
}
