/*
 * Turns an album's start and end dates into a short display string, accepting either a LocalAlbum
 * or a HitAlbumDisplayData. Recycle albums and any other value get an empty string. Convert picks
 * the two dates and the year flag, then passes them to the static FormatDate, which chooses one of
 * four layouts by comparing the dates.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof(Meldatec.ObjectModel.LocalAlbum), typeof(string), ParameterType = typeof(bool))]
    public class AlbumDateConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Years are shown unless a parameter is given; a non-null parameter must be a boxed
            // bool, because any other type makes the cast throw.
            bool includeYears = true;
            if (parameter != null)
            {
                includeYears = (bool) parameter;
            }

            if (value is LocalAlbum)
            {
                LocalAlbum localAlbum = (LocalAlbum)value;

                if(localAlbum.AlbumType == Meldatec.MediaService.AlbumType.recycle)
                {
                    return string.Empty;
                }

                return FormatDate(localAlbum.StartDate, localAlbum.EndDate, includeYears);

            }
            else if (value is Meldatec.UI.Pages.Albums.HitAlbumDisplayData)
            {
                Meldatec.UI.Pages.Albums.HitAlbumDisplayData hitAlbum = (Meldatec.UI.Pages.Albums.HitAlbumDisplayData)value;

                if (hitAlbum.AlbumType == Meldatec.MediaService.AlbumType.recycle)
                {
                    return string.Empty;
                }

                // Hit albums always include years; the converter parameter is ignored on this
                // path.
                return FormatDate(hitAlbum.StartDate, hitAlbum.EndDate, true);

            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Month names use the invariant culture, so the output stays English whatever the binding
        /// culture is. Examples with years on: equal dates give "March 5, 2010"; different years
        /// give "Dec 30, 2009 to Jan 2, 2010"; same year but different month gives "Mar 5 to Apr 2,
        /// 2010"; same month gives "March 5-9, 2010". With includeYears false the cross-year case
        /// reads "Dec 30 to Jan 2".
        /// </summary>
        public static string FormatDate(DateTime start, DateTime end, bool includeYears)
        {
            // Equality compares full DateTime values including the time of day, so two different
            // times on one day reach the same-month branch and print as "March 5-5".
            if (end == start)
            {
                return start.ToString("MMMM d" + (includeYears ? ", yyyy" : ""), DateTimeFormatInfo.InvariantInfo);
            }
            else
            {
                if (start.Year != end.Year)
                {
                    return string.Format("{0} to {1}", start.ToString("MMM d" + (includeYears ? ", yyyy" : ""), DateTimeFormatInfo.InvariantInfo),
                                                        end.ToString("MMM d" + (includeYears ? ", yyyy" : ""), DateTimeFormatInfo.InvariantInfo));
                }
                else
                {
                    if (start.Month != end.Month)
                    {
                        return string.Format("{0} to {1}" + (includeYears ? ", {2}" : ""),
                                        start.ToString("MMM d", DateTimeFormatInfo.InvariantInfo),
                                        end.ToString("MMM d", DateTimeFormatInfo.InvariantInfo),
                                        start.ToString("yyyy", DateTimeFormatInfo.InvariantInfo));
                    }
                    else
                    {
                        return string.Format("{0} {1}-{2}" + (includeYears ? ", {3}" : ""), start.ToString("MMMM", DateTimeFormatInfo.InvariantInfo), 
                                        start.Day, 
                                        end.Day, 
                                        start.ToString("yyyy", DateTimeFormatInfo.InvariantInfo));
                    }
                }
            }
        }
    }
}
