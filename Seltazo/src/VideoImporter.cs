/*
 * Reads a video file's width, height and duration and, when asked, a still frame as a thumbnail,
 * and returns them in a VideoImportResult. For QuickTime extensions, Import first tries a native
 * QuickTime extractor. Otherwise, or when that attempt does not return, it falls back to
 * DirectShow: a filter graph supplies size and duration, and a media detector writes one frame to
 * a temp file. Where no frame can be had, the flags let LoadStaticImage put a built-in icon in its
 * place. ImportWithTimeout runs Import on a separate thread through VideoImportJob, so a call that
 * runs past the deadline is aborted and reported as TimedOut. Calls into the native extractor are
 * serialized on one static lock.
 */
using System;
using System.Drawing;
using System.IO;
using DexterLib;
using QuartzTypeLib;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MeldatecUtilities;
using Seltazo.Properties;

namespace Seltazo
{
	/// <summary>
	/// Imports a video, extracting a thumbnail and other info.
	/// </summary>
	public class VideoImporter
	{
		/// <summary>
		/// Carries Import's arguments to the worker thread and brings back either a result or the
		/// exception Import threw. The caller reads these only after Join has returned true.
		/// </summary>
		private class VideoImportJob
		{
			public string img_location;
			public bool generateImage;
			public bool enableImportForUnrenderableFiles;
			public VideoImportResult result;
			public Exception exception;
			public bool ignoreFailedFrameExtraction;
			public bool useThumbnailFile;
			public bool dontUseStaticImage;
			
			public void DoExtraction()
			{
				try
				{
					this.result = VideoImporter.Import(this.img_location, this.generateImage, this.enableImportForUnrenderableFiles, this.ignoreFailedFrameExtraction, this.useThumbnailFile, this.dontUseStaticImage);
				}
				catch(ThreadAbortException)
				{
					// ResetAbort stops the abort from being raised again at the end of this catch,
					// so the thread ends normally with an Aborted result.
					Thread.ResetAbort();
					this.result = new VideoImportResult();
					this.result.Error = VideoImportError.Aborted;
					this.result.Message = "The import was aborted.";
				}
				catch(Exception ex)
				{
					// Other exceptions are stored rather than rethrown, because an exception
					// escaping a thread's start method would end the process; ImportWithTimeout
					// rethrows it wrapped on the calling thread.
					this.exception = ex;
				}
			}
		}
		
		/// <summary>
		/// Matches ImageConstants.ThumbnailSize.
		/// </summary>
		public const int MaximumThumbnailDim = ImageConstants.ThumbnailSize;
		
#region QuickTime code
		
		#region DLL function
		
		/// <summary>
		/// The native still extractor writes up to jpegBufferSize bytes of JPEG into jpegBuffer and
		/// gives the count in jpegBufferBytesWritten. It also reports size, duration and a message
		/// string, and sets the error and QTVR flags as ints that this code treats as true when
		/// greater than zero.
		/// </summary>
		[ DllImport("QuickTimeStillImporter.dll") ]
		private static extern int GetQuickTimeFrame( string inputFilename, string jpegFilename, byte[] jpegBuffer,
		  int jpegBufferSize, out int jpegBufferBytesWritten, out int width, out int height, out double duration,
		  out string errorMsg, out int wasExtractionError, out int isQTVR );
		
		#endregion
		
		
		/// <summary>
		/// Entries carry no leading dot and are lower case. IsQuickTimeExtension compares them
		/// exactly, so callers must pass lower-case extensions.
		/// </summary>
		public static string[] QuickTimeExtensions = new string[] { "mov", "qt", "mp4", "m4v", "mp4v", "3gp", "3gpp", "3g2", "3gpp2" };
		
		/// <summary>
		/// Guards every call to GetQuickTimeFrame, so at most one thread is inside the native
		/// extractor at a time.
		/// </summary>
		private static object quickTimeLockObject = new object();
		
#endregion
		
		/// <summary>
		/// Same as the longer overload with useThumbnailFile and dontUseStaticImage both false: the
		/// thumbnail is kept as an in-memory Image, and an icon stands in when a failed frame grab
		/// is ignored.
		/// </summary>
		public static VideoImportResult ImportWithTimeout(string img_location, bool generateImage, bool enableImportForUnrenderableFiles, bool ignoreFailedFrameExtraction,
			int timeoutMilliseconds)
		{
			return ImportWithTimeout(img_location, generateImage, enableImportForUnrenderableFiles, ignoreFailedFrameExtraction, timeoutMilliseconds, false, false);
		}
		
