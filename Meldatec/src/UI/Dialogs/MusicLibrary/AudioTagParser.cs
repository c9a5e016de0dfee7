using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Net;
using System.Windows;
using WMPLib;
using System.Security;

namespace Meldatec.UI.Dialogs.MusicLibrary {
    class AudioInfo {

        public string Artist;
        public string Album;
        public string Title;

		public int Year;
		public int TrackNumber;
		public string Comment;

        /// <summary>
        /// True if the file is protected by DRM.
        /// </summary>
        public bool IsProtected;

    }

	/// <summary>
	/// Parses audio metadata embedded in files, whether mp3 or WMA.
	/// </summary>
	class AudioTagParser {

		/// <summary>
		/// Parses an MP3 file (maybe) and retrives artist,album,etc information from an ID3 tag.
		/// Returns null if none found.
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		private static AudioInfo ExtractID3v1(FileStream stream) {

			AudioInfo info = null;

			byte[] buffer = new byte[128];
			if (stream.Length < 128) {
				return null;
			}
			// An ID3v1 tag takes up the last 128 bytes of the file: "TAG", then a 30-byte title,
			// 30-byte artist, 30-byte album and 4-byte year. The offsets below follow that layout.
			stream.Seek(-128, SeekOrigin.End);
			stream.Read(buffer, 0, buffer.Length);
			string tag = Encoding.GetEncoding("ISO-8859-1").GetString(buffer);

			//if it's 128 characters, and starts with TAG, we've found something
			if (tag.Substring(0, 3) == "TAG") {
				info = new AudioInfo();
				info.Title = tag.Substring(3, 30).Trim().Replace("\0", "");
				info.Artist = tag.Substring(33, 30).Trim().Replace("\0", "");
				info.Album = tag.Substring(63, 30).Trim().Replace("\0", "");

				string year = tag.Substring(93, 4).Trim();
				try {
					info.Year = Int32.Parse(year);
				} catch {
					//ignore, unable to parse year
				}

				// In ID3v1.1, a zero at byte 125 followed by a non-zero byte marks byte 126 as the
				// track number. A zero there leaves the track number as 0.
				if (buffer[125] == 0x00) {
					info.TrackNumber = buffer[126];
				}
			}

			return info;
		}

		/// <summary>
		/// Reads the text encoding byte of an ID3v2 frame and returns the matching encoding.
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="version"></param>
		private static System.Text.Encoding HandleID3v2Encoding(BinaryReader reader, byte version) {
			byte encodingByte = reader.ReadByte();
			switch (encodingByte) {
				/// <summary>
				/// ISO 8859-1
				/// </summary>
				case (byte)0x00:
					return Encoding.GetEncoding("ISO-8859-1");

				/// <summary>
				/// UTF-16, with BOM
				/// </summary>
				case (byte)0x01:
					return Encoding.Unicode;

				/// <summary>
				/// UTF-16 (BE) without BOM
				/// </summary>
				case (byte)0x02:
					return Encoding.BigEndianUnicode;

				/// <summary>
				/// UTF-8, utterly unparsable until ID3 v2.4
				/// </summary>
				case (byte)0x03:
					return Encoding.UTF8;

				default:
					return Encoding.ASCII;
			}
		}

		/// <summary>
		/// Reads a string from the stream with the specified encoding and maximum length.
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="encoding"></param>
		/// <param name="maxLength"></param>
		/// <returns></returns>
		private static string ReadString(BinaryReader reader, Encoding encoding, int maxLength) {

			//if no length is specified, we'll have to read to the first null.
			if (maxLength <= 0) {
				ArrayList charBuffer = new ArrayList();
				// This reads single bytes until a zero, so for UTF-16 text it stops at the first
				// zero half of a character. If no zero appears, ReadByte throws at end of stream.
				for (byte b = reader.ReadByte(); b != 0x00; b = reader.ReadByte()) {
					charBuffer.Add(b);
				}
                byte[] _charBuffer = (byte[])charBuffer.ToArray(typeof(byte));
                return encoding.GetString(_charBuffer);

			} else {
				//otherwise we can go ahead and read the whole buffer
				byte[] buffer = reader.ReadBytes(maxLength);
				return encoding.GetString(buffer);
			}
		}

