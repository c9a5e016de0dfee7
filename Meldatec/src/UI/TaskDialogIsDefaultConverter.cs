/*
 * A binding converter that passes a TaskDialogButtonData's IsDefault flag through; the value must
 * be that type, and ConvertBack throws NotSupportedException.
 */
using System;
using System.Windows.Data;

namespace Meldatec.UI
{
    public class TaskDialogIsDefaultConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var data = value as TaskDialogButtonData;
            return data.IsDefault;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
