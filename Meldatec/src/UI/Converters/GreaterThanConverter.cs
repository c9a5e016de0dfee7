/*
 * Compares a bound double against a threshold and yields true when the value is strictly greater.
 * The threshold comes from the parameter, either as a double or as a string parsed with the
 * invariant culture.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof(double), typeof(bool), ParameterType = typeof(double))]
    public class GreaterThanConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed double; a boxed int or a null makes this unboxing throw.
            double val = (double)value;

            double threshold;
            if (parameter is double)
            {
                threshold = (double)parameter;
            }
            else if (parameter is string)
            {
                // Invariant parsing reads "1,000.5" as 1000.5 and "2e3" as 2000, whatever the UI
                // culture is.
                if (!Double.TryParse((string)parameter, NumberStyles.AllowDecimalPoint |
                    NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingWhite | NumberStyles.AllowExponent |
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out threshold))
                {
                    throw new FormatException("The parameter for this GreaterThanConverter could" +
                            " not be converted to a System.Double");
                }
            }
            else
            {
                // A null parameter also ends up here.
                throw new ArgumentException("The parameter for this GreaterThanConverter is of an unsupported type",
                    "parameter");
            }


            // Equal values give false, and a NaN on either side gives false.
            return val > threshold;
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotSupportedException();
        }

        #endregion
    }
}
