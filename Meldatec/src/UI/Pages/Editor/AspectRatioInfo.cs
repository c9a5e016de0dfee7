/*
 * Describes the crop aspect-ratio presets offered by the editor and turns a preset into a
 * width/height pair for a given image. A stored width of 0 means the image's own size.
 * Double.MaxValue means free-form, for which Size.Empty is returned. Items holds the preset list,
 * and CreateCustom builds a fixed-ratio Custom entry from user values.
 */
using System;
using System.Linq;
using System.Windows;
namespace Meldatec.UI.Pages.Editor
{
    public class AspectRatioInfo
    {
        public readonly String Name;
        public readonly Size Constraint;
        
        public AspectRatioInfo(string name,
                               double width,
                               double height )
        {
            Name = name;
            Constraint = new Size(width, height);
        }
        public Size GetRealAspectRatio(Size imageSize, bool isRotated)
        {
            Size result;

            if (Constraint.Width == 0)
            {
                result = new Size(imageSize.Width, imageSize.Height);
            }
            else if (Constraint.Width == Double.MaxValue)
            {
                return Size.Empty;
            }
            else
            {
                result = Constraint;
            }

            // Rotation swaps the sides: 5x7 gives 7 by 5, and Original on a rotated 4000x3000
            // image gives 3000 by 4000. The free-form case returns before this step.
            if (isRotated) return new Size(result.Height, result.Width);

            return result;
        }
    }
    public static class AspectRatios
    {
        public static AspectRatioInfo[] GetAspectRatios()
        {
            // The 4:3 and 16:x presets store the smaller side as width, so 16:9 is width 9 and
            // height 16, the same portrait-first order as 5x7.
            AspectRatioInfo[] list = new AspectRatioInfo[]
			{
                new AspectRatioInfo("Custom", Double.MaxValue, Double.MaxValue),
                new AspectRatioInfo("Original", 0, 0),
                new AspectRatioInfo("Square", 1, 1),
				new AspectRatioInfo("5x7", 5, 7),
				new AspectRatioInfo("8x10", 8, 10),
				new AspectRatioInfo("4x6", 4, 6),
				new AspectRatioInfo("4:3", 3, 4),
				new AspectRatioInfo("16:9", 9, 16),
				new AspectRatioInfo("16:10", 10, 16)
			};

            return list;
        }

        public static AspectRatioInfo CreateCustom(double width, double height)
        {
            // Each side is clamped to at least 0.1, which keeps width off 0, the Original marker;
            // (0, 3) becomes 0.1 by 3.
            width = Math.Max(width, .1);
            height = Math.Max(height, .1);

            return new AspectRatioInfo("Custom", width, height);
        }

        /// <summary>
        /// Built once when AspectRatios is first used, while each direct GetAspectRatios call
        /// returns a new array of new presets.
        /// </summary>
        public static readonly AspectRatioInfo[] Items = GetAspectRatios();
    }
}
