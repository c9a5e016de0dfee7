using System;
using System.Windows;

namespace Meldatec.UI.Controls
{
    public static class DoubleUtil
    {
        /// <summary>
        /// True when the two values differ by no more than a few units of rounding error relative
        /// to their size, so layout sizes that should be equal are not treated as changed.
        /// </summary>
        public static bool AreClose(double value1, double value2)
        {
            if (value1 == value2)
                return true;

            double epsilon = (Math.Abs(value1) + Math.Abs(value2) + 10.0) * 2.2204460492503131e-016;
            double delta = value1 - value2;
            return (-epsilon < delta) && (epsilon > delta);
        }

        public static bool AreClose(Point point1, Point point2)
        {
            return AreClose(point1.X, point2.X) && AreClose(point1.Y, point2.Y);
        }
    }
}
