/*
 * Models a locally stored image or video whose fields mirror the media service's image record,
 * together with its child renditions, and decides which rendition to use for display or import.
 * The Renditions collection is loaded on first access, and the lookups, flags and import helpers
 * walk it in collection order, so the first match wins. CreateImportRenditions picks a normal and
 * a full source rendition whose files sit in the imports bin and passes each to
 * CreateImportRendition. That method clones the record with a fresh ID, saves it and copies the
 * file. Both rendition creators share one lazily built property-copy delegate.
 */
namespace Meldatec.ObjectModel
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlServerCe;

	using Meldatec.Backend;
	using Meldatec.Collections;
	using Meldatec.MediaService;


	[Serializable]
	[Table("Images")]
	[DatabaseBacked]
	[ServiceReferenceMapping("image_id")]
	public abstract class LocalImage : LocalObject
	{
		/// <summary>
		/// Local links to the containing album and section; unlike most fields below, these carry
		/// no ServiceMapping attribute.
		/// </summary>
		public abstract long AlbumID {get; set;}
		public abstract long SectionID {get; set;}

		[ServiceMapping("upload_date")]
		public abstract DateTime UploadDate {get; set;}
		[ServiceMapping("image_date")]
		public abstract DateTime? ImageDate {get; set;}
		[ServiceMapping("original_width")]
		public abstract int OriginalWidth {get; set;}
		[ServiceMapping("original_height")]
		public abstract int OriginalHeight {get; set;}
		[ServiceMapping("original_filename")]
		public abstract string OriginalFilename {get; set;}
		[ServiceMapping("original_filesize")]
		public abstract long OriginalFileSize {get; set;}
		[ServiceMapping("original_hash")]
		public abstract string OriginalHash {get; set;}
		[ServiceMapping("error_flag")]
		public abstract int ErrorFlag {get; set;}
		[ServiceMapping("hide")]
		public abstract bool Hide {get; set;}
		[ServiceMapping("caption")]
		public abstract string Caption {get; set;}
		[ServiceMapping("is_video")]
		public abstract bool IsVideo {get; set;}
		[ServiceMapping("video_duration")]
		public abstract double VideoDuration {get; set;}
		[ServiceMapping("video_aspect_ratio")]
		public abstract double VideoAspectRatio {get; set;}
		[ServiceMapping("video_orientation")]
		public abstract int VideoOrientation {get; set;}
		[ServiceMapping("deleted_date")]
		public abstract DateTime? DeletedDate {get; set;}
		[ServiceMapping("version")]
		public abstract int Version {get; set;}
		/// <summary>
		/// PendingImport, Latitude and Longitude also have no ServiceMapping attribute.
		/// </summary>
		public abstract bool PendingImport {get; set;}
		public abstract double Latitude { get; set; }
		public abstract double Longitude { get; set; }

		public abstract ImageInfo ConvertTo(DataCache dataCache);

		public const bool IgnoreWebSmall = true;
		public const bool IgnoreThumbnailSmall = true;

		/// <summary>
		/// Excluded from serialization; the Renditions getter calls FillChildren before handing
		/// this collection out.
		/// </summary>
		[NonSerialized]
		protected SynchronizedObservableCollection<LocalImageRendition> _Renditions = new SynchronizedObservableCollection<LocalImageRendition>();
		/// <summary>
		/// Plain NonSerialized fields rather than abstract properties, so the lead flags hold only
		/// per-instance state that callers set through IsAlbumLead and IsSectionLead.
		/// </summary>
		[NonSerialized]
		private bool _isAlbumLead;
		[NonSerialized]
		private bool _isSectionLead;
		/// <summary>
		/// Holds the first Thumbnail rendition once found; no code here clears it, so later changes
		/// to Renditions don't change what ThumbnailRendition returns.
		/// </summary>
		private LocalImageRendition _cachedThumbnailRendition;

		// Constructor
		protected LocalImage()
		{
		}


		/// <summary>
		/// Fills children one level deep only when UniqueID is nonzero and ChildFillDepth is still
		/// 0; an image with UniqueID 0 gets the in-memory collection as it is.
		/// </summary>
		[ChildRelation("ImageID")]
		public SynchronizedObservableCollection<LocalImageRendition> Renditions
		{
			get
			{
				if (UniqueID != 0 && ChildFillDepth == 0)
				{
					FillChildren<LocalImage>(UniqueID, 1);
				}
				return _Renditions;
			}
		}

		/// <summary>
		/// Renditions are evicted only when ChildFillDepth is at least 1, so the loop never runs
		/// the getter's fill path for an image whose children were never loaded. The Exif entry is
		/// evicted under this image's UniqueID, matching the ImageID key that LocalImageExif uses.
		/// </summary>
		public override void RemoveFromMemoryCache()
		{
			if (ChildFillDepth  >= 1)
			{
				foreach (LocalImageRendition rendition in this.Renditions)
				{
					rendition.RemoveFromMemoryCache();
				}
			}

			DataCache.RemoveFromMemoryCache<LocalImageExif>(UniqueID);
			DataCache.RemoveFromMemoryCache<LocalImage>(UniqueID);
		}

		public override string ToString()
		{
			return String.Format("Image {0} (Service: {1})", UniqueID, ServiceID);
		}

		public void RaiseDataChanged()
		{
			RaisePropertyChangedLight("Data");
		}

		/// <summary>
		/// Only a positive ErrorFlag counts as an error; 0 and negative values do not.
		/// </summary>
		public bool HasError
		{
			get
			{
				return (ErrorFlag > 0);
			}
		}

		public bool IsAlbumLead
		{
			get
			{
				return _isAlbumLead;
			}
			set
			{
				_isAlbumLead = value;
			}
		}
		public bool IsSectionLead
		{
			get
			{
				return _isSectionLead;
			}
			set
			{
				_isSectionLead = value;
			}
		}

		// Rendition Bashing
		public LocalImageRendition ThumbnailRendition
		{
			// Only a found thumbnail is cached, so when none exists each read scans Renditions
			// again; IsImport is ignored, so an import Thumbnail can be returned.
			get
			{
				if (_cachedThumbnailRendition != null) { return _cachedThumbnailRendition; }

				LocalImageRendition thumbnail = FindRendition(ImageRenditionType.Thumbnail);
				if (thumbnail != null)
				{
					_cachedThumbnailRendition = thumbnail;
				}
				return thumbnail;
			}
		}

		/// <summary>
		/// Passes a snapshot array of the renditions to the static search with import false;
		/// NormalImportRendition does the same with import true.
		/// </summary>
		public LocalImageRendition NormalRendition
		{
			get
			{
				return FindNormalRendition(Renditions.ToArray(), false);
			}
		}

		public LocalImageRendition NormalImportRendition
		{
			get
			{
				return FindNormalRendition(Renditions.ToArray(), true);
			}
		}

		/// <summary>
		/// FullRendition and FullImportRendition return the first Full rendition whose IsImport is
		/// false or true respectively, or null.
		/// </summary>
		public LocalImageRendition FullRendition
		{
			get
			{
				return FindRendition(ImageRenditionType.Full, false);
			}
		}

		public LocalImageRendition FullImportRendition
		{
			get
			{
				return FindRendition(ImageRenditionType.Full, true);
			}
		}

		public static LocalImageRendition FindNormalRendition(LocalImageRendition[] renditions)
		{
			return FindNormalRendition(renditions, false);
		}

		/// <summary>
		/// Skips renditions whose IsImport differs from import. A Web rendition returns at once;
		/// otherwise the widest WebSmall, Thumbnail or ThumbnailSmall wins, and on equal widths the
		/// earlier one is kept. For example, a Thumbnail 150 wide followed by a WebSmall 320 wide
		/// gives the WebSmall. Other types such as Full are never chosen, and null comes back if
		/// nothing qualifies.
		/// </summary>
		public static LocalImageRendition FindNormalRendition(LocalImageRendition[] renditions, bool import)
		{
			LocalImageRendition best = null;

			foreach (LocalImageRendition rendition in renditions)
			{
				if (rendition.IsImport != import) { continue; }

				switch(rendition.RenditionType)
				{
					case ImageRenditionType.Web:
						return rendition;

					case ImageRenditionType.WebSmall:
						if (best == null || best.Width < rendition.Width)
						{
							best = rendition;
						}
						break;

					case ImageRenditionType.Thumbnail:
						if (best == null || best.Width < rendition.Width)
						{
							best = rendition;
						}
						break;

					case ImageRenditionType.ThumbnailSmall:
						if (best == null || best.Width < rendition.Width)
						{
							best = rendition;
						}
						break;
				}
			}

			return best;
		}

		/// <summary>
		/// Array counterpart of the instance overload: both the type and the import flag must
		/// match, and the first such entry or null is returned.
		/// </summary>
		public static LocalImageRendition FindRendition(LocalImageRendition[] renditions, ImageRenditionType renditionType, bool import)
		{
			foreach (LocalImageRendition rendition in renditions)
			{
				if (rendition.IsImport == import && rendition.RenditionType == renditionType)
				{
					return rendition;
				}
			}
			return null;
		}

		/// <summary>
		/// Ignores IsImport, so an import copy alone is enough to return true.
		/// </summary>
		public bool HasRendition(ImageRenditionType renditionType)
		{
			foreach (LocalImageRendition rendition in Renditions)
			{
				if (rendition.RenditionType == renditionType)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the first rendition of the type regardless of IsImport.
		/// </summary>
		public LocalImageRendition FindRendition(ImageRenditionType renditionType)
		{
			foreach (LocalImageRendition rendition in Renditions)
			{
				if (rendition.RenditionType == renditionType)
				{
					return rendition;
				}
			}
			return null;
		}

		public LocalImageRendition FindRendition(ImageRenditionType renditionType, bool import)
		{
			foreach (LocalImageRendition rendition in Renditions)
			{
				if (rendition.RenditionType == renditionType && rendition.IsImport == import)
				{
					return rendition;
				}
			}
			return null;
		}

		/// <summary>
		/// Requires one import Full rendition and at least one import rendition of any other type;
		/// non-import renditions are ignored, and the loop stops as soon as both are seen.
		/// </summary>
		public bool HasImportRenditions
		{
			get
			{
				bool normal = false;
				bool full = false;
				foreach (LocalImageRendition rendition in Renditions)
				{
					if (rendition.RenditionType == ImageRenditionType.Full && rendition.IsImport)
					{
						full = true;
					}
					else if (rendition.IsImport)
					{
						normal = true;
					}
					if (full && normal)
					{
						break; // DONE
					}
				}
				return (normal && full);
			}
		}

		/// <summary>
		/// A Modified rendition, import or not, is what marks the image as transformed.
		/// </summary>
		public bool HasTransforms
		{
			get
			{
				return HasRendition(ImageRenditionType.Modified);
			}
		}

		/// <summary>
		/// Returns true unless some Full or FullFlv rendition carries a ServiceID; an image with no
		/// renditions also reports true.
		/// </summary>
		public bool OriginalNotUploaded
		{
			get
			{
				foreach (LocalImageRendition rendition in Renditions)
				{
					// Has ServiceID?
					if (rendition.ServiceID != null)
					{
						if (rendition.RenditionType == ImageRenditionType.Full || rendition.RenditionType == ImageRenditionType.FullFlv)
						{
							// Original is uploaded
							return false;
						}
					}
				}

				// Original is not uploaded
				return true;
			}
		}

		/// <summary>
		/// Shared by every instance and built on first use in CreateImportRendition or
		/// CloneRendition; it is called with the source rendition first and the new one second.
		/// </summary>
		static CopyPropertiesDelegate _cpd = null;

		public override void RequestValidate()
		{
			Version = 0;
		}

		/// <summary>
		/// Returns true when there is nothing to do and false only when a needed import copy could
		/// not be created. A video starts with full already set, so no full import is made for it,
		/// and an existing normal import is recognized only if its type is Web.
		/// </summary>
		public bool CreateImportRenditions(DataConnection dc, DataCache dataCache, FileCache fileCache)
		{
			bool normal = false;
			bool full = IsVideo;
			foreach (LocalImageRendition rendition in Renditions)
			{
				if (rendition.RenditionType == ImageRenditionType.Full && rendition.IsImport)
				{
					full = true;
				}
				else if (rendition.RenditionType == ImageRenditionType.Web && rendition.IsImport)
				{
					normal = true;
				}
				if (full && normal)
				{
					break; // DONE
				}
			}

			// Both imports exist
			if (full) { if (normal) { return true; } }

			FileBin imports = fileCache.Imports;

			LocalImageRendition normalRendition = null;
			LocalImageRendition fullRendition = null;

			// A source rendition is used only if its file exists in the imports bin; otherwise it
			// is dropped and no import copy is attempted for it.
			if (!normal)
			{
				normalRendition = NormalRendition;
				if (normalRendition != null)
				{
					if (!imports.Exists(normalRendition))
					{
						normalRendition = null;
					}
				}
			}

			if (!full)
			{
				fullRendition = FullRendition;
				if (fullRendition != null)
				{
					if (!imports.Exists(fullRendition))
					{
						fullRendition = null;
					}
				}
			}

			// When neither source is available in the imports bin, the method counts that as
			// success.
			if (normalRendition == null && fullRendition == null) { return true; }

			// Both creations are tried even if the first fails, and either failure makes the
			// result false.
			bool failure = false;
			if (normalRendition != null)
			{
				normalRendition = CreateImportRendition(dc, dataCache, fileCache, normalRendition, imports);
				if (normalRendition == null)
				{
					failure = true;
				}
			}

			if (fullRendition != null)
			{
				fullRendition = CreateImportRendition(dc, dataCache, fileCache, fullRendition, imports);
				if (fullRendition == null)
				{
					failure = true;
				}
			}

			return !failure;
		}

		/// <summary>
		/// If an import rendition of the matching kind already exists, it is returned unchanged:
		/// Full is matched against FullImportRendition and every other type against
		/// NormalImportRendition. Otherwise the source is copied into a new rendition with a fresh
		/// local ID and no ServiceID, with IsPresent and IsImport set.
		/// </summary>
		public LocalImageRendition CreateImportRendition(DataConnection dc, DataCache dataCache, FileCache fileCache, LocalImageRendition rendition, FileBin bin)
		{
			if (rendition == null) { return null; }

			LocalImageRendition importRendition = null;
			if (rendition.RenditionType == ImageRenditionType.Full)
			{
				importRendition = FullImportRendition;
				if (importRendition != null)
				{
					return importRendition;
				}
			}
			else
			{
				importRendition = NormalImportRendition;
				if (importRendition != null)
				{
					return importRendition;
				}
			}

			if (_cpd == null)
			{
				_cpd = DataUtilities.CreateCopyProperties(typeof(LocalImageRendition));
			}

			importRendition = Factory.Create<LocalImageRendition>(dataCache);
			_cpd(rendition, importRendition);
			importRendition.UniqueID = dataCache.AllocateID();
			importRendition.ServiceID = null;
			importRendition.IsPresent = true;
			importRendition.IsImport = true;

			// The new rendition joins Renditions before the database insert; if the later file
			// copy fails, it is removed again and null is returned.
			Renditions.Add(importRendition);

			bool success = dataCache.AddObject(dc, importRendition);

			if (success)
			{
				// The file is copied within bin from the source's ImageID and UniqueID pair to the
				// new rendition's pair.
				bool moved = bin.Copy(rendition.ImageID, rendition.UniqueID, importRendition.ImageID, importRendition.UniqueID);
				if (moved)
				{
					// When the copy came from the imports bin, the source file is then moved into
					// the bin for its rendition type, unless a file for it already exists there.
					if (bin == fileCache.Imports)
					{
						FileBin dest = fileCache[rendition.RenditionType];
						if (!dest.Exists(rendition))
						{
							bin.MoveTo(rendition, dest);
						}
					}
					return importRendition;
				}
				else
				{
					Renditions.Remove(importRendition);
					return null;
				}
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Creates a non-import, not-present record of targetType from an existing rendition, using
		/// this image's own DataCache; no file is copied. If the database insert fails, the new
		/// record is removed from Renditions and null is returned.
		/// </summary>
		public LocalImageRendition CloneRendition(DataConnection dc, LocalImageRendition rendition, ImageRenditionType targetType)
		{
			if (_cpd == null)
			{
				_cpd = DataUtilities.CreateCopyProperties(typeof(LocalImageRendition));
			}

			LocalImageRendition newRendition = Factory.Create<LocalImageRendition>(DataCache);
			_cpd(rendition, newRendition);
			newRendition.UniqueID = DataCache.AllocateID();
			newRendition.RenditionType = targetType;
			newRendition.ServiceID = null;
			newRendition.IsPresent = false;
			newRendition.IsImport = false;

			Renditions.Add(newRendition);

			bool success = DataCache.AddObject(dc, newRendition);

			if (success)
			{
				return newRendition;
			}
			else
			{
				Renditions.Remove(newRendition);
				return null;
			}
		}
	}
}
