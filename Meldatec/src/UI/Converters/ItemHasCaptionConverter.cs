/*
 * Turns a LocalImage into a bool saying whether it has a caption. This lets XAML show caption UI
 * only when a caption exists.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof (LocalImage), typeof (bool))]
    public class ItemHasCaptionConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;
            // Any other non-null type throws InvalidCastException.
            var img = (LocalImage)value;
            // Only null or empty counts as no caption; a caption made only of whitespace gives
            // true.
            return String.IsNullOrEmpty(img.Caption) == false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotSupportedException();
        }

        #endregion
    }
}
