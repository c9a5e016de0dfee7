/*
 * Formats a duration in seconds, supplied as a double, as minutes and two-digit seconds.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof (double), typeof (string))]
    public class VideoDurationConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;
            // Unboxing requires a boxed double; an int or a string throws InvalidCastException.
            var secs = (double)value;
            // Both parts are truncated, not rounded: 125.7 gives 2 minutes and 5 seconds, shown as
            // "2:05".
            return String.Format("{0}:{1:00}", (int)(secs / 60), (int)(secs % 60));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotSupportedException();
        }
        #endregion
    }
}
