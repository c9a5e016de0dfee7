using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

using Meldatec.Imaging;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Utilities
{
	/// <summary>
	/// Gives the picture of an item (bound through its Identity) from the image cache, at the
	/// level that suits DisplaySize: below 150 the small rendition, else the medium one. A picture
	/// not in memory yet is asked for, and the item's Identity changes when it is loaded.
	/// </summary>
	[ValueConversion(typeof(LocalImage), typeof(BitmapSource))]
	public class ItemCacheAccessor : DependencyObject, IValueConverter
	{
		private const double MediumDisplaySize = 150.0;

		public static readonly DependencyProperty ImageCacheProperty =
			DependencyProperty.Register("ImageCache", typeof(ImageCache), typeof(ItemCacheAccessor), new UIPropertyMetadata(null));

		public static readonly DependencyProperty DisplaySizeProperty =
			DependencyProperty.Register("DisplaySize", typeof(double), typeof(ItemCacheAccessor), new UIPropertyMetadata(120.0));

		public ImageCache ImageCache
		{
			get { return (ImageCache)GetValue(ImageCacheProperty); }
			set { SetValue(ImageCacheProperty, value); }
		}

		public double DisplaySize
		{
			get { return (double)GetValue(DisplaySizeProperty); }
			set { SetValue(DisplaySizeProperty, value); }
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			LocalImage image = value as LocalImage;
			ImageCache imageCache = ImageCache;
			if (image == null || imageCache == null)
				return DependencyProperty.UnsetValue;

			LocalImageRendition rendition = null;
			if (DisplaySize >= MediumDisplaySize)
				rendition = MultiImage.GetRendition(image, MultiImageLevel.Medium);
			if (rendition == null)
				rendition = MultiImage.GetRendition(image, MultiImageLevel.Small);
			if (rendition == null)
				return DependencyProperty.UnsetValue;

			BitmapSource bitmap = imageCache.TryGetImage(rendition);
			if (bitmap != null)
				return bitmap;

			if (rendition.IsPresent)
				imageCache.BeginGetImage(rendition, true);
			else
				imageCache.EnqueueRendition(image, rendition.RenditionType);
			return DependencyProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
