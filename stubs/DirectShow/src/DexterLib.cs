// Stand-in for the DirectShow Editing Services type library DexterLib (qedit.dll, Windows COM):
// the media detector members VideoImporter calls, grabbing frames through ffprobe and ffmpeg.
using System;
using System.Globalization;
using System.IO;
using QuartzTypeLib;

namespace DexterLib
{
	/// <summary>
	/// Opens a media file, selects one of its streams and writes a frame of it as an image file.
	/// </summary>
	public class MediaDetClass
	{
		private string _filename;
		private int _streamCount;
		private int _currentStream;

		/// <summary>
		/// Setting it opens the file; throws when the file cannot be read.
		/// </summary>
		public string Filename
		{
			get { return _filename; }
			set
			{
				_streamCount = FFmpeg.Probe(value, "stream=index").Count;
				_filename = value;
				_currentStream = 0;
			}
		}

		/// <summary>
		/// The stream the frames come from, counted over all streams of the file.
		/// </summary>
		public int CurrentStream
		{
			get { return _currentStream; }
			set
			{
				if(value < 0 || value >= _streamCount)
					throw new ArgumentOutOfRangeException("CurrentStream", value, "The file has " + _streamCount + " streams.");
				_currentStream = value;
			}
		}

		/// <summary>
		/// Writes the frame at StreamTime seconds, scaled to Width by Height (the stream's own size
		/// when either is 0), as a 24-bit image file. Throws when there is no frame at that time.
		/// The file is a PNG at 96 dpi: GDI+ on Linux reads a BMP's resolution as 0 dpi, which
		/// Bitmap.SetResolution then refuses, where Windows reads it as 96 dpi.
		/// </summary>
		public void WriteBitmapBits(double StreamTime, int Width, int Height, string Filename)
		{
			if(_filename == null)
				throw new InvalidOperationException("No file is open.");
			string size = (Width > 0 && Height > 0) ? " -s " + Width + "x" + Height : "";
			byte[] bitmap = FFmpeg.Run("ffmpeg", "-v error -nostdin -ss " + StreamTime.ToString("R", CultureInfo.InvariantCulture)
				+ " -i " + FFmpeg.Quote(_filename) + " -map 0:" + _currentStream + " -frames:v 1" + size
				+ " -pix_fmt rgb24 -f image2pipe -c:v png -dpi 96 pipe:1");
			if(bitmap.Length == 0)
				throw new InvalidOperationException("No frame at " + StreamTime + " s in " + _filename);
			File.WriteAllBytes(Filename, bitmap);
		}
	}
}
