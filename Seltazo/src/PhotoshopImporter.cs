/*
 * Decodes a Photoshop image into a 24-bit RGB Bitmap. Import (from a file) and
 * ImportFromMemoryStream (from any stream) both rewind or open at the start and hand a
 * BinaryReader to ImportFromStream. ImportFromStream parses the 26-byte header and rejects
 * anything but signature 8BPS, version 1, RGB mode and 8-bit depth. It then skips the image
 * resource and layer sections by their lengths and reads the compression flag, which picks either
 * the planar raw decoder or the run-length decoder. All multi-byte values are big-endian and go
 * through ParseUshort or ParseUint, and only the red, green and blue planes are written into the
 * bitmap.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Runtime.InteropServices;

namespace Seltazo
{
	/// <summary>
	/// Imports Photoshop (.psd) files as images.
	/// </summary>
	public static class PhotoshopImporter
	{
        /// <summary>
		/// Reads in a .psd file and returns its image
		/// </summary>
		/// <returns>a Bitmap of the .psd</returns>
		public static Image Import(String filename)
		{
			try
			{
				Image bitmap = null;

                // The file is opened read-only and closed by both using blocks before returning;
                // the Bitmap holds its own copied pixel bytes, so it stays usable afterwards.
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
				{
					using (BinaryReader br = new BinaryReader(fs))
					{
                        bitmap = ImportFromStream(br);
					}
				}
				return bitmap;
			}
			catch (System.Exception)
			{
				throw;
			}
		}

        /// <summary>
		/// Reads in .psd data from a stream and returns its image
		/// </summary>
		/// <returns>a Bitmap of the .psd</returns>
		public static Image ImportFromMemoryStream(Stream stream)
		{
            MemoryStream ms = null;
            // Other streams are copied into memory in 64 KB chunks from their current position;
            // the capacity comes from stream.Length, so the source must report a length.
            if (!(stream is MemoryStream))
            {
                ms = new MemoryStream((int)stream.Length);
                byte[] buffer = new byte[65536];
                int n;
                do
                {
                    n = stream.Read(buffer, 0, buffer.Length);
                    if (n != 0)
                        ms.Write(buffer, 0, n);
                } while (n > 0);
            }
            else
            {
                ms = stream as MemoryStream;
            }
            // After copying, the position sits at the end, so this rewind is required. A
            // MemoryStream passed in is also rewound to 0, so its PSD data must start at offset 0.
            ms.Seek(0, SeekOrigin.Begin);
            return PhotoshopImporter.ImportFromStream(new BinaryReader(ms));
		}

        public static Image ImportFromStream(BinaryReader br)
        {
            try
            {
                // The header constructor consumes exactly 26 bytes (4+2+6+2+4+4+2+2), leaving the
                // reader at the color mode data length.
                PSD_HEADER psd_header = new PSD_HEADER(br);

                if (psd_header.Signature != "8BPS")
                {
                    throw new ApplicationException("PSD file has bad signature: " + psd_header.Signature);
                }

                if (psd_header.Mode != PSD_HEADER.HeaderModes.RGB)
                {
                    throw new ApplicationException("Got PSD file with mode: " + Enum.GetName(psd_header.Mode.GetType(), psd_header.Mode));
                }

                if (psd_header.Version != 1)
                {
                    throw new ApplicationException("Got bad PSD file version: " + psd_header.Version.ToString());
                }

                if (psd_header.Depth != 8)
                {
                    throw new ApplicationException("Got bad PSD Depth: " + psd_header.Depth.ToString());
                }

                uint _tempUint, lenColorDataBlock, lenImgResBlock;

                //Color Mode Data Block
                lenColorDataBlock = ParseUint(br);
                // A non-empty color mode data block is rejected outright, while the next two
                // sections are skipped by reading past them.
                if (lenColorDataBlock != 0)
                {
                    throw new ApplicationException("Length of Color Mode Data Block was " + lenColorDataBlock.ToString());
                }

                //Image Resources Block
                lenImgResBlock = ParseUint(br);
                if (lenImgResBlock != 0)
                {
                    // The length is cast to int and the bytes are read and discarded only to move
                    // the reader forward.
                    br.ReadBytes((int)lenImgResBlock);
                }

                //Layer and Mask Information Section
                _tempUint = ParseUint(br);
                if (_tempUint != 0)
                {
                    br.ReadBytes((int)_tempUint);
                }

                //Now, at last, the actual Image Data
                ushort compression = ParseUshort(br);
                Image ret;
                // Only 0 selects raw data; any other value, such as 1, is decoded as run-length
                // data.
                if (compression == 0)
                {
                    // Columns is the width and Rows the height.
                    ret = ImageFromUncompressedPSD(br, (int)psd_header.Columns, (int)psd_header.Rows);
                }
                else
                {
                    ret = ImageFromCompressedPSD(br, (int)psd_header.Columns, (int)psd_header.Rows, psd_header.Channels);
                }
                return ret;
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Raw PSD data stores whole planes in red, green, blue order. A 24bpp GDI+ pixel is laid
        /// out blue, green, red, so plane v writes byte offset v of each 3-byte pixel. Any channels
        /// after the third are left unread.
        /// </summary>
        unsafe public static Image ImageFromUncompressedPSD(BinaryReader br, int width, int height)
        {
            //In the PSD file, the bits aren't interlaced.  
            // That is, all the data for the red channel comes first (from left-to-right, top-to-bottom), 
            // then the green, and then the blue.

            Bitmap bm = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData bmd = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            int PixelSize = 3;
            int stride = bmd.Stride;
            IntPtr ptr = bmd.Scan0;
            // Rows are padded to a 4-byte stride. For example, width 5 uses 15 bytes in a 16-byte
            // stride, so nOffset is 1 and is skipped after each row.
            int nOffset = stride - bm.Width * PixelSize;
            for (int v = 2; v >= 0; v--)
            {
                // Each plane restarts at the first pixel and fills only its own byte slot.
                byte* scan0 = (byte*)(void*)ptr;
                for (int y = 0; y < bm.Height; ++y)
                {
                    for (int x = 0; x < bm.Width; ++x)
                    {
                        scan0[v] = br.ReadByte();
                        scan0 += PixelSize;
                    }
                    scan0 += nOffset;
                }
            }
            bm.UnlockBits(bmd);
            return bm;
        }

        /// <summary>
        /// Decodes PackBits-style run-length data. A table of compressed byte counts per row and
        /// channel comes first, then each channel's rows in turn.
        /// </summary>
        unsafe public static Image ImageFromCompressedPSD(BinaryReader br, int width, int height, int numChannels)
        {
            Bitmap bm = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData bmd = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            int PixelSize = 3;
            int stride = bmd.Stride;
            IntPtr ptr = bmd.Scan0;
            int nOffset = stride - bm.Width * PixelSize;

            int toRead;

            //Read the array of compressed row lengths, channel by channel
            ushort[,] lenArray = new ushort[bm.Height, numChannels];
            // The first block of counts belongs to red, so it is stored in column 2 to match the
            // byte offset used in the decode loop below.
            for (int j = 2; j >= 0; j--)
            {
                for (int i = 0; i < bm.Height; i++)
                {
                    lenArray[i, j] = ParseUshort(br);
                }
            }
            // The lengths of the alpha and any further planes are read only to move past the
            // table; their row data is never decoded.
            for (int j = 3; j < numChannels; j++)
            {
                for (int i = 0; i < bm.Height; i++)
                {
                    lenArray[i, j] = ParseUshort(br);
                }
            }

            int pixelsRed = 0;
            sbyte headerByte;
            int bytesRead;

            for (int v = 2; v >= 0; v--)
            {
                byte* scan0 = (byte*)(void*)ptr;
                for (int h = 0; h < bm.Height; h++)
                {
                    bytesRead = 0;
                    pixelsRed = 0;
                    // Each row is decoded until exactly the number of compressed bytes listed for
                    // it in the table has been consumed.
                    while (bytesRead < lenArray[h, v])
                    {
                        headerByte = br.ReadSByte();
                        bytesRead++;
                        // A negative header n means the next single byte is repeated -n+1 times.
                        // For example, -3 gives 4 copies from 2 input bytes.
                        if (headerByte < 0)
                        {
                            toRead = -headerByte + 1;
                            // This check stops a run from writing past the row's pixels into the
                            // padding or the next row.
                            if (pixelsRed + toRead > bm.Width)
                            {
                                throw new ApplicationException("PSD run length exceeds row width at row " + h.ToString());
                            }
                            byte writeByte = br.ReadByte();
                            bytesRead++;
                            for (int i = 0; i < toRead; i++)
                            {
                                scan0[v] = writeByte;
                                scan0 += PixelSize;
                                pixelsRed++;
                            }
                        }
                        else
                        {
                            // A header n of 0 or more means n+1 literal bytes follow. For example,
                            // 2 copies the next 3 bytes.
                            toRead = headerByte + 1;
                            if (pixelsRed + toRead > bm.Width)
                            {
                                throw new ApplicationException("PSD run length exceeds row width at row " + h.ToString());
                            }
                            for (int i = 0; i < toRead; i++)
                            {
                                byte _temp = br.ReadByte();
                                bytesRead++;
                                scan0[v] = _temp;
                                scan0 += PixelSize;
                                pixelsRed++;
                            }
                        }
                    }
                    // Skips the stride padding so the next row starts on its own scan line.
                    scan0 += nOffset;
                }
            }
            bm.UnlockBits(bmd);
            return bm;
        }

        #region helpers
        private static ushort ParseUshort(BinaryReader br)
        {
            // PSD integers are big-endian; NetworkToHostOrder swaps them on little-endian hosts,
            // and the cast restores the unsigned value, e.g. bytes 00 1A give 26.
            return (ushort)IPAddress.NetworkToHostOrder(br.ReadInt16());
        }

        private static uint ParseUint(BinaryReader br)
        {
            return (uint)IPAddress.NetworkToHostOrder(br.ReadInt32());
        }

        private static byte[] ParseBytes(BinaryReader br, int count)
        {

            return br.ReadBytes(count);
        }
        #endregion

        /// <summary>
        /// Fields are read in the order they appear in the file, so the constructor's call order
        /// must not change.
        /// </summary>
        class PSD_HEADER
        {
            #region Variables
            public string Signature;
            public ushort Version;//2 byte unsigned
            public string Reserved;//Must be Zero
            public ushort Channels;//2 byte unsigned
            public uint Rows;//4 bytes unsigned
            public uint Columns;//4 bytes unsigned
            public ushort Depth;//2 byte unsigned
            public HeaderModes Mode;
            #endregion

            public PSD_HEADER(BinaryReader br)
            {
                Signature = "";
                byte[] bytes = ParseBytes(br,4);
                for(int i=0;i<bytes.Length;i++)
                {
                    // Each byte becomes one char, so a valid file yields the four-letter string
                    // checked against 8BPS.
                    Signature += (char)bytes[i];
                }

                Version = ParseUshort(br);

                //not important
                bytes = ParseBytes(br,6);
                for(int i=0;i<bytes.Length;i++)
                {
                    // Reserved starts null and collects the decimal text of the six bytes; nothing
                    // checks it.
                    Reserved += bytes[i];
                }

                Channels = ParseUshort(br);
                Rows = ParseUint(br);
                Columns = ParseUint(br);
                Depth = ParseUshort(br);
                // The cast has no range check; any value other than 3 is rejected by the RGB test
                // in ImportFromStream.
                Mode = (HeaderModes)ParseUshort(br);
            }

            public void Print()
            {
            }

            public enum HeaderModes
            {
                Bitmap=0,
                Grayscale=1,
                IndexedColor=2,
                RGB=3,
                CMYK=4,
                Multichannel=7,
                Duotone=8,
                Labcolor=9
            };
        }
    }
}
