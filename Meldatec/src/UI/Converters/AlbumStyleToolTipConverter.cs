/*
 * Looks up the simple name of the style a LocalAlbum uses, for a tooltip. It reads the local root
 * through the Cache field, so Cache must be assigned before the first conversion.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Converters
{
    public class AlbumStyleToolTipConverter : IValueConverter
    {
        public Cache Cache;
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            LocalAlbum album = value as LocalAlbum;

            if (album == null)
            {
                return string.Empty;
            }

            ServiceStyle serviceStyle;

            LocalRoot localRoot = Cache.GetLocalRoot();
            if (localRoot == null)
            {
                // With no local root, this returns null rather than an empty string.
                return localRoot;
            }

            // An album with no StyleID of its own falls back to the website-wide style from
            // WebsiteInfo.
            if (album.StyleID != null)
            {
                serviceStyle = localRoot.GetStyle(album.StyleID.Value);
            }
            else
            {
                serviceStyle = localRoot.GetStyle(localRoot.WebsiteInfo.StyleID);
            }

            if (serviceStyle == null)
            {
                // A style ID that the root cannot resolve gives an empty tooltip.
                return string.Empty;
            }

            return serviceStyle.SimpleName;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }

        #endregion
    }
}
