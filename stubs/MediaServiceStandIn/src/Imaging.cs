// Stand-in for the media service: the picture work the service does on stored renditions with
// System.Drawing - thumbnails made from an uploaded picture, and the edits of TransformImage
// (turns, flips, crops, grey, sepia, auto-level). Bytes that are no picture (a video, say) are
// kept as they are.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Meldatec.MediaService;

namespace MediaServiceStandIn
{
    internal static class Imaging
    {
        public static void SetData(StoredRendition rendition, byte[] data)
        {
            rendition.Data = data;
            rendition.Info.filesize = data.Length;
            rendition.Info.media_type = MediaType(data);
            using (Bitmap bitmap = Decode(data))
            {
                if (bitmap != null)
                {
                    rendition.Info.width = bitmap.Width;
                    rendition.Info.height = bitmap.Height;
                }
            }
        }

        public static RenditionMediaType MediaType(byte[] data)
        {
            if (data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8)
                return RenditionMediaType.Jpeg;
            if (data.Length > 4 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
                return RenditionMediaType.Png;
            if (data.Length > 3 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F')
                return RenditionMediaType.Gif;
            if (data.Length > 2 && data[0] == 'B' && data[1] == 'M')
                return RenditionMediaType.Bmp;
            return RenditionMediaType.None;
        }

        public static string ContentType(byte[] data)
        {
            switch (MediaType(data))
            {
                case RenditionMediaType.Jpeg: return "image/jpeg";
                case RenditionMediaType.Png: return "image/png";
                case RenditionMediaType.Gif: return "image/gif";
                case RenditionMediaType.Bmp: return "image/bmp";
                default: return "application/octet-stream";
            }
        }

        /// <summary>A JPEG no larger than width x height, keeping the proportions; null for bytes that are no picture.</summary>
        public static byte[] Thumbnail(byte[] data, int width, int height)
        {
            using (Bitmap source = Decode(data))
            {
                if (source == null)
                    return null;
                double scale = Math.Min(1.0, Math.Min((double)width / source.Width, (double)height / source.Height));
                int w = Math.Max(1, (int)Math.Round(source.Width * scale));
                int h = Math.Max(1, (int)Math.Round(source.Height * scale));
                using (Bitmap thumbnail = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                {
                    using (Graphics graphics = Graphics.FromImage(thumbnail))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(source, 0, 0, w, h);
                    }
                    return Encode(thumbnail, RenditionMediaType.Jpeg);
                }
            }
        }

        /// <summary>The picture with the edits applied in order, in its own format.</summary>
        public static byte[] Transform(byte[] data, ImgTransform[] transforms)
        {
            Bitmap bitmap = Decode(data);
            if (bitmap == null)
                return data;
            try
            {
                foreach (ImgTransform transform in transforms)
                {
                    Bitmap next = Apply(bitmap, transform);
                    if (next != bitmap)
                    {
                        bitmap.Dispose();
                        bitmap = next;
                    }
                }
                return Encode(bitmap, MediaType(data));
            }
            finally
            {
                bitmap.Dispose();
            }
        }

        private static Bitmap Apply(Bitmap bitmap, ImgTransform transform)
        {
            switch (transform.transform_type)
            {
                case TransformType.RotateLeft:
                    bitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    return bitmap;
                case TransformType.RotateRight:
                    bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    return bitmap;
                case TransformType.Rotate:
                    int turns = ((transform.parameter % 360) + 360) % 360 / 90;
                    bitmap.RotateFlip(turns == 1 ? RotateFlipType.Rotate90FlipNone : turns == 2 ? RotateFlipType.Rotate180FlipNone : turns == 3 ? RotateFlipType.Rotate270FlipNone : RotateFlipType.RotateNoneFlipNone);
                    return bitmap;
                case TransformType.FlipHorizontal:
                    bitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    return bitmap;
                case TransformType.FlipVertical:
                    bitmap.RotateFlip(RotateFlipType.RotateNoneFlipY);
                    return bitmap;
                case TransformType.Crop:
                    return Crop(bitmap, transform);
                case TransformType.FilterColor_Grayscale:
                    return MapPixels(bitmap, (r, g, b) => { int y = (r * 299 + g * 587 + b * 114) / 1000; return Color.FromArgb(y, y, y); });
                case TransformType.FilterColor_Sepia:
                    return MapPixels(bitmap, (r, g, b) => Color.FromArgb(
                        Math.Min(255, (int)(r * .393 + g * .769 + b * .189)),
                        Math.Min(255, (int)(r * .349 + g * .686 + b * .168)),
                        Math.Min(255, (int)(r * .272 + g * .534 + b * .131))));
                case TransformType.FilterAutoBasics:
                    return AutoLevel(bitmap);
                default:
                    return bitmap;
            }
        }

        private static Bitmap Crop(Bitmap bitmap, ImgTransform transform)
        {
            PhanRect rect = transform.crop_transform;
            if (rect == null || rect.width <= 0 || rect.height <= 0)
                return bitmap;
            // The rectangle is given on the picture at imageSize; this rendition may be smaller.
            double sx = transform.imageSize != null && transform.imageSize.width > 0 ? (double)bitmap.Width / transform.imageSize.width : 1;
            double sy = transform.imageSize != null && transform.imageSize.height > 0 ? (double)bitmap.Height / transform.imageSize.height : 1;
            Rectangle area = Rectangle.Intersect(new Rectangle((int)(rect.x * sx), (int)(rect.y * sy), Math.Max(1, (int)(rect.width * sx)), Math.Max(1, (int)(rect.height * sy))),
                new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            if (area.Width <= 0 || area.Height <= 0)
                return bitmap;
            return bitmap.Clone(area, PixelFormat.Format24bppRgb);
        }

        /// <summary>Stretches each colour channel so its darkest value becomes 0 and its brightest 255.</summary>
        private static Bitmap AutoLevel(Bitmap bitmap)
        {
            int[] low = { 255, 255, 255 };
            int[] high = { 0, 0, 0 };
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    int[] v = { c.R, c.G, c.B };
                    for (int i = 0; i < 3; i++)
                    {
                        low[i] = Math.Min(low[i], v[i]);
                        high[i] = Math.Max(high[i], v[i]);
                    }
                }
            }
            Func<int, int, int> stretch = (value, i) => high[i] <= low[i] ? value : (value - low[i]) * 255 / (high[i] - low[i]);
            return MapPixels(bitmap, (r, g, b) => Color.FromArgb(stretch(r, 0), stretch(g, 1), stretch(b, 2)));
        }

        private static Bitmap MapPixels(Bitmap bitmap, Func<int, int, int, Color> map)
        {
            Bitmap result = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb);
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    result.SetPixel(x, y, map(c.R, c.G, c.B));
                }
            }
            return result;
        }

        private static Bitmap Decode(byte[] data)
        {
            if (data == null || MediaType(data) == RenditionMediaType.None)
                return null;
            try
            {
                using (MemoryStream stream = new MemoryStream(data))
                using (Image image = Image.FromStream(stream))
                    return new Bitmap(image);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] Encode(Bitmap bitmap, RenditionMediaType type)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                if (type == RenditionMediaType.Png)
                {
                    bitmap.Save(stream, ImageFormat.Png);
                }
                else
                {
                    ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
                    EncoderParameters parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                    bitmap.Save(stream, jpeg, parameters);
                }
                return stream.ToArray();
            }
        }
    }
}
