/*
 * Yields true when the bound LocalAlbum's UniqueID equals the RecycleAlbumID field, which singles
 * out that one album; a null value yields null.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof(Meldatec.ObjectModel.LocalAlbum), typeof(bool))]
    public class AlbumIsPrimaryTrashConverter : IValueConverter
    {
        /// <summary>
        /// Must be assigned before binding; the comparison uses whatever value it holds, which is 0
        /// by default.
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

            return album.UniqueID == this.RecycleAlbumID;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotSupportedException();
        }

        #endregion
    }
}