		public static VideoImportResult ImportWithTimeout(string img_location, bool generateImage, bool enableImportForUnrenderableFiles, bool ignoreFailedFrameExtraction,
			int timeoutMilliseconds, bool useThumbnailFile, bool dontUseStaticImage)
		{
			VideoImportJob job = new VideoImportJob();
			job.img_location = img_location;
			job.generateImage = generateImage;
			job.enableImportForUnrenderableFiles = enableImportForUnrenderableFiles;
			job.ignoreFailedFrameExtraction = ignoreFailedFrameExtraction;
			job.useThumbnailFile = useThumbnailFile;
			job.dontUseStaticImage = dontUseStaticImage;
			ThreadStart threadDelegate = new ThreadStart(job.DoExtraction);
			Thread thread = new Thread(threadDelegate);
			thread.Start();
			
			bool timedOut = false;
			// Join returns false if the worker is still running after timeoutMilliseconds. The
			// worker is then aborted, and its job fields are not read again.
			if(!thread.Join(timeoutMilliseconds))
			{
				thread.Abort();
				timedOut = true;
			}
			
			// After a completed join the job holds either a result or a stored exception, never
			// both; a stored exception or a missing result is turned into an exception for the
			// caller.
			if(timedOut || job.exception != null || job.result == null)
			{
				if(!timedOut)
				{
					if(job.exception != null)
					{
						throw new ApplicationException("Unhandled exception in video image extraction", job.exception);
					}
					else if(job.result == null)
					{
						throw new ApplicationException("Image Extraction result is null.");
					}
				}
				else
				{
					VideoImportResult timeoutResult = new VideoImportResult();
					timeoutResult.Error = VideoImportError.TimedOut;
					// The extension is compared with its dot, so "clip.MOV" gives ".mov" after
					// ToLower and adds a hint about reference movies to the message.
					if(MeldatecUtilities.StringUtils.GetExtension(img_location).ToLower() == ".qt" || MeldatecUtilities.StringUtils.GetExtension(img_location).ToLower() == ".mov")
						timeoutResult.Message = "The import timed out. Please check that this is not a QuickTime \"Reference\" movie.";
					else
						timeoutResult.Message = "The import timed out.";
					return timeoutResult;
				}
			}
			
			return job.result;
		}
		
		
		/// <summary>
		/// Accepts the extension with or without a leading dot and trims whitespace. " .mp4"
		/// becomes "mp4" and matches, while ".MP4" does not, because the comparison is
		/// case-sensitive.
		/// </summary>
		public static bool IsQuickTimeExtension( string extension )
		{
			extension = extension.Trim();
			if(extension.Length > 0 && extension[ 0 ] == '.')
				extension = extension.Substring( 1, extension.Length - 1 );
			foreach(string ext in QuickTimeExtensions)
				if(ext == extension)
					return true;
			return false;
		}
		
		public static VideoImportResult Import(string filename, bool generateImage, bool enableImportForUnrenderableFiles, bool ignoreFailedFrameExtraction)
		{
            return VideoImporter.Import(filename, generateImage, enableImportForUnrenderableFiles, ignoreFailedFrameExtraction, false, false);
        }

