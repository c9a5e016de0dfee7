using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

using Meldatec.Backend;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Utilities
{
	/// <summary>
	/// Gives a small preview of an item from its imported file in the file cache, for items whose
	/// renditions have not come back from the service yet.
	/// </summary>
	[ValueConversion(typeof(LocalImage), typeof(BitmapSource))]
	public class ImagePreviewAccessor : IValueConverter
	{
		private const int PreviewWidth = 160;

		public FileCache FileCache;

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			LocalImage image = value as LocalImage;
			if (image == null || FileCache == null || image.IsVideo)
				return DependencyProperty.UnsetValue;

			foreach (LocalImageRendition rendition in image.Renditions)
			{
				if (!rendition.IsImport)
					continue;

				FileBin bin = FileCache[rendition];
				if (bin == null)
					continue;

				try
				{
					BitmapImage preview = new BitmapImage();
					preview.BeginInit();
					preview.UriSource = new Uri(bin.GetFilePath(rendition));
					preview.DecodePixelWidth = PreviewWidth;
					preview.CacheOption = BitmapCacheOption.OnLoad;
					preview.EndInit();
					preview.Freeze();
					return preview;
				}
				catch (Exception)
				{
					// Not a picture this can decode; try the next file.
				}
			}
			return DependencyProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
