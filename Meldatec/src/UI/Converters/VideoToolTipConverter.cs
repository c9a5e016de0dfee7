/*
 * Builds tooltip text for a video item, held as a LocalImage: size, then dimensions, duration and
 * date when each is known. A non-LocalImage value yields an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MeldatecUtilities;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Converters
{
    public class VideoToolTipConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var img = value as LocalImage;
            if (img == null)
                return String.Empty;

            var size = StringUtils.GetSizeString(img.OriginalFileSize);
            // A width of 0 is taken as unknown dimensions and leaves this part out.
            string widthHeight = img.OriginalWidth == 0
                                     ? String.Empty
                                     : String.Format(", {0} x {1}", img.OriginalWidth, img.OriginalHeight);
            // A duration of 0 drops this part; for 95 seconds this gives ", 1:35m", with seconds
            // padded to two digits.
            string duration = img.VideoDuration == 0
                                  ? String.Empty
                                  : String.Format(", {0}:{1:00}m", (int)(img.VideoDuration / 60),
                                                  (int)(img.VideoDuration % 60));
            string date = img.ImageDate == null
                              ? String.Empty
                              : String.Format(", {0} {1}", img.ImageDate.Value.ToShortDateString(), img.ImageDate.Value.ToLongTimeString());
            
            // Each optional part starts with ", ", so the parts can be joined directly after the
            // size.
            return String.Format("{0}{1}{2}{3}", size, widthHeight, duration, date);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