        public static VideoImportResult Import(string filename, bool generateImage, bool enableImportForUnrenderableFiles, bool ignoreFailedFrameExtraction, bool useThumbnailFile, bool dontUseStaticImage)
        {
			// Allowing unrenderable files also allows a failed frame grab, so this flag implies
			// the other one for the rest of the method.
			if(enableImportForUnrenderableFiles)
				ignoreFailedFrameExtraction = true;
			
			VideoImportResult result = new VideoImportResult();

            if (!File.Exists(filename))
            {
                result.Error = VideoImportError.FileNotFound;
                result.Message = "The video file was not found.";
                return result;
            }
			
			string fileExtension;
			// The fallback takes the last dot plus 2 to 5 letters or digits at the end of the
			// lower-cased name, so "Clip.M4V" yields ".m4v". A name with no match, or a failed
			// parse, is treated as ".mov".
			try { fileExtension = MeldatecUtilities.StringUtils.GetExtension(filename).ToLower(); }
			catch( Exception )
			{
				try
				{
					Regex r = new Regex(@".*?(?<extension>\.[A-Za-z0-9]{2,5})$");
					Match m = r.Match(filename.ToLower());
					if (m.Success)
                        fileExtension = m.Groups["extension"].Value;
                    else
                        fileExtension = ".mov";
                    
				}
				catch( Exception )
				{
					fileExtension = ".mov";
				}
			}
			
			
			// Try to use QuickTime first.
			if(IsQuickTimeExtension(fileExtension))
			{
				try
				{
					int qtWidth = 0, qtHeight = 0, jpegSize = 0;
					byte[] jpegBuffer = null;
					if(generateImage)
					{
						// Fixed output buffer of 640 × 480 = 307,200 bytes for the JPEG frame; the
						// extractor is told this size and reports how many bytes it wrote.
						jpegSize = 640 * 480;
						jpegBuffer = new byte[ jpegSize ];
					}
					double movieDuration;
					string capabilities;
					
					int bytesWritten, ret, isError, isQTVR;
					lock(quickTimeLockObject)
					{
						// jpegFilename is null, so the frame comes back only through jpegBuffer.
						// With generateImage false, the buffer is null and its size zero, and only
						// metadata is read.
						ret = GetQuickTimeFrame( filename, null, jpegBuffer, jpegSize, out bytesWritten, out qtWidth, out qtHeight, out movieDuration, out capabilities, out isError, out isQTVR );
					}
					
					bool isError_ = isError > 0;
					bool isQTVR_ = isQTVR > 0;
					// The result is filled only when the call returns 0 or sets its error flag.
					// Any other return, any exception from the DLL or its loading, and a zero-byte
					// frame when failed extraction is not ignored all fall through to the
					// DirectShow path below.
					if(ret == 0 || isError_)
					{
						result.Duration = movieDuration;
						result.Width = qtWidth;
						result.Height = qtHeight;
						result.isQTVR = isQTVR_;
						
						if(generateImage)
						{
							if(bytesWritten > 0)
							{
                                if( !useThumbnailFile )
                                {
                                    // The stream is not disposed, because GDI+ reads from the stream for
                                    // as long as the image is alive.
                                    MemoryStream imageStream = new MemoryStream(jpegBuffer, 0, bytesWritten);
                                    // Only the first bytesWritten bytes of the buffer are exposed
                                    // to the decoder, so the unused tail of the 307,200 bytes is
                                    // never read as image data.
                                    result.Thumbnail = Image.FromStream(imageStream);
                                }
                                else
                                {
                                    // The temp file receives the raw JPEG bytes, and its path is
                                    // left in the result; this method does not delete it.
                                    result.ThumbnailFilename = Path.GetTempFileName();
                                    using( FileStream fs = File.Open( result.ThumbnailFilename, FileMode.Create, FileAccess.Write ) )
                                    {
                                        fs.Write(jpegBuffer, 0, bytesWritten);
                                    }
                                }
                                result.Error = VideoImportError.Ok;
                                return result;
                            }
							else
							{
								if(ignoreFailedFrameExtraction)
								{
									if( !dontUseStaticImage )
										LoadStaticImage(result, filename);
									// Dimensions are zeroed even though QuickTime reported them,
									// so only the duration and the QTVR flag from the movie
									// remain.
									result.Width = 0;
									result.Height = 0;
									result.Error = VideoImportError.Ok;
									return result;
								}
							}
                        }
                        else
                        {
							result.Error = VideoImportError.Ok;
							// With no image requested, the extractor's message string is returned
							// as Message alongside Ok.
							result.Message = capabilities;
                            return result;
						}
					}
				}
				catch( DllNotFoundException )
				{
				}
				catch( Exception )
				{
				}
			}
			
			// DirectShow path, reached for non-QuickTime extensions and whenever the QuickTime
			// attempt did not return.
			FilgraphManagerClass filterGraphManager;
			try
			{
				filterGraphManager = new FilgraphManagerClass();
			}
			catch( Exception e )
			{
				result.Error = VideoImportError.LibraryError;
				result.Message = "The required video library was not found. Ensure that you have the latest Windows Media Player and DirectX updates from Microsoft Windows Update.";
				return result;
			}
			
			bool fileNotRendered = false;
			
			string ext = MeldatecUtilities.StringUtils.GetExtension(filename);
			
			try
			{
				// RenderFile builds the full playback graph for the file, and throws when no
				// installed filter chain can handle it.
				filterGraphManager.RenderFile( filename );
			}
			catch( Exception e )
			{
				if(!enableImportForUnrenderableFiles)
				{
					if(IsQuickTimeExtension(fileExtension))
						result.Message = "Unable to load the video file. You may need to install the latest version of QuickTime from http://www.apple.com/quicktime/download/.";
					else
						result.Message = "Unable to load the video file. It is possible that the video format is not supported by Meldatec.";
					result.Error = VideoImportError.UnknownFormat;
					return result;
				}
				
				// With unrenderable files allowed, the method continues with zero size and
				// duration, and later gives a static icon in place of a frame.
				fileNotRendered = true;
			}
			
            int width = 0, height = 0;
            double duration = 0;
			
			if(!fileNotRendered)
			{
				try
				{
					// Size and duration are read from the rendered graph and then playback is
					// stopped. If any of these calls throws, all three values go back to zero.
					filterGraphManager.GetVideoSize(out width, out height);
					duration = filterGraphManager.Duration;
					
					filterGraphManager.Stop();
				}
				catch
				{
					width = 0;
					height = 0;
					duration = 0.0;
					if(enableImportForUnrenderableFiles)
					{
						fileNotRendered = true;
					}
				}
			}
			
			// The graph is released as soon as its metadata is read, before the media detector
			// opens the file again below.
			if(Marshal.IsComObject(filterGraphManager))
				Marshal.ReleaseComObject(filterGraphManager);
			filterGraphManager = null;

            result.Width = width;
            result.Height = height;
            result.Duration = duration;
			
			// Metadata-only requests end here with Ok, even when the graph could not be rendered.
			if(!generateImage)
			{
				result.Error = VideoImportError.Ok;
				return result;
			}
			
			
			if(fileNotRendered)
			{
				if(!dontUseStaticImage)
					LoadStaticImage(result, filename);
				// LoadStaticImage sets Error to Ok. When dontUseStaticImage is set, Error is left
				// as the new result had it.
				return result;
			}
			
			
			MediaDetClass mediaDetector;
			try
			{
				mediaDetector = new MediaDetClass();
			}
			catch( Exception e )
			{
				result.Error = VideoImportError.LibraryError;
				result.Message = "The required video library was not found. Ensure that you have the latest Windows Media Player and DirectX updates from Microsoft Windows Update.";
				return result;
			}
			
			try
			{
				mediaDetector.Filename = filename;
				// Stream 0 is the file's first stream, and the frame written below comes from it.
				mediaDetector.CurrentStream = 0;
			}
			catch( Exception e )
			{
				result.Error = VideoImportError.UnknownFormat;
				if(IsQuickTimeExtension(fileExtension))
					result.Message = "Unable to load the video file. You may need to install the latest version of QuickTime from http://www.apple.com/quicktime/download/.";
				else
					result.Message = "Unable to load the video file. It is possible that the video format is not supported by Meldatec.";
				return result;
			}
			
			string tempFile;
			try
			{
				tempFile = Path.GetTempFileName();
			}
			catch( Exception e )
			{
				tempFile = @"c:\tmp\" + Path.GetFileName(filename);
			}
			
			try
			{
				// Writes the frame at time 1.0 into tempFile as a bitmap at the width and height
				// read from the graph, then loads it into memory unless the file itself is to be
				// returned.
				mediaDetector.WriteBitmapBits( 1.0, width, height, tempFile );
				if(!useThumbnailFile)
				    // The image reads from a copy in memory, so the temp file is not held open.
				    result.Thumbnail = Image.FromStream(new MemoryStream(File.ReadAllBytes(tempFile)));
			}
			catch( Exception e )
			{
				// When failures are ignored, a failed frame grab becomes a static icon with zero
				// size; otherwise it becomes GenericError.
				if(ignoreFailedFrameExtraction)
				{
                    result.Width = 0;
                    result.Height = 0;
                    if(!dontUseStaticImage)
                        LoadStaticImage(result, filename);
				}
				else
				{
					result.Error = VideoImportError.GenericError;
		            result.Message = "Unable to render video image. It is possible that the video format is bad or that one of the required components is not installed properly.";
				}
	            return result;
			}
			
            // An in-memory thumbnail no longer needs the temp file, and a failure to delete it
            // does not fail the import. Otherwise the file's path is handed back as
            // ThumbnailFilename.
            if( !useThumbnailFile )
            {
                try
                {
                    if( File.Exists( tempFile ) )
                        File.Delete( tempFile );
                }
                catch( Exception e )
                {
                }
            }
            else
            {
                result.ThumbnailFilename = tempFile;
            }

			result.Error = VideoImportError.Ok;
			
            return result;
		}
		
        /// <summary>
        /// Sets Error to Ok before loading, so a successful load leaves the result marked Ok. MPEG
        /// extensions get the MPEG icon, and anything else gets the QuickTime icon.
        /// </summary>
        private static void LoadStaticImage(VideoImportResult result, string filename)
        {
			result.Error = VideoImportError.Ok;
            try
            {
                // A null filename skips the extension check and gets the QuickTime icon.
                if (filename != null)
                {
                    string fileExt = MeldatecUtilities.StringUtils.GetExtension(filename).ToLower();
                    if (fileExt == ".mpeg" || fileExt == ".mpg" || fileExt == ".mp2" || fileExt == ".mpe")
                    {
                        result.Thumbnail = Resources.mpegicon;
                    }
                    else
                    {
                        result.Thumbnail = Resources.quicktimeicon;
                    }
                }
                else
                {
                    result.Thumbnail = Resources.quicktimeicon;
                }
            }
            catch
            {
				// Any exception while reading the icon resources replaces the Ok set above with
				// GenericError.
				result.Error = VideoImportError.GenericError;
				result.Message = "Failed to create the thumbnail.";
            }
        }
	}
}
