using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Seltazo
{
    /// <summary>
    /// Maps each pixel to the index of the nearest palette colour, caching the result per ARGB
    /// value.
    /// </summary>
    public class PaletteQuantizer : Quantizer
    {
        /// <summary>
        /// Construct the quantizer using the given color palette.
        /// </summary>
        public PaletteQuantizer(List<Color> palette)
            : base(true)
        {
            // This is only the initial capacity. The cache gains one entry per distinct ARGB value
            // seen and is never cleared.
            _colorMap = new Dictionary<int, byte>(palette.Count);
            _colors = new Color[palette.Count];
            // The colours are copied out, so later changes to the list do not affect this
            // quantizer.
            palette.CopyTo(_colors);
        }

        #region helpers

        /// <summary>
        /// Match a color with one of the colors in the palette.
        /// </summary>
        protected unsafe override byte QuantizePixel(Color32* pixel)
        {
            byte match = 0;
            int pixelValue = pixel->ARGB;

            // Check if the value was already matched with a color from the palette, and therefor exists in the cache
            if (!_colorMap.TryGetValue(pixelValue, out match))
            {
                // If this particular color is transparent, find out if a transparent color is already in the palette
                if (pixel->Alpha == 0)
                {
                    // The first fully transparent palette entry wins. If there is none, match
                    // stays at index 0.
                    for (int index = 0; index < _colors.Length; index++)
                    {
                        if (_colors[index].A == 0)
                        {
                            match = (byte)index;
                            break;
                        }
                    }
                }
                else
                {
                    // Not cached and a not pure transparent color, so find the best match from the palette
                    Int32 leastDistance = Int32.MaxValue;
                    Int32 red = pixel->Red;
                    Int32 green = pixel->Green;
                    Int32 blue = pixel->Blue;

                    // Loop through the entire palette, looking for the closest color match
                    for (int index = 0; index < _colors.Length; index++)
                    {
                        Color paletteColor = _colors[index];

                        Int32 redDistance = paletteColor.R - red;
                        Int32 greenDistance = paletteColor.G - green;
                        Int32 blueDistance = paletteColor.B - blue;

                        // Squared RGB distance with alpha ignored. It is at most 3 × 255² =
                        // 195075, so it cannot overflow. The strict comparison keeps the lowest
                        // index on ties.
                        Int32 distance = (redDistance * redDistance) + (greenDistance * greenDistance) + (blueDistance * blueDistance);

                        if (distance < leastDistance)
                        {
                            // Indices above 255 wrap in the byte cast.
                            match = (byte)index;
                            leastDistance = distance;

                            // And if it's an exact match, exit the loop
                            if (distance == 0)
                                break;
                        }
                    }
                }

                // Now I have the color, pop it into the cache for next time
                _colorMap.Add(pixelValue, match);
            }
            return match;
        }

        /// <summary>
        /// Retrieve the palette for the quantized image.
        /// </summary>
        /// <param name="palette">Any old palette, this is overrwritten.</param>
        /// <returns>The new color palette.</returns>
        protected override ColorPalette GetPalette(ColorPalette palette)
        {
            // Only the first _colors.Length entries are set, and the rest keep their old values.
            // An Entries array shorter than the palette throws.
            for (int index = 0; index < _colors.Length; index++)
                palette.Entries[index] = _colors[index];

            return palette;
        }

        #endregion

        /// <summary>
        /// Returns the palette unchanged
        /// </summary>
        /// <param name="original">The original palette</param>
        /// <returns>The original palette</returns>
        public override ColorPalette MakeTransparent(ColorPalette original)
        {
            return original;
        }

        private Dictionary<int, byte> _colorMap;
        protected Color[] _colors;
    }
}
