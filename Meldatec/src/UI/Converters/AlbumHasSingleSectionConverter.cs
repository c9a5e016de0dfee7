/*
 * Binds a LocalAlbum to true only when it has exactly one section; null passes through as null and
 * other types fail the cast.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof(Meldatec.ObjectModel.LocalAlbum), typeof(bool))]
    public class AlbumHasSingleSectionConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value == null)
            {
                return null;
            }

            LocalAlbum album = (LocalAlbum)value;

            // Zero sections gives false here and also in AlbumHasSectionsConverter, so an empty
            // album matches neither converter.
            return album.Sections.Count == 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotSupportedException();
        }

        #endregion
    }
}
