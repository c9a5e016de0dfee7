using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Seltazo;
using Xunit;

namespace Meldatec.Tests
{
    public class QuantizerTests
    {
        /// <summary>
        /// Builds a one-row ARGB bitmap with one pixel per color, so the indices read back come in
        /// the same order as the arguments.
        /// </summary>
        static Bitmap Make(params Color[] pixels)
        {
            Bitmap bitmap = new Bitmap(pixels.Length, 1, PixelFormat.Format32bppArgb);
            for (int x = 0; x < pixels.Length; x++)
                bitmap.SetPixel(x, 0, pixels[x]);
            return bitmap;
        }

        static byte[] Indices(Bitmap quantized)
        {
            Assert.Equal(PixelFormat.Format8bppIndexed, quantized.PixelFormat);
            // Only row 0 is locked, since Make always builds a height of one; reading Width bytes
            // from Scan0 never reaches any stride padding.
            BitmapData data = quantized.LockBits(new Rectangle(0, 0, quantized.Width, 1), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            byte[] row = new byte[quantized.Width];
            Marshal.Copy(data.Scan0, row, 0, row.Length);
            quantized.UnlockBits(data);
            return row;
        }

        [Fact]
        public void PaletteQuantizerMapsEachPixelToTheNearestEntryAndTransparentToTheTransparentOne()
        {
            List<Color> palette = new List<Color> { Color.Black, Color.White, Color.Red, Color.Green, Color.Transparent };
            using (Bitmap source = Make(Color.Red, Color.FromArgb(250, 245, 250), Color.FromArgb(0, 10, 20, 30), Color.FromArgb(10, 120, 0), Color.Red))
            using (Bitmap quantized = new PaletteQuantizer(palette).Quantize(source))
            {
                // Worked: (250,245,250) is nearest White, index 1; alpha 0 maps to Transparent,
                // index 4; (10,120,0) is nearest Green (0,128,0), index 3.
                Assert.Equal(new byte[] { 2, 1, 4, 3, 2 }, Indices(quantized));
                Assert.Equal(Color.Red.ToArgb(), quantized.Palette.Entries[2].ToArgb());
            }
        }

        [Fact]
        public void GrayscaleQuantizerMapsLumaToTheGrayLevel()
        {
            using (Bitmap source = Make(Color.Red, Color.White, Color.Black))
            using (Bitmap quantized = new GrayscaleQuantizer().Quantize(source))
            {
                // Red gives 76, which matches 0.299 × 255 ≈ 76.2 truncated; white and black keep
                // 255 and 0.
                Assert.Equal(new byte[] { 76, 255, 0 }, Indices(quantized));
                Assert.Equal(Color.FromArgb(76, 76, 76).ToArgb(), quantized.Palette.Entries[76].ToArgb());
            }
        }
    }
}
