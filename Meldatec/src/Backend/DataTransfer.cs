using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;
using System.Web;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using Meldatec;
using Meldatec.BinaryDB;
using Meldatec.Credentials;
using Meldatec.Instrumentation;
using MediaService = Meldatec.MediaService;
using ObjectModel = Meldatec.ObjectModel;
using System.Diagnostics;

namespace Meldatec.Backend
{
	/// <summary>
	/// DataTransfer class provides a single point of contact for all data transfer activities
	/// with the Meldatec service. It handles the low-level REST communications using standard
	/// HTTP GET/POST messaging and data.
	/// </summary>
	public class DataTransfer
	{
		/// <summary>
		/// Every request goes to this path on the chosen node, and MakeUrl appends the query
		/// parameters directly after the '?'.
		/// </summary>
		private const string TransferUrl = "/mediaservice/benrulz.transfer?";

		/// <summary>
		/// Default timeout on all requests.
		/// </summary>
		private const int DefaultTimeout = 12 * 60 * 1000; // 12 minutes

		/// <summary>
		/// Default chunk size (128000 bytes)
		/// </summary>
		private const int BufferSize = 128000;

		public readonly Cache Cache;

		/// <summary>
		/// This flag is set once by ShutdownStarted and never cleared. DownloadImageSet checks it
		/// after each non-thumbnail file so it can stop early.
		/// </summary>
		private bool _shutdownStarted;

		/// <summary>
		/// This counter is static, so state IDs for DownloadImageSet are unique across all
		/// DataTransfer instances in the process, not just this one.
		/// </summary>
		static long _downloadImageSetId;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="cache"></param>
		public DataTransfer(Cache cache)
		{
			Cache = cache;
		}

		/// <summary>
		/// Alert the data transfer code that shutdown has been requested. This results in
		/// useful things like getting us to abort network transfers so that the app can
		/// shut down quickly
		/// </summary>
		public void ShutdownStarted()
		{
			_shutdownStarted = true;
		}

		/// <summary>
		/// Helper function to log error messages
		/// </summary>
		/// <param name="method">Name of method</param>
		/// <param name="stateId">Data transfer state ID</param>
		/// <param name="message">Message</param>
		/// <param name="args">Optional arguments</param>
		private void LogError(string method, long stateId, string message, params object[] args)
		{
			// Formatting is skipped unless a debugger is attached or logging is on. This keeps the
			// per-chunk log calls cheap in normal runs.
			if (Debugger.IsAttached || Log.IsEnabled)
			{
				string s = string.Format("DataTransfer::{0}({1}) [ERROR]: {2}", method, stateId, string.Format(message, args));
				Log.Write(s);
			}
		}

		/// <summary>
		/// Helper function to log info messages
		/// </summary>
		/// <param name="method">Name of method</param>
		/// <param name="stateId">Data transfer state ID</param>
		/// <param name="message">Message</param>
		/// <param name="args">Optional arguments</param>
		private void LogInfo(string method, long stateId, string message, params object[] args)
		{
			if (Debugger.IsAttached || Log.IsEnabled)
			{
				string s = string.Format("DataTransfer::{0}({1}) [INFO]: {2}", method, stateId, string.Format(message, args));
				Log.Write(s);
			}
		}

		/// <summary>
		/// Helper to make a URL for sending to the server
		/// </summary>
		/// <param name="parameters"></param>
		/// <param name="isWrite"></param>
		/// <returns></returns>
		private string MakeUrl(Dictionary<string, object> parameters, bool isWrite)
		{
			MediaService.MeldatecNode homeNode = Cache.HomeNode;
			MediaService.MeldatecNode mediaNode = Cache.MediaNode;
			// Both nodes are needed because writes go to the home node and reads go to the media
			// node. A null return means no URL, and callers report that as Disconnected.
			if (homeNode == null || mediaNode == null)
			{
				return null;
			}

			NetworkSettings settings = UserSettings.Instance.NetworkSettings;
			if (settings == null)
			{
				// When no network settings are saved, the defaults apply: plain HTTP with no
				// custom port.
				settings = new NetworkSettings();
			}

			StringBuilder url = new StringBuilder();
			MediaService.MeldatecNode targetNode = (isWrite) ? Cache.HomeNode : Cache.MediaNode;
			url.Append((settings.ForceHttps) ? "https://" : "http://");
			url.Append(targetNode.hostname);
			// A custom port is used only for plain HTTP. Once HTTPS is forced, the scheme's
			// default port applies.
			if (!settings.ForceHttps && settings.CustomPort != null)
			{
				url.Append(":" + settings.CustomPort.Value.ToString());
			}
			url.Append(TransferUrl);
			foreach (KeyValuePair<string, object> parameter in parameters)
			{
				// Values are appended exactly as ToString gives them, each followed by '&'. For
				// example, two parameters produce "a=1&b=2&".
				url.AppendFormat("{0}={1}&", parameter.Key, parameter.Value);
			}
			return url.ToString();
		}

