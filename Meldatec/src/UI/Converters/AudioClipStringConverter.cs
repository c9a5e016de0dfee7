/*
 * Shows a LocalAudioClip as "title (artist)". When the bound value is not a clip, it returns the
 * converter parameter as a placeholder, or null if the parameter is not a string.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Converters
{
    [ValueConversion(typeof(LocalAudioClip), typeof(string), ParameterType = typeof(string))]
    public class AudioClipStringConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            LocalAudioClip clip = value as LocalAudioClip;

            if (clip == null)
            {
                return parameter as string;
            }

            return GetString(clip);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }

        #endregion

        /// <summary>
        /// A missing title becomes "(untitled)", and a missing artist leaves only the title. A clip
        /// with neither reads "(untitled)", and a clip with only an artist reads "(untitled)
        /// (artist)".
        /// </summary>
        public static string GetString(LocalAudioClip clip)
        {
            string title = clip.Title;
            if (string.IsNullOrEmpty(title))
            {
                title = "(untitled)";
            }

            string artist = clip.Artist;
            if (string.IsNullOrEmpty(artist))
            {
                return title;
            }

            return string.Format("{0} ({1})", title, artist);


        }
    }
}
