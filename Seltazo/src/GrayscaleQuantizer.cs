using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Seltazo
{
    /// <summary>
    /// <para>
    /// The GrayscaleQuantizer class quantizes an image to 256 gray levels. It's
    /// derived from the PaletteQuantizer class.
    /// </para>
    /// <para>
    /// The palette it uses is a grayscale palette.
    /// </para>
    /// </summary>
    public class GrayscaleQuantizer : PaletteQuantizer
    {
        /// <summary>
        /// Construct the GrayscaleQuantizer
        /// </summary>
        public GrayscaleQuantizer()
            : base(new List<Color>())
        {
            // This replaces the empty palette from the base constructor. Entry i is opaque grey
            // with R=G=B=i, since loop*255/255 equals loop.
            _colors = new Color[256];
            int size = 256;
            for (UInt32 loop = 0; loop < size; loop++)
            {
                UInt32 A, RGB;
                A = 255;
                RGB = (Convert.ToUInt32((loop * 255) / (size - 1)));
                _colors[loop] = Color.FromArgb((int)A, (int)RGB, (int)RGB, (int)RGB);
            }
        }

        #region helpers

        /// <summary>
        /// Match the luminance with one of the colors in the grayscale palette.
        /// </summary>
        protected unsafe override byte QuantizePixel(Color32* pixel)
        {
            byte match = 0;

            // Convert to grayscale using CCIR 601 luma (Y) values to account for the properties of human vision
            double luma = pixel->Red * 0.299 + pixel->Green * 0.587 + pixel->Blue * 0.114;
            // The weights sum to 1, so luma stays within 0..255 and adding 0.5 rounds to the
            // nearest level. For example, pure red gives 255*0.299 = 76.245, which becomes 76. The
            // level is used directly as the palette index; the cache and alpha are never
            // consulted.
            match = (byte)(luma + 0.5);

            return match;

        }

        #endregion
    }
}
