/*
 * Describes one stored variant of an image, tied to its parent by ImageID, with its type, pixel
 * size, file size, quality and media type mapped to service fields. IsPresent and IsImport are
 * local flags without service mapping; LocalImage sets both when it creates import copies and
 * clears both on clones. Cache eviction uses UniqueID.
 */
namespace Meldatec.ObjectModel
{
	using System;
	using System.Data.SqlServerCe;

	using Meldatec.Backend;
	using Meldatec.Collections;
	using Meldatec.MediaService;

	[Serializable]
	[Table("ImageRenditions")]
	[DatabaseBacked]
	[ServiceReferenceMapping("rendition_id")]
	public abstract class LocalImageRendition : LocalObject
	{
		public abstract long ImageID {get; set;}
		[ServiceMapping("rendition_type")]
		public abstract ImageRenditionType RenditionType {get; set;}
		[ServiceMapping("width")]
		public abstract int Width {get; set;}
		[ServiceMapping("height")]
		public abstract int Height {get; set;}
		[ServiceMapping("filesize")]
		public abstract long FileSize {get; set;}
		[ServiceMapping("quality")]
		public abstract int Quality {get; set;}
		[ServiceMapping("media_type")]
		public abstract RenditionMediaType MediaType {get; set;}
		public abstract bool IsPresent {get; set;}
		public abstract bool IsImport {get; set;}

		/// <summary>
		/// Marked NonSerialized, so these bytes never travel with a serialized rendition.
		/// </summary>
		[NonSerialized]
		[Ignore]
		public byte[] SerializedImage = null;

		public override void RemoveFromMemoryCache()
		{
			DataCache.RemoveFromMemoryCache<LocalImageRendition>(UniqueID);
		}

		public abstract ImageRendition ConvertTo(DataCache dataCache);
	}
}
