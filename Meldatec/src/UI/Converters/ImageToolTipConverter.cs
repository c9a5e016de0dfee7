/*
 * Builds a one-line tooltip text for a LocalImage: its original file size, then its pixel
 * dimensions and its date when each is known. Any value that is not a LocalImage, null included,
 * yields an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MeldatecUtilities;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Converters
{
    public class ImageToolTipConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var img = value as LocalImage;
            if (img == null)
                return String.Empty;

            var size = StringUtils.GetSizeString(img.OriginalFileSize);
            // A width of 0 means the dimensions are unknown, so that part is dropped; otherwise it
            // reads like ", 1024 x 768".
            string widthHeight = img.OriginalWidth == 0
                                     ? String.Empty
                                     : String.Format(", {0} x {1}", img.OriginalWidth, img.OriginalHeight);
            // Formats with the current thread culture, not the culture argument, for example ",
            // <short date> <long time>".
            string date = img.ImageDate == null
                              ? String.Empty
                              : String.Format(", {0} {1}", img.ImageDate.Value.ToShortDateString(), img.ImageDate.Value.ToLongTimeString());

            // Optional parts carry their own leading comma, so plain concatenation never leaves a
            // dangling separator.
            return String.Format("{0}{1}{2}", size, widthHeight, date);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