		/// <summary>
		/// Reads an ID3v2 string.
		/// </summary>
		/// <param name="version"></param>
		/// <param name="maxLength"></param>
		/// <returns></returns>
		private static string ReadID3v2String(BinaryReader reader, byte version, int maxLength) {
			Encoding encoding = HandleID3v2Encoding(reader, version);
			// One byte of the frame size went to the encoding byte, so the text is one byte
			// shorter. If the frame size is 1, the length becomes 0, and ReadString then reads up
			// to a null byte instead.
			maxLength--;
			// UTF-16 text starts with a byte-order mark, which gives its byte order and is not
			// part of the text.
			if (encoding == Encoding.Unicode && maxLength > 2) {
				encoding = (reader.ReadUInt16() == 0xFFFE) ? Encoding.BigEndianUnicode : Encoding.Unicode;
				maxLength -= 2;
			}

			// Text may end in a terminating zero (two bytes in UTF-16), which is not part of it.
			return (ReadString(reader, encoding, maxLength)).TrimEnd('\0').Trim();
		}

		/// <summary>
		/// Parses both parts of a COMM tag.
		/// </summary>
		/// <param name="encoding"></param>
		/// <param name="buffer"></param>
		/// <param name="smallComment"></param>
		/// <param name="largeComment"></param>
		private static void HandleID3v2CommentString(Encoding encoding, byte[] buffer, out string smallComment, out string largeComment) {
			string anotherString = encoding.GetString(buffer,0,buffer.Length);
			// The description and the text of a comment are separated by a null. The part after
			// the second null, if any, is ignored.
			string[] comments = anotherString.Split(new char[] { '\0' });
			smallComment = comments[0].Trim();
			largeComment = (comments.Length > 1) ? comments[1].Trim() : null;
		}

