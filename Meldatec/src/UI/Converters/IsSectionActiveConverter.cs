/*
 * Reports as a bool whether the bound LocalSection is the active section of the AlbumsPage
 * assigned to this converter. Until that page is set, every conversion returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Meldatec.ObjectModel;
using Meldatec.UI.Pages.Albums;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof (LocalSection), typeof (bool))]
    public class IsSectionActiveConverter : IValueConverter
    {
        /// <summary>
        /// Must be assigned before bindings evaluate; while it is null, Convert returns null and
        /// leaves the binding unresolved.
        /// </summary>
        public AlbumsPage AlbumsPage;
        public LocalSection Current = null;
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || AlbumsPage == null)
                return null;
            // A non-null value that is not a LocalSection throws InvalidCastException here.
            var section = (LocalSection)value;
            bool b = AlbumsPage.ActiveSection == section;
            return b;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotSupportedException();
        }

        #endregion
    }
}
