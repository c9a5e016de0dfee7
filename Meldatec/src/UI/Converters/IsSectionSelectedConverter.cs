/*
 * Reports as a bool whether the bound LocalSection is the selected section of the AlbumsPage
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
    public class IsSectionSelectedConverter : IValueConverter
    {
        /// <summary>
        /// Needs to be set before bindings evaluate, or every conversion yields null.
        /// </summary>
        public AlbumsPage AlbumsPage;
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || AlbumsPage == null)
                return null;
            var section = (LocalSection) value;

            // Uses the == operator, so the same section object counts as selected.
            return AlbumsPage.SelectedSection == section;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotSupportedException();
        }

        #endregion
    }
}
