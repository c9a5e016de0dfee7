/*
 * Builds an album tooltip that holds either the name alone or a summary of item count, total size
 * and section count, summed over the album's sections.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Meldatec.ObjectModel;
using MeldatecUtilities;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof(Meldatec.ObjectModel.LocalAlbum), typeof(string))]
    public class AlbumToolTipConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            LocalAlbum album = value as LocalAlbum;

            if (album == null)
            {
                return string.Empty;
            }
            

            // A null parameter or "1" asks for the name only. Any other string selects the
            // summary, and a parameter that is not a string makes the cast throw.
            if (parameter == null || (string)parameter == "1")
            {
                return album.Name;
            }

            long totalImages = 0;
            long size = 0;

            foreach (LocalSection section in album.Sections)
            {
                // IsPresent selects the local order and local size for every section; otherwise
                // the backup order and backup size are used.
                if (album.IsPresent)
                {
                    totalImages += StringOrdinal.GetCount(section.LocalOrder);
                    size += section.LocalSize;
                }
                else
                {
                    totalImages += StringOrdinal.GetCount(section.ImageOrder);
                    size += section.BackupSize;
                }
            }

            // Example: two sections counting 3 and 4 items give "7 items, " then the size string,
            // then ", 2 sections". A single item drops the plural "s", and a single section leaves
            // off the section part.
            return string.Format("{0} item{1}, {2}{3}", totalImages, totalImages == 1 ? string.Empty: "s", StringUtils.GetSizeString(size), album.Sections.Count > 1? ", " + album.Sections.Count + " sections" : string.Empty);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }

        #endregion
    }
}
