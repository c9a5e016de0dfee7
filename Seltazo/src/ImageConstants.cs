/*
 * Named pairs of a size and a JPEG quality setting for each image variant: large, normal and small
 * thumbnails, two web sizes and the slideshow, plus one quality for full-size images.
 */
namespace Seltazo
{
	public static class ImageConstants
	{
		public const int LargeThumbnailSize = 200;
		public const int LargeThumbnailJpegQuality = 80;
		
		public const int ThumbnailSize = 119;
		public const int ThumbnailJpegQuality = 85;
		
		public const int SmallThumbnailSize = 45;
		public const int SmallThumbnailJpegQuality = 85;
		
		public const int WebSize = 700;
		public const int WebJpegQuality = 90;
		
		public const int SmallWebSize = 575;
		public const int SmallWebJpegQuality = 80;

		public const int FullJpegQuality = 95;
		
		public const int SlideshowSizeWidth = 1400;
		public const int SlideshowSizeHeight = 1000;
		public const int SlideshowJpegQuality = 80;
	}
}
