using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Seltazo;
using Xunit;

namespace Meldatec.Tests
{
    public class ImgGraphicsTests
    {
        delegate void Filter(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder);

        static Bitmap Fill(int width, int height, Color color)
        {
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    bitmap.SetPixel(x, y, color);
            return bitmap;
        }

        // as the editor's filter kernel hands locked bits over: blue first in memory, PixelOrder.RGB
        static Bitmap Apply(Bitmap bitmap, Filter filter)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            filter(data.Scan0, data.Stride, bitmap.Width, bitmap.Height, 3, PixelOrder.RGB);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        static Color At(Bitmap bitmap, int x, int y)
        {
            return Color.FromArgb(bitmap.GetPixel(x, y).ToArgb());
        }

        [Fact]
        public void GrayscaleSetsEveryChannelToTheLuma()
        {
            using (Bitmap bitmap = Apply(Fill(2, 2, Color.FromArgb(200, 100, 50)), ImgGraphics.Grayscale))
                Assert.Equal(Color.FromArgb(124, 124, 124), At(bitmap, 1, 1));
        }

        [Fact]
        public void FlipsMoveAPixelToTheMirroredPlace()
        {
            using (Bitmap bitmap = Fill(3, 2, Color.White))
            {
                bitmap.SetPixel(0, 0, Color.Red);
                Apply(bitmap, ImgGraphics.FlipHorizontal);
                Assert.Equal(Color.FromArgb(255, 0, 0), At(bitmap, 2, 0));
                Assert.Equal(Color.FromArgb(255, 255, 255), At(bitmap, 0, 0));
                Apply(bitmap, ImgGraphics.FlipVertical);
                Assert.Equal(Color.FromArgb(255, 0, 0), At(bitmap, 2, 1));
                Assert.Equal(Color.FromArgb(255, 255, 255), At(bitmap, 2, 0));
            }
        }

        [Fact]
        public void SepiaAndAntiqueTurnColoursWarmAndAntiqueLiftsBlack()
        {
            using (Bitmap sepia = Apply(Fill(1, 1, Color.FromArgb(40, 90, 200)), ImgGraphics.Sepia2))
            {
                Color c = At(sepia, 0, 0);
                Assert.True(c.R > c.G && c.G > c.B, c.ToString());
            }
            using (Bitmap antique = Fill(2, 1, Color.FromArgb(128, 128, 128)))
            {
                antique.SetPixel(1, 0, Color.Black);
                Apply(antique, ImgGraphics.Antique);
                Color gray = At(antique, 0, 0), black = At(antique, 1, 0);
                Assert.True(gray.R > gray.G && gray.G > gray.B, gray.ToString());
                Assert.True(black.R > 0 && black.B > 0, black.ToString());
            }
        }

        [Fact]
        public void AutoLevelsStretchesEachChannelToTheFullRange()
        {
            using (Bitmap bitmap = Fill(2, 1, Color.FromArgb(50, 60, 70)))
            {
                bitmap.SetPixel(1, 0, Color.FromArgb(150, 100, 70));
                Apply(bitmap, ImgGraphics.AutoLevels);
                Assert.Equal(Color.FromArgb(0, 0, 70), At(bitmap, 0, 0));
                Assert.Equal(Color.FromArgb(255, 255, 70), At(bitmap, 1, 0));
            }
        }

        [Fact]
        public void BrightnessAddsAndContrastSpreadsFromTheMiddle()
        {
            using (Bitmap bitmap = Fill(2, 1, Color.FromArgb(100, 200, 250)))
            {
                Apply(bitmap, (s, st, w, h, b, o) => ImgGraphics.Brightness(s, st, w, h, b, o, 20));
                Assert.Equal(Color.FromArgb(120, 220, 255), At(bitmap, 0, 0));
                Apply(bitmap, (s, st, w, h, b, o) => ImgGraphics.Contrast(s, st, w, h, b, o, 50));
                Assert.Equal(Color.FromArgb(116, 255, 255), At(bitmap, 0, 0));
                Apply(bitmap, (s, st, w, h, b, o) => ImgGraphics.BrightnessContrast(s, st, w, h, b, o, 10, -100));
                Assert.Equal(Color.FromArgb(138, 138, 138), At(bitmap, 1, 0));
            }
        }

