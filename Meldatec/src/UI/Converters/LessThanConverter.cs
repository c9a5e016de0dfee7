/*
 * Works like GreaterThanConverter with the comparison reversed: it yields true when the bound
 * double is strictly below a threshold given as a double or as an invariant-culture numeric
 * string.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof(double), typeof(bool), ParameterType = typeof(double))]
    public class LessThanConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing requires exactly a double; an integer or a null bound here throws.
            double val = (double)value;

            double threshold;
            if (parameter is double)
            {
                threshold = (double)parameter;
            }
            else if (parameter is string)
            {
                // The allowed styles include sign, exponent and thousands separators, so " -1.5e2
                // " parses to -150 and the surrounding spaces are ignored.
                if (!Double.TryParse((string) parameter, NumberStyles.AllowDecimalPoint |
                    NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingWhite | NumberStyles.AllowExponent |
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out threshold))
                {
                    throw new FormatException("The parameter for this LessThanConverter could" +
                            " not be converted to a System.Double");
                }
            }
            else
            {
                // Any parameter that is neither a double nor a string, null included, is rejected
                // here.
                throw new ArgumentException("The parameter for this LessThanConverer is of an unsupported type",
                    "parameter");
            }


            // With a threshold of 100, a value of 100 gives false and 99.9 gives true; NaN gives
            // false.
            return val < threshold;
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotSupportedException();
        }

        #endregion





    }
}
