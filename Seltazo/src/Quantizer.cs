using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Seltazo
{
    /// <summary>
    /// Base of the quantizers: Quantize copies the image to 32bpp ARGB and maps every pixel,
    /// through QuantizePixel, to an index of the 8bpp palette that GetPalette fills.
    /// </summary>
    public abstract class Quantizer
    {
        /// <summary>
        /// Construct the quantizer. A single-pass quantizer needs no look at the image before
        /// the pixels are mapped, which holds for both quantizers here.
        /// </summary>
        public Quantizer(bool singlePass)
        {
            _singlePass = singlePass;
        }

        /// <summary>
        /// Quantize an image and return the resulting 8bpp indexed bitmap.
        /// </summary>
        public Bitmap Quantize(Image source)
        {
            int width = source.Width;
            int height = source.Height;
            Rectangle bounds = new Rectangle(0, 0, width, height);

            using (Bitmap copy = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(copy))
                {
                    g.PageUnit = GraphicsUnit.Pixel;
                    g.DrawImage(source, bounds);
                }

                Bitmap output = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
                output.Palette = MakeTransparent(GetPalette(output.Palette));

                BitmapData sourceData = copy.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                BitmapData outputData = output.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                try
                {
                    unsafe
                    {
                        for (int row = 0; row < height; row++)
                        {
                            Color32* pixel = (Color32*)((byte*)sourceData.Scan0 + row * sourceData.Stride);
                            byte* index = (byte*)outputData.Scan0 + row * outputData.Stride;
                            for (int col = 0; col < width; col++)
                                index[col] = QuantizePixel(pixel + col);
                        }
                    }
                }
                finally
                {
                    output.UnlockBits(outputData);
                    copy.UnlockBits(sourceData);
                }
                return output;
            }
        }

        /// <summary>
        /// Return the palette index for the pixel.
        /// </summary>
        protected unsafe abstract byte QuantizePixel(Color32* pixel);

        /// <summary>
        /// Fill the palette of the quantized image.
        /// </summary>
        protected abstract ColorPalette GetPalette(ColorPalette original);

        /// <summary>
        /// Gives a derived quantizer the last say over the palette before it is set on the image.
        /// </summary>
        public virtual ColorPalette MakeTransparent(ColorPalette original)
        {
            return original;
        }

        protected readonly bool _singlePass;

        /// <summary>
        /// One pixel of a 32bpp ARGB scan line: blue, green, red and alpha in memory order, or
        /// all four read as one value.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct Color32
        {
            [FieldOffset(0)]
            public byte Blue;
            [FieldOffset(1)]
            public byte Green;
            [FieldOffset(2)]
            public byte Red;
            [FieldOffset(3)]
            public byte Alpha;
            [FieldOffset(0)]
            public int ARGB;
        }
    }
}
