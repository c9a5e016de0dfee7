/*
 * Converts a URI string into a BitmapImage for data binding and keeps one image per distinct
 * string in a cache that Clear empties. ConvertBack is not supported.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Globalization;

namespace Meldatec.UI.Utilities
{
	public class RemoteImageAccessor : IValueConverter
	{

		private object _syncRoot = new Object();
		private Dictionary<String, BitmapImage> _cache =
						new Dictionary<String, BitmapImage>();

		public void Clear()
		{
			lock (_syncRoot)
			{
				_cache.Clear();
			}
		}

		public object Convert(object value , Type targetType, object parameter, CultureInfo culture)
		{
			String uri = value as String;

			// Null, empty or non-string values give null and are never cached.
			if (String.IsNullOrEmpty(uri))
				return null;

			BitmapImage bitmapImage = null;

			// The lock is held only for the lookup and the store, not while the image is built. A
			// later store for the same string replaces the earlier entry.
			lock (_syncRoot)
			{
				if (_cache.TryGetValue(uri, out bitmapImage))
					return bitmapImage;
			}

			// We haven't loaded the image. Create the
			// BitmapImage and load it in.
			bitmapImage = new BitmapImage();
			bitmapImage.BeginInit();
			bitmapImage.UriSource = new Uri(uri);
			bitmapImage.EndInit();

			lock (_syncRoot)
			{
				_cache[uri] = bitmapImage;
			}

			return bitmapImage;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
