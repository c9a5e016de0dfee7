/*
 * A binding converter that reports a task dialog button as cancel when its Header equals "Cancel"
 * exactly or its IsCancel flag is set; ConvertBack is not supported.
 */
using System;
using System.Windows.Data;

namespace Meldatec.UI
{
    public class TaskDialogIsCancelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var data = value as TaskDialogButtonData;
            return data.Header == "Cancel" || data.IsCancel;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
