/*
 * Static helpers for the imaging chain: preferred pixel sizes and JPEG qualities per rendition
 * type, aspect-preserving downscaling of dimensions, and the output size of a transform action. It
 * also converts between WPF BitmapSource and GDI+ Bitmap for kernels that work through the drawing
 * library. ConvertToBitmap stages pixels in a buffer kept per thread, and ConstructGraph builds a
 * graph from a source image with its actions already pushed.
 */
using System;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

using Meldatec.MediaService;
using Meldatec.Utilities;
using Seltazo;

namespace Meldatec.Imaging {
	public class Transformer {

		/// <summary>
		/// One buffer per thread, grown as needed and reused across conversions, so conversions on
		/// different threads never share it.
		/// </summary>
		[ThreadStatic]
		private static ThreadBuffer _buffer;

		public static float GetPreferredSize(ImageRenditionType renditionType) {
			switch(renditionType) {
				case ImageRenditionType.Thumb:
					return ImageConstants.SmallThumbnailSize;
				case ImageRenditionType.Small:
					return ImageConstants.ThumbnailSize;
				case ImageRenditionType.Large:
					return ImageConstants.SmallWebSize;
				case ImageRenditionType.Medium:
					return ImageConstants.WebSize;
				case ImageRenditionType.XLarge:
					return 1400.0f;
				default:
					// -1 marks a rendition type with no preferred size.
					return -1;
			}
		}

		public static int GetPreferredQuality(ImageRenditionType renditionType) {
			switch(renditionType) {
				case ImageRenditionType.Thumb:
					return ImageConstants.SmallThumbnailJpegQuality;
				case ImageRenditionType.Small:
					return ImageConstants.ThumbnailJpegQuality;
				case ImageRenditionType.Large:
					return ImageConstants.SmallWebJpegQuality;
				case ImageRenditionType.Medium:
					return ImageConstants.WebJpegQuality;
				case ImageRenditionType.XLarge:
					return 80;
				default:
					// Unlisted rendition types get quality 95.
					return 95;
			}
		}

		/// <summary>
		/// Constrains the pixelWidth and hightWidth such that the larger of the values is equal to the desired width,
		/// without violating the aspect ratio.
		/// </summary>
		/// <returns> false if neither dimension exceeded the desired width </returns>
		public static bool ScaleDimensions(ref float pixelWidth, ref float pixelHeight, float desiredWidth) {
			// Only shrinks: 3000x2000 with a desired width of 1400 becomes 1400x933.33, while
			// 1000x800 is left as it is.
			if(pixelWidth > desiredWidth || pixelHeight > desiredWidth) {
				if(pixelWidth > pixelHeight) {
					pixelHeight = ((desiredWidth / pixelWidth) * pixelHeight);
					pixelWidth = desiredWidth;
					
				} else {
					pixelWidth = ((desiredWidth / pixelHeight) * pixelWidth);
					pixelHeight = desiredWidth;
				}

				return true;
			}
			return false;
		}

		#region Size Transformation

		public static System.Windows.Size GetTransformedSize(System.Windows.Size sourceSize, TransformAction action) {
			switch(action.TransformType) {
				case TransformType.Crop:
					double kernelWidth = action.ImageSize.Width;
					double kernelHeight = action.ImageSize.Height;
					// Uses the same mapping as CropKernel, ceiling the scaled width and height,
					// and clamps negative results to zero.
					int imageWidth = Math.Max(0, (int)Math.Ceiling(action.Rectangle.Width / kernelWidth * sourceSize.Width));
					int imageHeight = Math.Max(0, (int)Math.Ceiling(action.Rectangle.Height / kernelHeight * sourceSize.Height));
					return new System.Windows.Size(imageWidth, imageHeight);

				case TransformType.Straighten:
					return sourceSize;

				case TransformType.RotateLeft:
					// Quarter turns swap width and height, while straighten and filters keep the
					// size.
					return new System.Windows.Size(sourceSize.Height, sourceSize.Width);

				case TransformType.RotateRight:
					return new System.Windows.Size(sourceSize.Height, sourceSize.Width);

				default:
					return sourceSize;
			}
		}
		#endregion

		#region Utilities

		public static Bitmap ConvertToBitmap(BitmapSource source) {
			int width = source.PixelWidth;
			int height = source.PixelHeight;
			// Rows are padded to a multiple of four bytes: 101 pixels at 24 bits take 303 bytes,
			// which are padded to 304.
			int stride = width * ((source.Format.BitsPerPixel + 7) / 8);
			stride += 4 - (stride % 4);

			if(_buffer == null)
				_buffer = new ThreadBuffer();
			_buffer.EnsureCapacity(height * stride);
			source.CopyPixels(_buffer.Buffer, stride, 0);
			unsafe {
				// The buffer is pinned only while the GDI+ view reads it through its pointer.
				fixed(byte* pscan0 = _buffer.Buffer) {
					IntPtr scan0 = new IntPtr(pscan0);
					// 32-bit sources are read as ARGB, and every other depth as 24-bit RGB.
					PixelFormat format = source.Format.BitsPerPixel == 32 ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb;
					// The view reads the shared buffer, so its pixels are drawn into a bitmap that owns its memory.
					using(Bitmap view = new Bitmap(width, height, stride, format, scan0)) {
						Bitmap copy = new Bitmap(width, height, format);
						using(Graphics g = Graphics.FromImage(copy)) {
							g.CompositingMode = CompositingMode.SourceCopy;
							g.DrawImage(view, 0, 0, width, height);
						}
						return copy;
					}
				}
			}
		}

		// http://www.switchonthecode.com/tutorials/interop-with-system-drawing-bitmap-from-wpf-bitmapsource
		public static BitmapSource ConvertToBitmapSource(Bitmap source) {
			BitmapData bmpData = null;
			BitmapSource output;
			try {
				// Locking as 24bppRgb makes GDI+ convert the pixels into a byte order that matches
				// WPF's Bgr24. The bits are unlocked in finally even if Create throws.
				bmpData = source.LockBits(
					new Rectangle(0, 0, source.Width, source.Height),
					ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
				output = BitmapSource.Create(
					bmpData.Width, bmpData.Height, 96.0, 96.0, System.Windows.Media.PixelFormats.Bgr24,
					null, bmpData.Scan0, bmpData.Stride * bmpData.Height, bmpData.Stride);

			} finally {
				if(bmpData != null) {
					source.UnlockBits(bmpData);
				}	
			}

			return output;
		}
		#endregion

		public static TransformGraph ConstructGraph(MultiImage source, params TransformAction[] actions) {
			TransformGraph graph = new TransformGraph(source);
			// An empty action list skips Push, which would otherwise bump the target version and
			// raise Changed with nothing added.
			if (actions.Length > 0)
			graph.Push(actions);
			return graph;
		}
	}
}
