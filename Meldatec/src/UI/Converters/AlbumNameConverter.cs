/*
 * Supplies the display name of a LocalAlbum, using the fixed label "Deleted Sections/Images" for
 * the album whose UniqueID matches RecycleAlbumID. A null value yields null.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof(Meldatec.ObjectModel.LocalAlbum), typeof(string))]
    public class AlbumNameConverter : IValueConverter
    {
        /// <summary>
        /// Matched against UniqueID in Convert. AlbumIsHiddenConverter and
        /// AlbumIsPrimaryTrashConverter carry fields of the same kind, and each one is set
        /// separately.
        /// </summary>
        public long RecycleAlbumID;

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value == null)
            {
                return null;
            }

            LocalAlbum album = (LocalAlbum)value;

            if(album.UniqueID == this.RecycleAlbumID)
            {
                return "Deleted Sections/Images";
            }

            return album.Name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotSupportedException();
        }

        #endregion
    }
}
