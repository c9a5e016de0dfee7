using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using MeldatecUtilities;
using MeldatecUtilities.Metadata;
using Xunit;

namespace Meldatec.Tests
{
    public class MeldatecUtilitiesTests
    {
        public class Item
        {
            public long UniqueID { get; set; }
            public string Name { get; set; }
            public int Version { get; set; }
        }

        [Fact]
        public void SelectivePropertyCopyCopiesOnlyTheNamedProperties()
        {
            // The validator passes the names that may be taken from the service copy.
            SelectiveCopyDelegate copy = TypeUtils.CreateSelectivePropertyCopy(typeof(Item));
            Item service = new Item { UniqueID = 0, Name = "from service", Version = 7 };
            Item local = new Item { UniqueID = 42, Name = "local", Version = 3 };

            copy(service, local, new[] { "Name", "Version" });
            Assert.Equal(42, local.UniqueID);
            Assert.Equal("from service", local.Name);
            Assert.Equal(7, local.Version);

            copy(new Item { Name = "other" }, local, new string[0]);
            Assert.Equal("from service", local.Name);
        }

        [Fact]
        public void ReadsExifDateAndGpsFromAJpeg()
        {
            string file = Path.Combine(Path.GetTempPath(), "exif-" + Guid.NewGuid().ToString("N") + ".jpg");
            try
            {
                // System.Drawing writes the JPEG; its EXIF segment (APP1) is put in right after the
                // start-of-image marker, as cameras do.
                MemoryStream jpeg = new MemoryStream();
                using (Bitmap bitmap = new Bitmap(16, 16))
                    bitmap.Save(jpeg, ImageFormat.Jpeg);
                byte[] image = jpeg.ToArray(), exif = ExifSegment();
                using (FileStream stream = File.Create(file))
                {
                    stream.Write(image, 0, 2);
                    stream.Write(exif, 0, exif.Length);
                    stream.Write(image, 2, image.Length - 2);
                }

                ExifPropertyItem[] items = ExifMetadata.GetExifProperties(file);
                ExifPropertyItem taken = Array.Find(items, item => item.Id == (int)KnownEXIFIDCodes.ExifDTOrig);
                Assert.Equal(new DateTime(2010, 7, 4, 15, 30, 0), taken.Convert().ParsedDate);

                GpsInfo gps = ExifMetadata.GetExifGPS(items);
                Assert.Equal(47.51, gps.latitude, 6);
                Assert.False(gps.north);
                Assert.Equal(122.25, gps.longitude, 6);
                Assert.True(gps.east);
                Assert.Contains("Date Taken: 2010:07:04 15:30:00", ExifMetadata.GetExifText(items, new string[] { null }));
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// An APP1 segment with a little-endian TIFF: IFD0 points at an Exif IFD (date taken) and a
        /// GPS IFD (47 30 36 S, 122 15 0 E); the values follow the IFDs.
        /// </summary>
        private static byte[] ExifSegment()
        {
            MemoryStream tiff = new MemoryStream();
            BinaryWriter w = new BinaryWriter(tiff);
            w.Write(new byte[] { (byte)'I', (byte)'I', 42, 0 });
            w.Write(8);
            w.Write((ushort)2); Entry(w, 0x8769, 4, 1, 38); Entry(w, 0x8825, 4, 1, 56); w.Write(0);
            w.Write((ushort)1); Entry(w, 0x9003, 2, 20, 110); w.Write(0);
            w.Write((ushort)4); Entry(w, 1, 2, 2, 'S'); Entry(w, 2, 5, 3, 130); Entry(w, 3, 2, 2, 'E'); Entry(w, 4, 5, 3, 154); w.Write(0);
            w.Write(Encoding.ASCII.GetBytes("2010:07:04 15:30:00\0"));
            foreach (int part in new[] { 47, 1, 30, 1, 36, 1, 122, 1, 15, 1, 0, 1 })
                w.Write(part);

            int length = 2 + 6 + (int)tiff.Length;
            MemoryStream segment = new MemoryStream();
            segment.Write(new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }, 0, 4);
            segment.Write(Encoding.ASCII.GetBytes("Exif\0\0"), 0, 6);
            tiff.WriteTo(segment);
            return segment.ToArray();
        }

        private static void Entry(BinaryWriter w, int tag, int type, int count, int value)
        {
            w.Write((ushort)tag);
            w.Write((ushort)type);
            w.Write(count);
            w.Write(value);
        }
    }
}
