/*
 * Binds a LocalAlbum to true when it holds more than one section. A null value yields null, and
 * any value that is not a LocalAlbum makes the cast throw.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof(Meldatec.ObjectModel.LocalAlbum), typeof(bool))]
    public class AlbumHasSectionsConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value == null)
            {
                return null;
            }

            LocalAlbum album = (LocalAlbum)value;

            // An album with zero sections or one section gives false.
            return album.Sections.Count > 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotSupportedException();
        }

        #endregion
    }
}
