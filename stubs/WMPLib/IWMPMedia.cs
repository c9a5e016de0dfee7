// Stand-in for the media item of the Windows Media Player COM control (WMPLib), which is not served:
// only getItemInfo, for the attributes Meldatec asks for. The file's tags are read by the TagLibSharp
// package; DigitallySecure is "true" when a Windows Media (ASF) header carries a content encryption
// object. Attributes that the file does not hold read as "".
using System;

namespace WMPLib
{
	public interface IWMPMedia
	{
		string getItemInfo(string bstrItemName);
	}

	class TaggedMedia : IWMPMedia
	{
		// ASF header objects that mark protected content (ASF specification)
		static readonly Guid ContentEncryptionObject = new Guid("2211B3FB-BD23-11D2-B4B7-00C04FB3C8E4");
		static readonly Guid ExtendedContentEncryptionObject = new Guid("298AE614-2622-4C17-B935-DAE07EE9289C");

		private readonly TagLib.Tag _tag;
		private readonly bool _isProtected;

		public TaggedMedia(string url)
		{
			using (TagLib.File file = TagLib.File.Create(url))
			{
				_tag = file.Tag;

				TagLib.Asf.File asf = file as TagLib.Asf.File;
				if (asf != null)
				{
					asf.Mode = TagLib.File.AccessMode.Read;
					foreach (TagLib.Asf.Object child in new TagLib.Asf.HeaderObject(asf, 0).Children)
					{
						if (child.Guid == ContentEncryptionObject || child.Guid == ExtendedContentEncryptionObject)
							_isProtected = true;
					}
				}
			}
		}

		public string getItemInfo(string bstrItemName)
		{
			string value = null;

			switch (bstrItemName)
			{
				case "DigitallySecure":
					return _isProtected ? "true" : "false";
				case "Title":
					value = _tag.Title;
					break;
				case "Artist":
					value = _tag.JoinedPerformers;
					break;
				case "Album":
					value = _tag.Album;
					break;
				case "Description":
					value = _tag.Comment;
					break;
				case "WM/TrackNumber":
					value = _tag.Track == 0 ? null : _tag.Track.ToString();
					break;
				case "WM/Year":
					value = _tag.Year == 0 ? null : _tag.Year.ToString();
					break;
			}

			return value ?? "";
		}
	}
}
