/*
 * Resolves a ServiceStyle, or the style of a LocalAlbum, to a thumbnail image taken from the
 * StyleCache set on this converter's dependency property. An image already in the cache is
 * returned at once. Otherwise a load is started through BeginGetImage and UnsetValue is returned,
 * so the binding uses its fallback value for now.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Globalization;
using Meldatec.ObjectModel;
using System.Windows;

namespace Meldatec.UI.Utilities
{
	[ValueConversion(typeof(ServiceStyle), typeof(BitmapImage), ParameterType = typeof(StyleThumbnailType))]
	public class StyleCacheAccessor : DependencyObject, IValueConverter
	{
		public static readonly DependencyProperty StyleCacheProperty = DependencyProperty.Register("StyleCache", typeof(StyleCache), typeof(StyleCacheAccessor), new UIPropertyMetadata(null));
		public StyleCache StyleCache
		{
			get { return (StyleCache)GetValue(StyleCacheProperty); }
			set { SetValue(StyleCacheProperty, value); }
		}

		public static readonly DependencyProperty ThumbnailTypeProperty = DependencyProperty.Register("ThumbnailType", typeof(StyleThumbnailType), typeof(StyleCacheAccessor), new UIPropertyMetadata(StyleThumbnailType.Basic));

		public StyleThumbnailType ThumbnailType
		{
			get { return (StyleThumbnailType)GetValue(ThumbnailTypeProperty); }
			set { SetValue(ThumbnailTypeProperty, value); }
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A missing value or a missing cache yields UnsetValue rather than null.
			if (value == null)
				return DependencyProperty.UnsetValue;

			if (StyleCache == null)
				return DependencyProperty.UnsetValue;

			ServiceStyle style = value as ServiceStyle;

			if (style == null)
			{
				LocalAlbum album = value as LocalAlbum;
				if (album == null)
					return DependencyProperty.UnsetValue;
				LocalRoot root = StyleCache.Cache.GetLocalRoot();
				if (root == null)
					return DependencyProperty.UnsetValue;
				// An album without its own StyleID uses the website's style. For example, a null
				// StyleID resolves through root.WebsiteInfo.StyleID.
				if (album.StyleID == null)
					style = root.GetStyle(root.WebsiteInfo.StyleID);
				else
					style = root.GetStyle(album.StyleID.Value);
			}

			if (style == null)
				return DependencyProperty.UnsetValue;

			StyleThumbnailType type = this.ThumbnailType;
			// A converter parameter overrides ThumbnailType and must be the string name of an enum
			// member, such as "Basic", or Enum.Parse throws.
			if (parameter != null)
				type = (StyleThumbnailType)Enum.Parse(typeof(StyleThumbnailType), parameter as String);

			// The style and the thumbnail type together form the cache key.
			StyleThumbnail thumbnail = new StyleThumbnail(style, type);

			BitmapSource source = StyleCache.TryGetImage(thumbnail);

			if (source != null)
			{
				return source;
			}

			// Null is returned only when the load could not be started.
			if (!StyleCache.BeginGetImage(thumbnail, true))
			{
				return null;  //failed to get image
			}

			return DependencyProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return new NotSupportedException();
		}
	}
}
