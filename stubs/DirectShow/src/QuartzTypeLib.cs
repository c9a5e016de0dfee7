// Stand-in for the DirectShow type library QuartzTypeLib (quartz.dll, Windows COM): the filter
// graph members VideoImporter calls, reading the file through ffprobe.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuartzTypeLib
{
	/// <summary>
	/// A filter graph for one file: RenderFile opens it, then GetVideoSize and Duration report it.
	/// </summary>
	public class FilgraphManagerClass
	{
		private bool _hasVideo;
		private int _width;
		private int _height;
		private double _duration;

		/// <summary>
		/// Throws when the file cannot be read or holds no stream to play.
		/// </summary>
		public void RenderFile(string strFilename)
		{
			int stream = -1;
			int videoStream = -1;
			foreach(KeyValuePair<string, string> entry in FFmpeg.Probe(strFilename, "stream=codec_type,width,height:format=duration"))
			{
				switch(entry.Key)
				{
					case "codec_type":
						stream++;
						if(videoStream < 0 && entry.Value == "video")
							videoStream = stream;
						break;
					case "width":
						if(stream == videoStream) _width = int.Parse(entry.Value, CultureInfo.InvariantCulture);
						break;
					case "height":
						if(stream == videoStream) _height = int.Parse(entry.Value, CultureInfo.InvariantCulture);
						break;
					case "duration":
						double.TryParse(entry.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _duration);
						break;
				}
			}
			if(stream < 0)
				throw new InvalidOperationException("No stream to render in " + strFilename);
			_hasVideo = videoStream >= 0;
		}

		/// <summary>
		/// The size of the first video stream; throws when the file has none.
		/// </summary>
		public void GetVideoSize(out int pWidth, out int pHeight)
		{
			if(!_hasVideo)
				throw new InvalidOperationException("The graph has no video stream.");
			pWidth = _width;
			pHeight = _height;
		}

		/// <summary>
		/// The length of the file in seconds.
		/// </summary>
		public double Duration
		{
			get { return _duration; }
		}

		/// <summary>
		/// The graph is never run here, so there is nothing to stop.
		/// </summary>
		public void Stop()
		{
		}
	}
}