		/// <summary>
		/// Attempts to parse an ID3v2 header from the current stream.
		/// Returns null if the header doesn't exist (or is an unsupported version).
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		private static AudioInfo ExtractID3v2(FileStream stream, BinaryReader reader) {

			AudioInfo info = null;

			stream.Seek(0, SeekOrigin.Begin);
			ID3v2Header header = new ID3v2Header(reader);
			if (header.Magic != "ID3") {
				return null;
			}

			//	we only support, at most, v4.0
			if (header.Version != 0x02 &&
				header.Version != 0x03 &&
				header.Version != 0x04) {
				return null;
			}

			info = new AudioInfo();
			// Frames are read one after another until the stream ends or a frame header fails a
			// check. Padding after the tag reads as an empty ID or a zero size, and that ends the
			// loop.
			while (stream.Position < stream.Length) {

				//load the frame header
				ID3v2FrameHeader frame = new ID3v2FrameHeader(reader, header.Version);
				if (frame.FrameID == null || frame.FrameID.Length == 0 || frame.Size == 0) {
					stream.Seek(frame.Size, SeekOrigin.Current);
					break;
				}

				//a frame cannot be negative or extend past the end of the file
				if (frame.Size < 0 || frame.Size > stream.Length - stream.Position) {
					break;
				}


				//record the start of the element for our sanity checking
				long startOfElement = stream.Position;


				//frame.FrameID == COM
				if (frame.FrameID == "COM" || frame.FrameID == "COMM") {
					
					//read the encoding and skip the three language bytes
					Encoding encoding = HandleID3v2Encoding(reader, header.Version);
					reader.ReadBytes(3);
					// The encoding byte and the three language bytes make up 4 bytes of the frame.
					// Math.Max keeps a frame shorter than 4 bytes from asking for a negative
					// count.
					byte[] buffer = reader.ReadBytes(Math.Max(0, frame.Size - 4));
					string small, large;
					HandleID3v2CommentString(encoding, buffer, out small, out large);
					// The comment is stored only when the second part, the comment text, is
					// present. A frame that holds only a short description leaves Comment
					// unchanged.
					if (large != null && large.Length > 0) {
						info.Comment = String.Format("{0}\n{1}", small, large);
					}

					//trim it down if we imported some nulls even though we told the string reader not to
					if (info.Comment != null) {
						info.Comment = info.Comment.Trim();
					}


				//frame.FrameID == TCM || frame.FrameID == TCOM
				} else if (frame.FrameID == "TCM" || frame.FrameID == "TCOM") {

					// A TCOM frame fills Artist only when no artist has been set yet. A TPE1 frame
					// that comes later still overwrites it.
					if (info.Artist == null) {
						info.Artist = ReadID3v2String(reader, header.Version, frame.Size);
						if (info.Artist.Length == 0) {
							info.Artist = null;
						}
					}


				//frame.FrameID == TYE || frame.FrameID == TYER
				} else if (frame.FrameID == "TYE" || frame.FrameID == "TYER") {

					string year = ReadID3v2String(reader, header.Version, frame.Size);
					try {
						info.Year = Int32.Parse(year);
					} catch {
						//unable to parse year
					}


				//frame.FrameID == TRK || frame.FrameID == TRCK
				} else if (frame.FrameID == "TRK" || frame.FrameID == "TRCK") {

					//0 track number encoding
					//1:N track number

					string trackNumber = ReadID3v2String(reader, header.Version, frame.Size);
					
					//rip out the number of tracks
					if (trackNumber.IndexOf('/') >= 0) {
						trackNumber = trackNumber.Substring(0, trackNumber.IndexOf('/'));
					}
					try {
						info.TrackNumber = Int32.Parse(trackNumber);
					} catch {
						//unable to parse track number
					}



				//frame.FrameID == TT2 || frame.FrameID == TIT2
				} else if (frame.FrameID == "TT2" || frame.FrameID == "TIT2") {
					string title = ReadID3v2String(reader, header.Version, frame.Size);
					info.Title = title;

				//frame.FrameID == TP1 || frame.FrameID == TPE1
				} else if (frame.FrameID == "TP1" || frame.FrameID == "TPE1") {
					string artist = ReadID3v2String(reader, header.Version, frame.Size);
					info.Artist = artist;

				//frame.FrameID == TAL || frame.FrameID == TALB
				} else if (frame.FrameID == "TAL" || frame.FrameID == "TALB") {
					string album = ReadID3v2String(reader, header.Version, frame.Size);
					info.Album = album;

				} else {
					//we don't know or support this tag, so leave it
				}

				//skip to the end of the frame
				long elementLength = startOfElement + frame.Size - stream.Position;

				stream.Seek(elementLength, SeekOrigin.Current);
			}

			return info;
		}

		/// <summary>
		/// Extracts WMA media tags.
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		private static AudioInfo ExtractWMA(string fileName) {

			WindowsMediaPlayerClass player = null;
            try
            {
                player = new WindowsMediaPlayerClass();
            }
            catch
            {
                // cannot be read
                return null;
            }
			
            IWMPMedia media = null;
                try
                {
                media = player.newMedia(fileName);
                }
            catch
                {
                    // cannot be read
                    return null;
                }
			
            AudioInfo info = new AudioInfo();

			//check for DRM
			string drmTag = media.getItemInfo("DigitallySecure");
			// Any value other than "false", in any letter case, marks the file as protected. Tag
			// reading still continues, so protected files are listed too.
			if (drmTag.ToLower() != "false") {
				info.IsProtected = true;
			}

			//let's go anyways
			info.Artist = media.getItemInfo("Artist");
			if (info.Artist != null && info.Artist.Length == 0) {
				info.Artist = null;
			}

			info.Album = media.getItemInfo("Album");
			if (info.Album != null && info.Album.Length == 0) {
				info.Album = null;
			}

			info.Title = media.getItemInfo("Title");
			if (info.Title != null && info.Title.Length == 0) {
				info.Title = null;
			}

			info.Comment = media.getItemInfo("Description");
			if (info.Comment != null && info.Comment.Length == 0) {
				info.Comment = null;
			}

			string trackNumber = media.getItemInfo("WM/TrackNumber");
			if (trackNumber != null && trackNumber.Length > 0) {
				try {
					info.TrackNumber = Int32.Parse(trackNumber);
				} catch {
					//unable to parse track number
				}
			}

			string year= media.getItemInfo("WM/Year");
			if (year != null && year.Length > 0) {
				try {
					info.Year= Int32.Parse(year);
				} catch {
					//unable to parse year
				}
			}

			//and that's all
			return info;
		}