		/// <summary>
		/// Upload a raw chunk of bytes (typically part of a movie file) using the
		/// fileuploadappenddata method on the service.
		/// </summary>
		/// <param name="sessionCookie">Current session cookie (required for authentication)</param>
		/// <param name="targetUid">Target UID we're uploading data to (typically our own UID)</param>
		/// <param name="stateId">Upload state ID</param>
		/// <param name="position">Current byte position</param>
		/// <param name="buffer">Buffer to write</param>
		/// <returns>
		/// DataUploadResult object that contains the return code from the service, plus
		/// any additional data (such as exceptions) that need to be shared
		/// </returns>
		 public DataUploadResult UploadChunk(string sessionCookie, long targetUid, long stateId, long position, byte[] buffer)
		{
			LogInfo("UploadChunk", stateId, "beginning chunk; targetUid={0}, position={1}, buffer={2} bytes", targetUid, position, buffer.Length);

			string responseString = null;

			// The loop allows up to four attempts (0 through 3). A failed write or read goes on to
			// the next attempt; after the fourth failure the method returns NetworkError.
			for (int attempts = 0; attempts <= 3; attempts++)
			{
				// Build the URL
				Dictionary<string, object> parameters = new Dictionary<string, object>();
				parameters["method"] = "fileuploadappenddata";
				parameters["session_cookie"] = sessionCookie;
				parameters["target_uid"] = targetUid;
				parameters["state_id"] = stateId;
				parameters["byte_position"] = position;
				string url = MakeUrl(parameters, true);
				if (url == null)
				{
					LogError("UploadChunk", stateId, "unable to get URL - possibly disconnected or logged out");
					return new DataUploadResult(DataTransferCode.Disconnected);
				}
				// Only the part before '?' is logged, so the session cookie and other query values
				// never reach the log.
				LogInfo("UploadChunk", stateId, "url = {0}", url.Substring(0, url.IndexOf('?')));

				// Connect to the web server
				HttpWebRequest request;
				try
				{
					request = HttpWebRequest.Create(url) as HttpWebRequest;
					if (request == null)
					{
						LogError("UploadChunk", stateId, "could not create web request?");
						return new DataUploadResult(DataTransferCode.NetworkError);
					}
				}
				catch (Exception ex)
				{
					LogError("UploadChunk", stateId, "unable to created web request: {0}", ex.ToString());
					return new DataUploadResult(DataTransferCode.Exception, ex);
				}

				// Set up request properties
				var networkSettings = UserSettings.Instance.NetworkSettings;
				if (networkSettings != null)
				{
					if (networkSettings.ForceHttps && networkSettings.HttpsProxy != null)
					{
						request.Proxy = new WebProxy(networkSettings.HttpsProxy);
					}
					if (!networkSettings.ForceHttps && networkSettings.HttpProxy != null)
					{
						request.Proxy = new WebProxy(networkSettings.HttpProxy);
					}
					// When UseSmallData is set, keep-alive is turned off so each attempt opens a
					// fresh connection.
					request.KeepAlive = networkSettings.UseSmallData == false;
				}
				request.Timeout = DefaultTimeout;
				request.ReadWriteTimeout = DefaultTimeout;
				request.ContentType = "multipart/form-data";
				request.Method = "POST";
				// With buffering off and chunking off, ContentLength must match exactly the number
				// of bytes written below. Otherwise the request stream faults.
				request.AllowWriteStreamBuffering = false;
				request.SendChunked = false;
				request.ContentLength = buffer.Length;

				// Write the buffer to the request
				try
				{
					LogInfo("UploadChunk", stateId, "beginning write of {0} bytes to the request stream...", buffer.Length);
					using (var requestStream = request.GetRequestStream())
					{
						requestStream.Write(buffer, 0, buffer.Length);
					}
					LogInfo("UploadChunk", stateId, "finished write to request stream");
				}
				catch (Exception ex)
				{
					LogError("UploadChunk", stateId, "unable to write data buffer to request stream: {0}", ex.ToString());
					if (networkSettings != null)
					{
						if (!networkSettings.ForceHttps)
						{
							networkSettings.ForceHttps = true;
							networkSettings.CustomPort = null;
							UserSettings.Instance.Save();
						}
					}
					else
					{
						// With no saved settings, a new HTTPS-forcing settings object is created
						// and stored. That gives the cancel check below a non-null object to work
						// on.
						networkSettings = new NetworkSettings(true, null);
						UserSettings.Instance.NetworkSettings = networkSettings;
						UserSettings.Instance.Save();
					}

					// This matches on the exception message text. Only this exact cancellation
					// wording turns on UseSmallData, which disables keep-alive on the following
					// attempts.
					if (ex.Message.Contains("The request was aborted: The request was canceled."))
					{
						networkSettings.UseSmallData = true;
						UserSettings.Instance.Save();
					}

					if (attempts == 3)
					{
						return new DataUploadResult(DataTransferCode.NetworkError, ex);
					}
					continue;
				}

				// The measured block covers only waiting for and reading the response. The
				// bandwidth figure therefore divides the chunk size by that time.
				using (var m = new Meldatec.Instrumentation.MeasureBlock("DataTransfer::UploadChunk"))
				{
					try
					{
						LogInfo("UploadChunk", stateId, "beginning read of response stream...");
						using (var response = request.GetResponse() as HttpWebResponse)
						{
							using (var reader = new StreamReader(response.GetResponseStream()))
							{
								responseString = reader.ReadToEnd();
							}
						}
						Connectivity.UpdateUploadBandwidth(buffer.Length, m.Elapsed);
						LogInfo("UploadChunk", stateId, "completed read of response stream: {0} bytes", responseString.Length);
						// On success the loop exits with responseString set. The XML parsing below
						// is reached only through this break.
						break;
					}
					catch (Exception ex)
					{
						LogError("UploadChunk", stateId, "unable to read response: {0}", ex.ToString());
						// A read failure also switches to HTTPS. Unlike the write path, it leaves
						// the settings alone when none are saved.
						if (networkSettings != null && !networkSettings.ForceHttps)
						{
							networkSettings.ForceHttps = true;
							networkSettings.CustomPort = null;
							UserSettings.Instance.Save();
						}

						if (attempts == 3)
						{
							return new DataUploadResult(DataTransferCode.NetworkError, ex);
						}
						continue;
					}
				}
			}

			XmlDocument doc = new XmlDocument();
			// With a null resolver, the response XML cannot pull in external DTDs or entities
			// while it is being loaded.
			doc.XmlResolver = null;
			try
			{
				doc.Load(new StringReader(responseString));
			}
			catch (Exception ex)
			{
				LogError("UploadChunk", stateId, "could not load response in to XML document: {0}", ex.ToString());
				return new DataUploadResult(DataTransferCode.Exception, ex);
			}
			LogInfo("UploadChunk", stateId, "read response in to XmlDocument");

			XmlNodeList rsps = doc.GetElementsByTagName("rsp");
			// The first <rsp> element anywhere in the document is taken as the service reply.
			if (rsps == null || rsps.Count == 0 || rsps[0].LocalName != "rsp")
			{
				LogError("UploadChunk", stateId, "<rsp> not found in response");
				return new DataUploadResult(DataTransferCode.NetworkError);
			}

			XmlNode rsp = rsps[0];
			string stat = rsp.Attributes["stat"].Value;
			LogInfo("UploadChunk", stateId, "<rsp stat='{0}'>", stat);

			if (stat == "fail")
			{
				// It's unclear whether we'll actually have schema - we may have errors that
				// force us to report this back up the stack and never schematize. In those
				// cases, just report a generic failure back to the caller.
				string errorCode = rsp.FirstChild.Attributes["code"].Value;
				string message = rsp.FirstChild.Attributes["msg"].Value;

				MediaService.ReturnCode returnCode = MediaService.ReturnCode.Unavailable;
				MediaService.FileUploadError uploadError = MediaService.FileUploadError.UploadFailure;
				try
				{
					// Both values must name enum members, ignoring case. If either does not, the
					// result is Exception instead of an upload-error code.
					returnCode = (MediaService.ReturnCode)Enum.Parse(typeof(MediaService.ReturnCode), errorCode, true);
					uploadError = (MediaService.FileUploadError)Enum.Parse(typeof(MediaService.FileUploadError), message, true);
				}
				catch (Exception ex)
				{
					LogError("UploadChunk", stateId, "unable to parse return response enums: {0}", ex.ToString());
					return new DataUploadResult(DataTransferCode.Exception, ex);
				}
				LogError("UploadChunk", stateId, "upload failed with ReturnCode={0}, FileUploadError={1}", returnCode, uploadError);

				// Any FileUploadError not listed below maps to ServiceError.
				DataTransferCode dataCode = DataTransferCode.ServiceError;
				switch (uploadError)
				{
					case MediaService.FileUploadError.IncorrectParameters:
					case MediaService.FileUploadError.UnknownState:
						dataCode = DataTransferCode.ParameterError;
						break;

					case MediaService.FileUploadError.ChecksumError:
					case MediaService.FileUploadError.StateError:
					case MediaService.FileUploadError.ServiceUnavailable:
					case MediaService.FileUploadError.FileTooBig:
					case MediaService.FileUploadError.FileTooSmall:
					case MediaService.FileUploadError.FrameSizeTooSmall:
					case MediaService.FileUploadError.InsufficientStorage:
					case MediaService.FileUploadError.UploadFailure:
					case MediaService.FileUploadError.VideoTooLong:
						dataCode = DataTransferCode.UploadError;
						break;

					case MediaService.FileUploadError.StorageExceeded:
						dataCode = DataTransferCode.AccountError;
						break;
				}

				return new DataUploadResult(dataCode, uploadError);
			}

			// For the most part, this won't get hit - we're often returning back error codes
			// such as checksum error, duplicate data, at capacity, etc. However, this is here
			// just in case there is some info returned to us in the future - it gives the VPS
			// app a hook to receive it.
			if (rsp.HasChildNodes)
			{
				XmlNode node = rsp.FirstChild;
				LogInfo("UploadChunk", stateId, "upload completed successfully with child XML node");

				return new DataUploadResult(DataTransferCode.Success, node);
			}

			LogInfo("UploadChunk", stateId, "upload completed successfuly");

			// If we got here, the transfer completed successfuly
			return new DataUploadResult(DataTransferCode.Success);
		}