        [Fact]
        public void SharpenAndUnsharpMaskSteepenAnEdgeAndKeepFlatAreas()
        {
            Filter[] filters = {
                (s, st, w, h, b, o) => ImgGraphics.Sharpen(s, st, w, h, b, o, 11),
                (s, st, w, h, b, o) => ImgGraphics.UnsharpMask(s, st, w, h, b, o, 100),
            };
            foreach (Filter filter in filters)
            {
                using (Bitmap bitmap = Fill(6, 3, Color.FromArgb(50, 50, 50)))
                {
                    for (int y = 0; y < 3; y++)
                        for (int x = 3; x < 6; x++)
                            bitmap.SetPixel(x, y, Color.FromArgb(200, 200, 200));
                    Apply(bitmap, filter);
                    Assert.Equal(50, At(bitmap, 0, 1).G);
                    Assert.True(At(bitmap, 2, 1).G < 50);
                    Assert.True(At(bitmap, 3, 1).G > 200);
                    Assert.Equal(200, At(bitmap, 5, 1).G);
                }
            }
        }

        [Fact]
        public void RemoveRedEyeLowersRedOnlyInTheSquareAndOnlyWhereRedStandsOut()
        {
            using (Bitmap bitmap = Fill(4, 4, Color.FromArgb(200, 40, 60)))
            {
                bitmap.SetPixel(2, 1, Color.FromArgb(200, 150, 120));
                Apply(bitmap, (s, st, w, h, b, o) => ImgGraphics.RemoveRedEye2(s, st, w, h, b, o, new Rectangle(1, 1, 0, 0), 2));
                Assert.Equal(Color.FromArgb(50, 40, 60), At(bitmap, 1, 1));
                Assert.Equal(Color.FromArgb(50, 40, 60), At(bitmap, 2, 2));
                Assert.Equal(Color.FromArgb(200, 150, 120), At(bitmap, 2, 1));
                Assert.Equal(Color.FromArgb(200, 40, 60), At(bitmap, 0, 0));
                Assert.Equal(Color.FromArgb(200, 40, 60), At(bitmap, 3, 3));
            }
        }

        [Fact]
        public void CropCopiesTheRectangleCutToTheImage()
        {
            using (Bitmap bitmap = Fill(10, 8, Color.White))
            {
                bitmap.SetPixel(2, 3, Color.Blue);
                using (Bitmap cropped = (Bitmap)ImgGraphics.Crop(bitmap, new Rectangle(2, 3, 4, 5)))
                {
                    Assert.Equal(new Size(4, 5), cropped.Size);
                    Assert.Equal(Color.FromArgb(0, 0, 255), At(cropped, 0, 0));
                }
                using (Image cropped = ImgGraphics.Crop(bitmap, new Rectangle(8, 6, 5, 5)))
                    Assert.Equal(new Size(2, 2), cropped.Size);
            }
        }

        [Fact]
        public void ScalesTheLongSideAndSavesAJpegOfThatSize()
        {
            using (Bitmap bitmap = Fill(40, 20, Color.Green))
            using (Bitmap scaled = (Bitmap)ImgGraphics.Scale(bitmap, 10, ImgGraphics.ScaleMode.Width))
            using (MemoryStream stream = new MemoryStream())
            {
                Assert.Equal(new Size(10, 5), scaled.Size);
                ImgGraphics.SaveImage(scaled, stream, 90, null);
                stream.Position = 0;
                using (Image jpeg = Image.FromStream(stream))
                {
                    Assert.Equal(ImageFormat.Jpeg.Guid, jpeg.RawFormat.Guid);
                    Assert.Equal(new Size(10, 5), jpeg.Size);
                }
            }
        }

        [Fact]
        public void StraighteningCropsToTheLargestPartInsideTheTurnedImage()
        {
            using (Bitmap bitmap = Fill(40, 20, Color.Green))
            {
                using (Image same = ImgGraphics.ArbitraryRotateAndCrop(bitmap, 0))
                    Assert.Equal(new Size(40, 20), same.Size);
                using (Image quarter = ImgGraphics.ArbitraryRotateAndCrop(bitmap, 90))
                    Assert.Equal(new Size(20, 10), quarter.Size);
                using (Bitmap tilted = (Bitmap)ImgGraphics.ArbitraryRotateAndCrop(bitmap, -10))
                {
                    Assert.True(tilted.Width < 40 && tilted.Width * 20 / tilted.Height >= 39, tilted.Size.ToString());
                    // no corner reaches outside the source
                    Assert.Equal(255, tilted.GetPixel(0, 0).A);
                    Assert.Equal(255, tilted.GetPixel(tilted.Width - 1, tilted.Height - 1).A);
                }
            }
        }
    }
}
