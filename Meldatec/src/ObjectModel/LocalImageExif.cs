/*
 * Holds the EXIF date and text for one image, keyed by ImageID. PrimaryKey reads and writes
 * ImageID, and RemoveFromMemoryCache evicts under that same ID, which LocalImage also uses when
 * evicting its Exif entry.
 */
namespace Meldatec.ObjectModel
{
	using System;
	using System.Data.SqlServerCe;

	using Meldatec.Backend;
	using Meldatec.Collections;
	using Meldatec.MediaService;

	[Serializable]
	[DatabaseBacked]
	[PrimaryKey("ImageID")]
	[Table("ImageExifs")]
	public abstract class LocalImageExif : BaseObject
	{
		public abstract long ImageID {get; set;}
		[ServiceMapping("exif_date")]
		public abstract DateTime? ExifDate {get; set;}
		[ServiceMapping("exif")]
		public abstract string ExifText {get; set;}

		public override long PrimaryKey
		{
			get
			{
				return ImageID;
			}
			set
			{
				ImageID = value;
			}
		}

		public override void RemoveFromMemoryCache()
		{
			DataCache.RemoveFromMemoryCache<LocalImageExif>(ImageID);
		}

		public abstract ImageExif ConvertTo(DataCache dataCache);
	}
}
