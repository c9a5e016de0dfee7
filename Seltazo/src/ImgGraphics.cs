using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Seltazo
{
	/// <summary>
	/// Image operations: encoding, scaling, cropping and rotating of GDI+ bitmaps, and filters
	/// that edit locked pixel memory in place.
	/// </summary>
	/// <remarks>
	/// The filters take the bytes per pixel (3 or 4; alpha, the fourth byte, is left alone) and
	/// a PixelOrder, which names the channels as the Windows pixel formats do (Format24bppRgb,
	/// Bgr32), read from the high byte down: RGB has blue at the lowest address, as in the
	/// GDI+ and WPF bitmaps the editor locks, and BGR has red there.
	/// </remarks>
	public static class ImgGraphics
	{
		public enum ScaleMode
		{
			Width,
			Height,
		}

		private static ImageCodecInfo _jpegCodec;

		/// <summary>
		/// The GDI+ JPEG encoder.
		/// </summary>
		public static ImageCodecInfo JpegCodec
		{
			get
			{
				if(_jpegCodec == null)
				{
					foreach(ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
						if(codec.FormatID == ImageFormat.Jpeg.Guid)
							_jpegCodec = codec;
				}
				return _jpegCodec;
			}
		}

		/// <summary>
		/// Encodes the image into the stream at the given quality (0 to 100), as JPEG when codec
		/// is null.
		/// </summary>
		public static void SaveImage(Bitmap image, Stream stream, int quality, ImageCodecInfo codec)
		{
			using(EncoderParameters parameters = new EncoderParameters(1))
			{
				parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
				image.Save(stream, codec ?? JpegCodec, parameters);
			}
		}

		/// <summary>
		/// Returns a new 24-bit copy whose width (or height, by mode) is size pixels, keeping the
		/// aspect ratio.
		/// </summary>
		public static Image Scale(Bitmap source, int size, ScaleMode mode)
		{
			int width, height;
			if(mode == ScaleMode.Width)
			{
				width = size;
				height = Math.Max(1, (int)Math.Round((double)source.Height * size / source.Width));
			}
			else
			{
				height = size;
				width = Math.Max(1, (int)Math.Round((double)source.Width * size / source.Height));
			}

			Bitmap scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			using(Graphics g = Graphics.FromImage(scaled))
			{
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.PixelOffsetMode = PixelOffsetMode.HighQuality;
				using(ImageAttributes attributes = new ImageAttributes())
				{
					// Mirrored edge pixels keep the border from fading into the background.
					attributes.SetWrapMode(WrapMode.TileFlipXY);
					g.DrawImage(source, new Rectangle(0, 0, width, height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
				}
			}
			return scaled;
		}

		/// <summary>
		/// Returns a copy of the part of the source inside rect (cut to the source's bounds).
		/// </summary>
		public static Image Crop(Bitmap source, Rectangle rect)
		{
			rect.Intersect(new Rectangle(0, 0, source.Width, source.Height));
			return source.Clone(rect, source.PixelFormat);
		}

		/// <summary>
		/// Rotates the image by degrees (clockwise) about its centre and returns the largest
		/// centred part of the result, with the source's aspect ratio, that holds no area from
		/// outside the source.
		/// </summary>
		public static Image ArbitraryRotateAndCrop(Bitmap source, double degrees)
		{
			int width = source.Width;
			int height = source.Height;
			double radians = Math.Abs(degrees) * Math.PI / 180.0;
			double cos = Math.Abs(Math.Cos(radians));
			double sin = Math.Abs(Math.Sin(radians));
			// A w×h rectangle turned by the angle needs w·cos + h·sin by w·sin + h·cos of room.
			double factor = Math.Min(width / (width * cos + height * sin), height / (width * sin + height * cos));
			// The small allowance keeps rounding errors (cos 90° is not exactly 0) from costing a pixel.
			int newWidth = Math.Max(1, (int)Math.Floor(width * factor + 1e-9));
			int newHeight = Math.Max(1, (int)Math.Floor(height * factor + 1e-9));

			Bitmap rotated = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppArgb);
			using(Graphics g = Graphics.FromImage(rotated))
			{
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.PixelOffsetMode = PixelOffsetMode.HighQuality;
				g.TranslateTransform(newWidth / 2f, newHeight / 2f);
				g.RotateTransform((float)degrees);
				g.DrawImage(source, -width / 2f, -height / 2f, width, height);
			}
			return rotated;
		}

		#region in-place filters

		public static unsafe void FlipHorizontal(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder)
		{
			for(int y = 0; y < height; y++)
			{
				byte* left = (byte*)scan0 + y * stride;
				byte* right = left + (width - 1) * bpp;
				for(; left < right; left += bpp, right -= bpp)
				{
					for(int i = 0; i < bpp; i++)
					{
						byte temp = left[i];
						left[i] = right[i];
						right[i] = temp;
					}
				}
			}
		}

		public static unsafe void FlipVertical(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder)
		{
			int rowBytes = width * bpp;
			for(int y = 0; y < height / 2; y++)
			{
				byte* top = (byte*)scan0 + y * stride;
				byte* bottom = (byte*)scan0 + (height - 1 - y) * stride;
				for(int i = 0; i < rowBytes; i++)
				{
					byte temp = top[i];
					top[i] = bottom[i];
					bottom[i] = temp;
				}
			}
		}

		/// <summary>
		/// Each channel becomes the luma (0.299 R + 0.587 G + 0.114 B).
		/// </summary>
		public static void Grayscale(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder)
		{
			float[,] matrix = new float[3, 4];
			for(int c = 0; c < 3; c++)
				for(int k = 0; k < 3; k++)
					matrix[c, k] = Luma[k];
			ApplyMatrix(scan0, stride, width, height, bpp, pixelOrder, matrix);
		}

		/// <summary>
		/// Brown monochrome tones.
		/// </summary>
		public static void Sepia2(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder)
		{
			ApplyMatrix(scan0, stride, width, height, bpp, pixelOrder, new float[,] {
				{ 0.393f, 0.769f, 0.189f, 0 },
				{ 0.349f, 0.686f, 0.168f, 0 },
				{ 0.272f, 0.534f, 0.131f, 0 } });
		}

		/// <summary>
		/// An old print: colours mostly faded towards gray, warm yellowed tint, lifted blacks.
		/// </summary>
		public static void Antique(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder)
		{
			float[] gain = { 0.85f, 0.78f, 0.62f };
			float[] lift = { 32, 24, 14 };
			float[,] matrix = new float[3, 4];
			for(int c = 0; c < 3; c++)
			{
				for(int k = 0; k < 3; k++)
					matrix[c, k] = gain[c] * (0.7f * Luma[k] + (c == k ? 0.3f : 0));
				matrix[c, 3] = lift[c];
			}
			ApplyMatrix(scan0, stride, width, height, bpp, pixelOrder, matrix);
		}

		/// <summary>
		/// Stretches each channel so its darkest and brightest levels (ignoring the outer 0.5% of
		/// pixels) span 0 to 255.
		/// </summary>
		public static unsafe void AutoLevels(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder)
		{
			int red, green, blue;
			GetOffsets(pixelOrder, bpp, out red, out green, out blue);
			int[] offsets = { red, green, blue };
			int[,] histogram = new int[3, 256];
			for(int y = 0; y < height; y++)
			{
				byte* pixel = (byte*)scan0 + y * stride;
				for(int x = 0; x < width; x++, pixel += bpp)
					for(int c = 0; c < 3; c++)
						histogram[c, pixel[offsets[c]]]++;
			}

			int clip = width * height / 200;
			byte[][] tables = new byte[3][];
			for(int c = 0; c < 3; c++)
			{
				int low = 0, high = 255, count = 0;
				while(low < 255 && (count += histogram[c, low]) <= clip)
					low++;
				count = 0;
				while(high > 0 && (count += histogram[c, high]) <= clip)
					high--;
				tables[c] = new byte[256];
				for(int v = 0; v < 256; v++)
					tables[c][v] = high > low ? Clamp((v - low) * 255.0 / (high - low)) : (byte)v;
			}
			ApplyTables(scan0, stride, width, height, bpp, pixelOrder, tables[0], tables[1], tables[2]);
		}

		/// <summary>
		/// Adds amount to every channel.
		/// </summary>
		public static void Brightness(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder, int amount)
		{
			BrightnessContrast(scan0, stride, width, height, bpp, pixelOrder, amount, 0);
		}

		/// <summary>
		/// Spreads the channels away from (positive percent) or towards (negative) the middle level.
		/// </summary>
		public static void Contrast(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder, sbyte percent)
		{
			BrightnessContrast(scan0, stride, width, height, bpp, pixelOrder, 0, percent);
		}

		/// <summary>
		/// Contrast in percent (-100 flattens to the middle level), then brightness added to every
		/// channel.
		/// </summary>
		public static void BrightnessContrast(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder, int brightness, int contrast)
		{
			double factor = Math.Max(0, 100 + contrast) / 100.0;
			byte[] table = new byte[256];
			for(int v = 0; v < 256; v++)
				table[v] = Clamp((v - 128) * factor + 128 + brightness);
			ApplyTables(scan0, stride, width, height, bpp, pixelOrder, table, table, table);
		}

		/// <summary>
		/// Weights the pixel by weight against its four neighbours at -2 each (weight above 8).
		/// </summary>
		public static void Sharpen(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder, int weight)
		{
			Convolve(scan0, stride, width, height, bpp, new int[] { 0, -2, 0, -2, weight, -2, 0, -2, 0 }, weight - 8);
		}

		/// <summary>
		/// Adds amount percent of the difference between each pixel and its blurred surroundings.
		/// </summary>
		public static void UnsharpMask(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder, int amount)
		{
			// pixel + amount/100 · (pixel - blur), with blur the 1-2-1 kernel over 16
			int[] kernel = { 1, 2, 1, 2, 4, 2, 1, 2, 1 };
			for(int i = 0; i < 9; i++)
				kernel[i] *= -amount;
			kernel[4] += 1600 + 16 * amount;
			Convolve(scan0, stride, width, height, bpp, kernel, 1600);
		}

		/// <summary>
		/// Within the size-by-size square that starts at startPoint's corner and grows down and
		/// right, red pixels that stand out from green and blue get red lowered to their mean.
		/// </summary>
		public static unsafe void RemoveRedEye2(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder, Rectangle startPoint, int size)
		{
			int red, green, blue;
			GetOffsets(pixelOrder, bpp, out red, out green, out blue);
			int left = Math.Max(0, startPoint.X), right = Math.Min(width, startPoint.X + size);
			int top = Math.Max(0, startPoint.Y), bottom = Math.Min(height, startPoint.Y + size);
			for(int y = top; y < bottom; y++)
			{
				byte* pixel = (byte*)scan0 + y * stride + left * bpp;
				for(int x = left; x < right; x++, pixel += bpp)
				{
					int mean = (pixel[green] + pixel[blue]) / 2;
					if(pixel[red] > 50 && pixel[red] * 2 > mean * 3)
						pixel[red] = (byte)mean;
				}
			}
		}

		#endregion

		#region helpers

		private static readonly float[] Luma = { 0.299f, 0.587f, 0.114f };

		private static void GetOffsets(PixelOrder pixelOrder, int bpp, out int red, out int green, out int blue)
		{
			if(bpp < 3)
			{
				red = green = blue = 0;
				return;
			}
			green = 1;
			red = pixelOrder == PixelOrder.RGB ? 2 : 0;
			blue = 2 - red;
		}

		private static byte Clamp(double value)
		{
			return value <= 0 ? (byte)0 : value >= 255 ? (byte)255 : (byte)(value + 0.5);
		}

		private static unsafe void ApplyTables(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder, byte[] redTable, byte[] greenTable, byte[] blueTable)
		{
			int red, green, blue;
			GetOffsets(pixelOrder, bpp, out red, out green, out blue);
			for(int y = 0; y < height; y++)
			{
				byte* pixel = (byte*)scan0 + y * stride;
				for(int x = 0; x < width; x++, pixel += bpp)
				{
					pixel[red] = redTable[pixel[red]];
					pixel[green] = greenTable[pixel[green]];
					pixel[blue] = blueTable[pixel[blue]];
				}
			}
		}

		/// <summary>
		/// Row c of the matrix gives channel c (red, green, blue) from red, green, blue and an
		/// added constant.
		/// </summary>
		private static unsafe void ApplyMatrix(IntPtr scan0, int stride, int width, int height, int bpp, PixelOrder pixelOrder, float[,] matrix)
		{
			int red, green, blue;
			GetOffsets(pixelOrder, bpp, out red, out green, out blue);
			for(int y = 0; y < height; y++)
			{
				byte* pixel = (byte*)scan0 + y * stride;
				for(int x = 0; x < width; x++, pixel += bpp)
				{
					float r = pixel[red], g = pixel[green], b = pixel[blue];
					pixel[red] = Clamp(matrix[0, 0] * r + matrix[0, 1] * g + matrix[0, 2] * b + matrix[0, 3]);
					pixel[green] = Clamp(matrix[1, 0] * r + matrix[1, 1] * g + matrix[1, 2] * b + matrix[1, 3]);
					pixel[blue] = Clamp(matrix[2, 0] * r + matrix[2, 1] * g + matrix[2, 2] * b + matrix[2, 3]);
				}
			}
		}

		/// <summary>
		/// 3×3 convolution of the colour channels over a copy of the pixels; the edge pixels
		/// repeat outwards.
		/// </summary>
		private static unsafe void Convolve(IntPtr scan0, int stride, int width, int height, int bpp, int[] kernel, int divisor)
		{
			int channels = Math.Min(bpp, 3);
			using(BitmapCopy copy = new BitmapCopy(scan0, stride, height))
			{
				byte* source = (byte*)copy.Pointer;
				for(int y = 0; y < height; y++)
				{
					byte* target = (byte*)scan0 + y * stride;
					for(int x = 0; x < width; x++, target += bpp)
					{
						for(int c = 0; c < channels; c++)
						{
							int sum = 0;
							for(int ky = 0; ky < 3; ky++)
							{
								byte* row = source + Math.Min(height - 1, Math.Max(0, y + ky - 1)) * stride;
								for(int kx = 0; kx < 3; kx++)
									sum += kernel[ky * 3 + kx] * row[Math.Min(width - 1, Math.Max(0, x + kx - 1)) * bpp + c];
							}
							target[c] = Clamp((double)sum / divisor);
						}
					}
				}
			}
		}

		#endregion
	}
}