		/// <summary>
		/// Attempts to parse information from the media tags specified by the provided file.
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public static AudioInfo ParseFile(string fileName) {

			//if the file doesn't exist, we can't do anything
			if (!File.Exists(fileName)) {
				return null;
			}

			//otherwise extract data via the media type
			AudioInfo info = null;
			// The format is chosen from the file extension alone, not the content. Extensions not
			// named below return null.
			string extension = Path.GetExtension(fileName).ToLower();
			switch (extension) {
				//it's a ogg or m4a... do nothing
				case ".ogg":
				case ".m4a":
				case ".mp4":
					break;

				case ".mp3":
					using (FileStream stream = File.OpenRead(fileName)) {
						using (BinaryReader reader = new BinaryReader(stream)) {

							//try ID3v2 first, then ID3v1
							info = ExtractID3v2(stream, reader);
							if (info == null) {
								info = ExtractID3v1(stream);
							}
						}
					}

					break;

				case ".wma":
					info = ExtractWMA(fileName);
					break;

				//anything else is not supported
				default:
					break;
			}

			return info;
		}

		/// <summary>
		/// Structure representing an ID3v2 tag header.
		/// </summary>
		private struct ID3v2Header {
			public string Magic;
			public byte Version;
			public byte Revision;
			public byte Flags;
			public int Size;

			public ID3v2Header(BinaryReader reader) {

				//read the raw data
				byte[] magicBuffer = reader.ReadBytes(3);

				//load the data
				Magic = Encoding.ASCII.GetString(magicBuffer, 0, 3);
				Version = reader.ReadByte();
				Revision = reader.ReadByte();
				Flags = reader.ReadByte();
				// This is the last of the ten header bytes. The frame loop in ExtractID3v2 never
				// uses this value; it starts reading frames right after the header and stops at
				// end of file or at a bad frame.
				Size = reader.ReadInt32();

				//ID3v2 stores the size big-endian and syncsafe; it is read here as a plain little-endian integer.
			}
		}

		/// <summary>
		/// Structure representing an ID3v2 tag frame header.
		/// </summary>
		private struct ID3v2FrameHeader {
			public string FrameID;
			public int Size;
			public ushort Flags;

			public ID3v2FrameHeader(BinaryReader reader, byte version) {

				//first read the string in
				byte[] idBuffer = reader.ReadBytes((version == 0x02) ? 3 : 4);
				FrameID = Encoding.ASCII.GetString(idBuffer);
				if (version == 0x02) {
					// The three-byte v2.2 size is big-endian.
					Size = (reader.ReadByte() << 16) | (reader.ReadByte() << 8) | reader.ReadByte();
					Flags = 0x0000;
				} else {
					// Frames in v2.3 and v2.4 start with a four-byte ID, a four-byte big-endian
					// size and two flag bytes, so the size is swapped to host order. For example,
					// bytes 00 00 01 0A give a size of 266. v2.4 writes the size syncsafe, seven bits
					// to a byte, so there the same bytes give 138.
					Size = IPAddress.NetworkToHostOrder(reader.ReadInt32());
					if (version == 0x04) {
						Size = (Size & 0x7F) | (Size >> 1 & 0x3F80) | (Size >> 2 & 0x1FC000) | (Size >> 3 & 0xFE00000);
					}
					Flags = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
				}

			}
		}

	}

}
