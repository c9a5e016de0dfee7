/*
 * Reports a LocalAlbum's IsHidden flag for binding. The album whose UniqueID equals RecycleAlbumID
 * always reads as not hidden, and a null value yields null.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof(Meldatec.ObjectModel.LocalAlbum), typeof(bool))]
    public class AlbumIsHiddenConverter : IValueConverter
    {
        /// <summary>
        /// Must be assigned by the owner before use; left at its default of 0, it matches only an
        /// album whose UniqueID is 0.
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
                return false;
            }

            return album.IsHidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotSupportedException();
        }

        #endregion
    }
}