		/// <summary>
		/// Helper to convert a list of long integers to a comma-delimited string used for
		/// specifying multiple image IDs
		/// </summary>
		/// <param name="values">Array of long integers (may be null)</param>
		/// <returns>Comma-delimited string</returns>
		private string ArrayToString(long[] values)
		{
			if (values == null)
			{
				return String.Empty;
			}
			// A single ID is returned on its own, with no comma, and is used as the getimage
			// image_id value.
			if (values.Length == 1)
			{
				return values[0].ToString();
			}
			// The capacity assumes about 7 characters per ID. For example, 10 IDs reserve 70
			// characters; longer output just grows the builder.
			StringBuilder sb = new StringBuilder(values.Length * 7);
			foreach (long value in values)
			{
				if (sb.Length != 0)
				{
					sb.Append(',');
				}
				sb.Append(value);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Download a subset of images from an album, or all images in an album (setting the
		/// image ID array to null). 
		/// </summary>
		/// <param name="sessionCookie">Current session cookie (required for authentication)</param>
		/// <param name="targetUid">Target UID we're downloading data from (typically our own UID)</param>
		/// <param name="albumId">Target album Id</param>
		/// <param name="imageIds">Image Ids (use null to specify all images in an album)</param>
		/// <param name="renditionType">Which rendition type to download</param>
		/// <returns></returns>
		public ImageSetResult DownloadImageSet(string sessionCookie, long targetUid, long albumId, long[] imageIds, MediaService.ImageRenditionType renditionType)
		{
			return DownloadImageSet(sessionCookie, targetUid, albumId, imageIds, renditionType, null);
		}

		/// <summary>
		/// Options for downloading
		/// </summary>
		/// <param name="sessionCookie">Current session cookie (required for authentication)</param>
		/// <param name="targetUid">Target UID we're downloading data from (typically our own UID)</param>
		/// <param name="albumId">Target album Id</param>
		/// <param name="imageIds">Image Ids (use null to specify all images in an album)</param>
		/// <param name="renditionType">Which rendition type to download</param>
		/// <param name="options">Additional options on download</param>
		/// <returns></returns>
		public ImageSetResult DownloadImageSet(string sessionCookie, long targetUid, long albumId, long[] imageIds, MediaService.ImageRenditionType renditionType, DownloadImageSetOptions options)
		{
			// Get a unique ID for this data transfer
			long stateId = Interlocked.Increment(ref _downloadImageSetId);

			LogInfo("DownloadImageSet", stateId, "beginning download set; targetUid={0}, albumId={1}, imageIds={2}, renditionType={3}",
				targetUid, albumId, ArrayToString(imageIds), renditionType);

			// A null array means the whole album. An empty array is neither bulk nor single, so it
			// goes to getimagebulk with an empty image_ids header.
			bool isBulk = (imageIds == null);
			bool isSingle = (imageIds != null && imageIds.Length == 1);

			// Select which bin to store the images to
			FileBin bin = Cache.FileCache[renditionType];
			LogInfo("DownloadImageSet", stateId, "target bin: {0} ({1})", bin.Name, bin.BinPath);

			// Build the URL
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			// A single ID uses getimage, and its reply body is the raw image. Everything else uses
			// getimagebulk, and its body is a sequence of id/length chunk headers.
			if (isBulk || !isSingle)
			{
				parameters["method"] = "getimagebulk";
			}
			else
			{
				parameters["method"] = "getimage";
			}
			parameters["session_cookie"] = sessionCookie;
			parameters["target_uid"] = targetUid;
			parameters["album_id"] = albumId;
			if (isSingle)
			{
				parameters["image_id"] = ArrayToString(imageIds);
			}
			parameters["rendition"] = renditionType.ToString();
			string url = MakeUrl(parameters, false);
			if (url == null)
			{
				LogError("DownloadImageSet", stateId, "unable to get URL - possibly disconnected or logged out");
				if (options != null && options.DownloadCompleted != null)
				{
					options.DownloadCompleted(options.Tag, DataTransferCode.Disconnected);
				}
				return new ImageSetResult(DataTransferCode.Disconnected);
			}
			LogInfo("DownloadImageSet", stateId, "url = {0}", url.Substring(0, url.IndexOf('?')));

			// Connect to the web server
			HttpWebRequest request;
			try
			{
				request = HttpWebRequest.Create(url) as HttpWebRequest;
				if (request == null)
				{
					LogError("DownloadImageSet", stateId, "could not create web request?");
					if (options != null && options.DownloadCompleted != null)
					{
						options.DownloadCompleted(options.Tag, DataTransferCode.NetworkError);
					}
					return new ImageSetResult(DataTransferCode.NetworkError);
				}
			}
			catch (Exception ex)
			{
				LogError("DownloadImageSet", stateId, "unable to created web request: {0}", ex.ToString());
				if (options != null && options.DownloadCompleted != null)
				{
					options.DownloadCompleted(options.Tag, DataTransferCode.Exception);
				}
				return new ImageSetResult(DataTransferCode.Exception, ex);
			}

			// Set up request properties
			var networkSettings = UserSettings.Instance.NetworkSettings;
			if (networkSettings != null)
			{
				if (networkSettings.ForceHttps && networkSettings.HttpsProxy != null)
				{
					request.Proxy = new WebProxy(networkSettings.HttpsProxy);
				}
				if (!networkSettings.ForceHttps && networkSettings.HttpProxy != null)
				{
					request.Proxy = new WebProxy(networkSettings.HttpProxy);
				}
				request.KeepAlive = networkSettings.UseSmallData == false;
			}
			request.Referer = "http://windowsclient.example";
			request.Timeout = DefaultTimeout;
			request.ReadWriteTimeout = DefaultTimeout;
			request.Method = "GET";
			request.AllowWriteStreamBuffering = false;
			request.SendChunked = false;
			// For a subset of several images, the IDs travel as a comma-separated request header
			// rather than in the URL.
			if (!isBulk && !isSingle)
			{
				request.Headers.Add("image_ids", ArrayToString(imageIds));
			}

			// Stop loop
			bool shouldStop = false;

			// Collect list of images downloaded
			string xmlString = null;
			List<long> downloadedImages = new List<long>();
			List<long> updatedImages = new List<long>();

			LogInfo("DownloadImageSet", stateId, "beginning read of response stream...");
			try
			{
				using (var response = request.GetResponse() as HttpWebResponse)
				{
					// Sometimes the backend will send back data and signal error using an XML header
					xmlString = response.GetResponseHeader("rsp");
					if (!string.IsNullOrEmpty(xmlString))
					{
						LogError("DownloadImageSet", stateId, "got error XML blob: {0}", xmlString);
					}
					else
					{
						using (var dataPortal = DataConnection.FromThreadContext(Cache.DataCache))
						{
							// Read chunked data with an image ID and a length
							using (var reader = new BinaryReader(response.GetResponseStream()))
							{
								byte[] buffer = new byte[BufferSize];
								while (true)
								{
									// Read a chunk header
									long id;
									long length;
									// A getimage reply has no chunk header. The ID is the one
									// requested and the length is the response's Content-Length.
									if (isSingle)
									{
										id = imageIds[0];
										length = response.ContentLength;
									}
									else
									{
										id = reader.ReadInt64();
										// Any ID of zero or below ends a bulk stream.
										if (id <= 0)
										{
											// -1 indicates end of data
											break;
										}
										length = reader.ReadInt64();
									}
									long remaining = length;

									// If the service messes this up and returns us a bogus messed up length, the client
									// will blow up. If the value is too big to be an actual video supported by the client,
									// bail out - the service is returning us garbage and this protects us from running
									// out of memory and/or disk space
									if (length >= (((long)CommonSettings.Global.MaximumVideoBytes) + 10)) // 10 = a bit of slop for sure...
									{
										LogError("DownloadImageSet", stateId, "got bogus length from service: " + length + " - aborting");
										break;
									}
									// Thumbnails are read whole into the 128000-byte buffer, so
									// any thumbnail longer than the buffer stops the download.
									if ((renditionType == MediaService.ImageRenditionType.Thumbnail100x100 || renditionType == MediaService.ImageRenditionType.Thumbnail640x480) && length > buffer.Length)
									{
										LogError("DownloadImageSet", stateId, "got bogus thumbnail length from service: " + length + " - aborting");
										break;
									}

									// Create a target file for downloading the image. Note that we need
									// to close up this file before we can move it into the cache!!!
									string filePath = null;


									LogInfo("DownloadImageSet", stateId, "beginning image {0} ({1} bytes) to temp file {2}", id, length, filePath);
									using (var m = new Meldatec.Instrumentation.MeasureBlock("DataTransfer::DownloadImageSet-Outer"))
									{
										if (renditionType == MediaService.ImageRenditionType.Thumbnail100x100 || renditionType == MediaService.ImageRenditionType.Thumbnail640x480)
										{
											// Download thumbnails into memory using the buffer since we're about to 
											// write them back in to the thumbnails database anyway. We save a disk
											// Read/Write here
											int totalRead = 0;
											// Reads continue at offset totalRead until the full
											// length is in the buffer. A read of 0 before that
											// means the stream ended early.
											while (remaining > 0)
											{
												int read = reader.Read(buffer, totalRead, (int)remaining);
												if (read <= 0)
												{
													throw new EndOfStreamException();
												}
												totalRead += read;
												remaining -= read;
											}

											if (options != null)
											{
												// Report progress
												if (options.DownloadProgressed != null)
												{
													// Thumbnails report progress once, after the full
													// read, with 0 as the position.
													options.DownloadProgressed(options.Tag, 0, length);
												}

												// Check if the UI wants to stop the download
												if (options.DownloadShouldContinue != null)
												{
													// A false return from this callback stops the
													// download.
													shouldStop = !options.DownloadShouldContinue(options.Tag);
												}
											}

											if (shouldStop)
											{
												// This break leaves the chunk loop entirely, so no
												// later images are read.
												break;
											}
										}
										else
										{
											// We're going to be downloading data to a temp file and later
											// move it to another bin - this avoids some really evil race
											// conditions that we run in to when you do a partial download and
											// somebody else reads a half downloaded file!
											filePath = Path.GetTempFileName();

											// Download the data to a temp file
											using (var file = File.OpenWrite(filePath))
											{
												while (remaining > 0)
												{
													using (var m2 = new Meldatec.Instrumentation.MeasureBlock("DataTransfer::DownloadImageSet-Inner"))
													{
														// Each read is capped at the buffer size. For
														// example, a 300000-byte file is read in at most
														// 128000, 128000, then 44000 bytes, or in more reads
														// if the stream returns fewer.
														long bytesToRead = Math.Min(buffer.Length, remaining);
														long bytesRead = reader.Read(buffer, 0, (int)bytesToRead);
														if (bytesRead <= 0)
														{
															throw new EndOfStreamException();
														}
														remaining -= bytesRead;
														file.Write(buffer, 0, (int)bytesRead);
														Connectivity.UpdateDownloadBandwidth(bytesToRead, m2.Elapsed);
													}

													if (options != null)
													{
														// Report progress
														if (options.DownloadProgressed != null)
														{
															// Progress is reported using the bytes actually
															// written so far, taken from file.Position.
															options.DownloadProgressed(options.Tag, file.Position, length);
														}

														// Check if the UI wants to stop the download
														if (options.DownloadShouldContinue != null)
														{
															shouldStop = !options.DownloadShouldContinue(options.Tag);
														}
													}

													if (shouldStop)
													{
														// This leaves only the file loop. The cancel check
														// below then deletes the partial temp file and ends
														// the chunk loop.
														break;
													}
												}

												// Shutdown is checked once per file, after its data
												// loop. This break leaves the chunk loop.
												if (_shutdownStarted)
												{
													break;
												}
											}
										}
									}
									LogInfo("DownloadImageSet", stateId, "completed image {0}", id);

									// If UI wants to cancel download/install, delete temp file
									if (shouldStop || _shutdownStarted)
									{
										try
										{
											if (filePath != null)
											{
												File.Delete(filePath);
											}
										}
										catch
										{
											LogError("DownloadImageSet", stateId, "could not clean up temp file {0}", filePath);
										}
										break;
									}

									// Notify that Image has downloaded, we might not want to install
									var install = true;
									if (options != null)
									{
										if (options.DownloadImageCompleted != null)
										{
											// The callback decides whether the image is installed.
											// For thumbnails, filePath is null here.
											install = options.DownloadImageCompleted(options.Tag, id, filePath);
										}
									}

									if (install)
									{
										// Update the database (this could take a while so we do it
										// immediately after download; but not right at it!)
										bool imageNotFound = false;

										// Lookup service to unique ID
										long? thisImageId = null;
										long lookupImageId;
										// The caller's service-to-unique ID map takes priority.
										// The data cache is looked up only when the map is missing
										// or has no entry.
										if (options != null && options.ServiceToUniqueIDs != null && options.ServiceToUniqueIDs.TryGetValue(id, out lookupImageId))
										{
											thisImageId = lookupImageId;
										}

										// If not found, use the cache
										if (thisImageId == null)
										{
											thisImageId = this.Cache.DataCache.GetUniqueID<ObjectModel.LocalImage>(dataPortal.Command, id);
										}

										// Try to update the cache
										if (thisImageId != null)
										{
											downloadedImages.Add(thisImageId.Value);
											var localImage = Cache.DataCache.GetObject<ObjectModel.LocalImage>(dataPortal, thisImageId.Value, 1);
											if (localImage != null)
											{
												var localImageRenditionState = localImage.FindRendition(renditionType);
												if (localImageRenditionState != null)
												{
													// This flag is set once the rendition exists
													// locally, whether or not it is then installed. If
													// it stays false, the check further down aborts this
													// image.
													imageNotFound = true;

													// Check if we have pending changes on it
													if (!Cache.WorkQueue.HasPendingChange<ObjectModel.LocalImageRendition>(localImageRenditionState.UniqueID, ObjectModel.ChangeType.Update))
													{
														// This must come before the write to to the bin below since it will be verified
														// to ensure that the cache and bin are in sync!!! This step also tells us that 
														// the bin can take an image of the specified size.
														if (renditionType == MediaService.ImageRenditionType.Thumbnail100x100 || renditionType == MediaService.ImageRenditionType.Thumbnail640x480)
														{
															lock (Cache.ThumbnailDB.SyncRoot)
															{
																// The length cast to int cannot overflow, because
																// the check above already limited thumbnails to the
																// buffer size.
																Cache.ThumbnailDB.Write(localImage.AlbumID, localImage.UniqueID, localImage.Version, (int)length, buffer);
															}
														}

														bool wroteBin = false;
														if (filePath != null)
														{
															wroteBin = bin.Write(localImageRenditionState, filePath);
															try
															{
																if (filePath != null)
																{
																	File.Delete(filePath);
																}
															}
															catch
															{
																LogError("DownloadImageSet", stateId, "could not clean up temp file {0}", filePath);
															}
														}
														else
														{
															// Thumbnails have no file!
															wroteBin = true;
														}

														// The old flag is captured before IsPresent is set,
														// so that only images that were already present
														// trigger a UI invalidation.
														bool wasPresent = localImageRenditionState.IsPresent;

														// In case the write queue is operational, we do not want to commit this
														// change up - we simply want to run a SQL command to switch present
														// "on the fly" for all renditions
														if (!wroteBin)
														{
															LogError("DownloadImageSet", stateId, "unable to move image {0} to target bin", id);
														}
														else if (options == null || options.DontMarkPresent == false)
														{
															if (renditionType == MediaService.ImageRenditionType.Thumbnail100x100 || renditionType == MediaService.ImageRenditionType.Thumbnail640x480)
															{
																// For thumbnails, just mark present in the state - don't bother sending up a notification
																// since they are cache entries and shouldn't be committed up to the service as updated
																// metadata
																localImageRenditionState.IsPresent = true;

																// Add to the list of renditions that need their present flag marked
																updatedImages.Add(localImageRenditionState.UniqueID);

																// Mark updated
																if (updatedImages.Count >= 100)
																{
																	if (Cache.DataCache.MarkRenditionsPresent(dataPortal, updatedImages.ToArray(), true))
																	{
																		LogInfo("DownloadImageSet", stateId, "marked {0} renditions present", updatedImages.Count);
																	}
																	else
																	{
																		LogError("DownloadImageSet", stateId, "unable to mark {0} renditions present", updatedImages.Count);
																	}
																	updatedImages.Clear();
																}
															}
															else
															{
																// Commit the present flag up in a way that will cause notifications on this rendition so
																// that the UI is all updated
																using (UpdateContext uc = new UpdateContext(localImageRenditionState))
																{
																	localImageRenditionState.IsPresent = true;
																	uc.Commit<ObjectModel.LocalImageRendition>(dataPortal);
																}
															}
														}

														// Notify the UI thread that something changed
														if (wasPresent)
														{
															Cache.RequestImageInvalidate(localImage.UniqueID);
															localImage.RaiseDataChanged();
														}

														// No longer needed
														localImage.Invalidate();
													}
													else
													{
														LogError("DownloadImageSet", stateId, "image {0} has pending writes - ignoring download request", id);
														try
														{
															if (filePath != null)
															{
																File.Delete(filePath);
															}
														}
														catch { }
													}

													// In case we're reading up a single image, break out of loop now because the
													// service doesn't send us end of data markers
													if (isSingle)
													{
														break;
													}
												}
											}
										}
										// An image with no local record or rendition is skipped.
										// In bulk mode reading goes on to the next chunk; in
										// single mode the loop ends.
										if (!imageNotFound)
										{
											LogError("DownloadImageSet", stateId, "unable to find image/rendition {0} - aborting", id);
											try
											{
												if (filePath != null)
												{
													File.Delete(filePath);
												}
											}
											catch { }
											if (!isSingle)
											{
												// Aborting loop
												continue;
											}
											else
											{
												break;
											}
										}
									}
									// This delete also covers images the callback chose not to
									// install and images whose bin write already moved or removed
									// the file.
									try
									{
										if (filePath != null)
										{
											File.Delete(filePath);
										}
									}
									catch { }

									// In case we're reading up a single image, break out of loop now because the
									// service doesn't send us end of data markers
									if (isSingle)
									{
										break;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogError("DownloadImageSet", stateId, "unable to read response: {0}", ex.ToString());
				if (options != null && options.DownloadCompleted != null)
				{
					options.DownloadCompleted(options.Tag, DataTransferCode.NetworkError);
				}
				return new ImageSetResult(DataTransferCode.NetworkError, ex);
			}
			LogInfo("DownloadImageSet", stateId, "completed read of response stream");

			// This flushes thumbnail present flags left over from the last partial batch of 100.
			if (updatedImages.Count > 0)
			{
				// Mark un-noted up renditions here
				using (var dc = DataConnection.FromThreadContext(this.Cache.DataCache))
				{
					if (this.Cache.DataCache.MarkRenditionsPresent(dc, updatedImages.ToArray(), true))
					{
						LogInfo("DownloadImageSet", stateId, "marked {0} renditions present", updatedImages.Count);
					}
					else
					{
						LogError("DownloadImageSet", stateId, "unable to mark {0} renditions present", updatedImages.Count);
					}
				}
			}

			// If there is XML to process, it's possible that we've bee returned some detailed
			// error codes in XML format. This can happen, particularly, if there is a bug on
			// the client that gets past their sanity checks; rather than asserting, we'll allow
			// the service to flag the error and deal with things from the client app
			if (string.IsNullOrEmpty(xmlString))
			{
				LogInfo("DownloadImageSet", stateId, "download completed successfuly");
				if (options != null && options.DownloadCompleted != null)
				{
					options.DownloadCompleted(options.Tag, DataTransferCode.Success);
				}
				return new ImageSetResult(DataTransferCode.Success)
				{
					ImageIDs = downloadedImages.ToArray(),
					Cancelled = shouldStop,
				};
			}

			// An error (or success) code returned to us
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			try
			{
				doc.Load(new StringReader(xmlString));
			}
			catch (Exception ex)
			{
				LogError("DownloadImageSet", stateId, "could not load response in to XML document: {0}", ex.ToString());
				if (options != null && options.DownloadCompleted != null)
				{
					options.DownloadCompleted(options.Tag, DataTransferCode.Exception);
				}
				return new ImageSetResult(DataTransferCode.Exception, ex);
			}
			LogInfo("DownloadImageSet", stateId, "read response in to XmlDocument");

			XmlNodeList rsps = doc.GetElementsByTagName("rsp");
			if (rsps == null || rsps.Count == 0 || rsps[0].LocalName != "rsp")
			{
				LogError("DownloadImageSet", stateId, "<rsp> not found in response");
				if (options != null && options.DownloadCompleted != null)
				{
					options.DownloadCompleted(options.Tag, DataTransferCode.NetworkError);
				}
				return new ImageSetResult(DataTransferCode.NetworkError);
			}

			XmlNode rsp = rsps[0];
			string stat = rsp.Attributes["stat"].Value;
			LogInfo("DownloadImageSet", stateId, "<rsp stat='{0}'>", stat);

			// It's unclear whether we'll actually have schema - we may have errors that
			// force us to report this back up the stack and never schematize. In those
			// cases, just report a generic failure back to the caller.
			string errorCode = rsp.FirstChild.Attributes["code"].Value;
			string message = rsp.FirstChild.Attributes["msg"].Value;

			MediaService.ReturnCode returnCode = MediaService.ReturnCode.Unavailable;
			try
			{
				returnCode = (MediaService.ReturnCode)Enum.Parse(typeof(MediaService.ReturnCode), errorCode, true);
			}
			catch (Exception ex)
			{
				LogError("DownloadImageSet", stateId, "unable to parse return response enums: {0}", ex.ToString());
				if (options != null && options.DownloadCompleted != null)
				{
					options.DownloadCompleted(options.Tag, DataTransferCode.Exception);
				}
				return new ImageSetResult(DataTransferCode.Exception, ex);
			}
			LogError("DownloadImageSet", stateId, "download failed with ReturnCode={0}", returnCode);
			if (options != null && options.DownloadCompleted != null)
			{
				options.DownloadCompleted(options.Tag, DataTransferCode.ServiceError);
			}
			// Any parseable rsp header is reported as ServiceError, whatever its stat value.
			return new ImageSetResult(DataTransferCode.ServiceError, returnCode);
		}
	}
}
