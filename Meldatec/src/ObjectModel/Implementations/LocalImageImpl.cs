/*
 * Holds one image in memory and moves it between three forms: a service ImageInfo, a database row,
 * and properties that report changes. The ImageInfo constructor takes the service fields and
 * ConvertTo writes them back, while the local keys, PendingImport and the GPS position come only
 * from the row read by LoadFrom. Each setter raises a change with the old and the new value only
 * when the value really changes. The constructors and LoadFrom fill the fields directly, so they
 * raise no changes. ReadRelations loads the renditions through DataCache, so a DataCache has to be
 * set first, either by a constructor or by ConvertTo.
 */
using System;
using System.Collections.Generic;
using Meldatec.Backend;
using Meldatec.MediaService;

namespace Meldatec.ObjectModel.Implementations
{
	/// <summary>
	/// An image row of the Images table; each DatabaseBacking number is the column ordinal that
	/// LoadFrom reads. Renditions are its children, keyed by ImageID.
	/// </summary>
	[Serializable]
	public class LocalImageImpl : LocalImage
	{
		/// <summary>
		/// Leaves DataCache unset. Set it before ReadRelations is called, because that method
		/// fetches renditions through DataCache.
		/// </summary>
		public LocalImageImpl() { }
		public LocalImageImpl(DataCache dataCache)
		{
			DataCache = dataCache;
		}
		/// <summary>
		/// AlbumID and SectionID are local keys, and UniqueID, PendingImport and the GPS position are
		/// local too; the caller sets them.
		/// </summary>
		public LocalImageImpl(DataCache dataCache, ImageInfo source)
		{
			DataCache = dataCache;
			// Fields are assigned directly rather than through the properties, so building an
			// object from the service raises no property changes.
			_ServiceID = source.image_id;
			_UploadDate = source.upload_date;
			_ImageDate = source.image_date;
			_OriginalWidth = source.original_width;
			_OriginalHeight = source.original_height;
			_OriginalFilename = source.original_filename;
			_OriginalFileSize = source.original_filesize;
			_OriginalHash = source.original_hash;
			_ErrorFlag = source.error_flag;
			_Hide = source.hide;
			_Caption = source.caption;
			_IsVideo = source.is_video;
			_VideoDuration = source.video_duration;
			_VideoAspectRatio = source.video_aspect_ratio;
			_VideoOrientation = source.video_orientation;
			_DeletedDate = source.deleted_date;
			_Version = source.version;
		}

		private long _UniqueID;
		[DatabaseBacking(0, typeof(long))]
		public override long UniqueID
		{
			get
			{
				return this._UniqueID;
			}
			set
			{
				// Setting a value equal to the current one returns here and raises nothing. The
				// old value is kept before the field is overwritten, so handlers receive both
				// values. Every setter in this class follows the same steps.
				if (this._UniqueID == value)
					return;
				long oldValue = this._UniqueID;
				this._UniqueID = value;
				this.RaisePropertyChanged("UniqueID", oldValue, value, false);
			}
		}

		/// <summary>
		/// Null when column 1 is NULL. ConvertTo then leaves image_id at its default.
		/// </summary>
		private long? _ServiceID;
		[DatabaseBacking(1, typeof(long))]
		public override long? ServiceID
		{
			get
			{
				return this._ServiceID;
			}
			set
			{
				// Comparing nullable values treats null against null as equal. Setting null to 5
				// raises a change with old value null and new value 5.
				if (this._ServiceID == value)
					return;
				long? oldValue = this._ServiceID;
				this._ServiceID = value;
				this.RaisePropertyChanged("ServiceID", oldValue, value, false);
			}
		}

		private long _AlbumID;
		[DatabaseBacking(2, typeof(long))]
		public override long AlbumID
		{
			get
			{
				return this._AlbumID;
			}
			set
			{
				if (this._AlbumID == value)
					return;
				long oldValue = this._AlbumID;
				this._AlbumID = value;
				this.RaisePropertyChanged("AlbumID", oldValue, value, false);
			}
		}

		private long _SectionID;
		[DatabaseBacking(3, typeof(long))]
		public override long SectionID
		{
			get
			{
				return this._SectionID;
			}
			set
			{
				if (this._SectionID == value)
					return;
				long oldValue = this._SectionID;
				this._SectionID = value;
				this.RaisePropertyChanged("SectionID", oldValue, value, false);
			}
		}

		private DateTime _UploadDate;
		[DatabaseBacking(4, typeof(DateTime))]
		public override DateTime UploadDate
		{
			get
			{
				return this._UploadDate;
			}
			set
			{
				if (this._UploadDate == value)
					return;
				DateTime oldValue = this._UploadDate;
				this._UploadDate = value;
				this.RaisePropertyChanged("UploadDate", oldValue, value, false);
			}
		}

		/// <summary>
		/// The backing type is DateTime although the property is nullable. A NULL in column 5
		/// becomes null in LoadFrom.
		/// </summary>
		private DateTime? _ImageDate;
		[DatabaseBacking(5, typeof(DateTime))]
		public override DateTime? ImageDate
		{
			get
			{
				return this._ImageDate;
			}
			set
			{
				if (this._ImageDate == value)
					return;
				DateTime? oldValue = this._ImageDate;
				this._ImageDate = value;
				this.RaisePropertyChanged("ImageDate", oldValue, value, false);
			}
		}

		private int _OriginalWidth;
		[DatabaseBacking(6, typeof(int))]
		public override int OriginalWidth
		{
			get
			{
				return this._OriginalWidth;
			}
			set
			{
				if (this._OriginalWidth == value)
					return;
				int oldValue = this._OriginalWidth;
				this._OriginalWidth = value;
				this.RaisePropertyChanged("OriginalWidth", oldValue, value, false);
			}
		}

		private int _OriginalHeight;
		[DatabaseBacking(7, typeof(int))]
		public override int OriginalHeight
		{
			get
			{
				return this._OriginalHeight;
			}
			set
			{
				if (this._OriginalHeight == value)
					return;
				int oldValue = this._OriginalHeight;
				this._OriginalHeight = value;
				this.RaisePropertyChanged("OriginalHeight", oldValue, value, false);
			}
		}

		private string _OriginalFilename;
		[DatabaseBacking(8, typeof(string))]
		public override string OriginalFilename
		{
			get
			{
				return this._OriginalFilename;
			}
			set
			{
				// String == compares text, so assigning an equal string held in a different object
				// raises nothing.
				if (this._OriginalFilename == value)
					return;
				string oldValue = this._OriginalFilename;
				this._OriginalFilename = value;
				this.RaisePropertyChanged("OriginalFilename", oldValue, value, false);
			}
		}

		private long _OriginalFileSize;
		[DatabaseBacking(9, typeof(long))]
		public override long OriginalFileSize
		{
			get
			{
				return this._OriginalFileSize;
			}
			set
			{
				if (this._OriginalFileSize == value)
					return;
				long oldValue = this._OriginalFileSize;
				this._OriginalFileSize = value;
				this.RaisePropertyChanged("OriginalFileSize", oldValue, value, false);
			}
		}

		private string _OriginalHash;
		[DatabaseBacking(10, typeof(string))]
		public override string OriginalHash
		{
			get
			{
				return this._OriginalHash;
			}
			set
			{
				if (this._OriginalHash == value)
					return;
				string oldValue = this._OriginalHash;
				this._OriginalHash = value;
				this.RaisePropertyChanged("OriginalHash", oldValue, value, false);
			}
		}

		private int _ErrorFlag;
		[DatabaseBacking(11, typeof(int))]
		public override int ErrorFlag
		{
			get
			{
				return this._ErrorFlag;
			}
			set
			{
				if (this._ErrorFlag == value)
					return;
				int oldValue = this._ErrorFlag;
				this._ErrorFlag = value;
				this.RaisePropertyChanged("ErrorFlag", oldValue, value, false);
			}
		}

		private bool _Hide;
		[DatabaseBacking(12, typeof(bool))]
		public override bool Hide
		{
			get
			{
				return this._Hide;
			}
			set
			{
				if (this._Hide == value)
					return;
				bool oldValue = this._Hide;
				this._Hide = value;
				this.RaisePropertyChanged("Hide", oldValue, value, false);
			}
		}

		private string _Caption;
		[DatabaseBacking(13, typeof(string))]
		public override string Caption
		{
			get
			{
				return this._Caption;
			}
			set
			{
				if (this._Caption == value)
					return;
				string oldValue = this._Caption;
				this._Caption = value;
				this.RaisePropertyChanged("Caption", oldValue, value, false);
			}
		}

		private bool _IsVideo;
		[DatabaseBacking(14, typeof(bool))]
		public override bool IsVideo
		{
			get
			{
				return this._IsVideo;
			}
			set
			{
				if (this._IsVideo == value)
					return;
				bool oldValue = this._IsVideo;
				this._IsVideo = value;
				this.RaisePropertyChanged("IsVideo", oldValue, value, false);
			}
		}

		private double _VideoDuration;
		[DatabaseBacking(15, typeof(double))]
		public override double VideoDuration
		{
			get
			{
				return this._VideoDuration;
			}
			set
			{
				// A NaN never equals itself, so setting NaN over NaN still raises a change each
				// time.
				if (this._VideoDuration == value)
					return;
				double oldValue = this._VideoDuration;
				this._VideoDuration = value;
				this.RaisePropertyChanged("VideoDuration", oldValue, value, false);
			}
		}

		private double _VideoAspectRatio;
		[DatabaseBacking(16, typeof(double))]
		public override double VideoAspectRatio
		{
			get
			{
				return this._VideoAspectRatio;
			}
			set
			{
				if (this._VideoAspectRatio == value)
					return;
				double oldValue = this._VideoAspectRatio;
				this._VideoAspectRatio = value;
				this.RaisePropertyChanged("VideoAspectRatio", oldValue, value, false);
			}
		}

		private int _VideoOrientation;
		[DatabaseBacking(17, typeof(int))]
		public override int VideoOrientation
		{
			get
			{
				return this._VideoOrientation;
			}
			set
			{
				if (this._VideoOrientation == value)
					return;
				int oldValue = this._VideoOrientation;
				this._VideoOrientation = value;
				this.RaisePropertyChanged("VideoOrientation", oldValue, value, false);
			}
		}

		private DateTime? _DeletedDate;
		[DatabaseBacking(18, typeof(DateTime))]
		public override DateTime? DeletedDate
		{
			get
			{
				return this._DeletedDate;
			}
			set
			{
				if (this._DeletedDate == value)
					return;
				DateTime? oldValue = this._DeletedDate;
				this._DeletedDate = value;
				this.RaisePropertyChanged("DeletedDate", oldValue, value, false);
			}
		}

		private int _Version;
		[DatabaseBacking(19, typeof(int))]
		public override int Version
		{
			get
			{
				return this._Version;
			}
			set
			{
				if (this._Version == value)
					return;
				int oldValue = this._Version;
				this._Version = value;
				this.RaisePropertyChanged("Version", oldValue, value, false);
			}
		}

		/// <summary>
		/// Local only: the ImageInfo constructor never sets it and ConvertTo never sends it, so it
		/// comes from column 20 or from the caller.
		/// </summary>
		private bool _PendingImport;
		[DatabaseBacking(20, typeof(bool))]
		public override bool PendingImport
		{
			get
			{
				return this._PendingImport;
			}
			set
			{
				if (this._PendingImport == value)
					return;
				bool oldValue = this._PendingImport;
				this._PendingImport = value;
				this.RaisePropertyChanged("PendingImport", oldValue, value, false);
			}
		}

		/// <summary>
		/// Latitude and Longitude are filled only by LoadFrom or the setters. They stay 0 on an
		/// object built from ImageInfo and are not sent by ConvertTo.
		/// </summary>
		private double _Latitude;
		[DatabaseBacking(21, typeof(double))]
		public override double Latitude
		{
			get
			{
				return this._Latitude;
			}
			set
			{
				if (this._Latitude == value)
					return;
				double oldValue = this._Latitude;
				this._Latitude = value;
				this.RaisePropertyChanged("Latitude", oldValue, value, false);
			}
		}

		private double _Longitude;
		[DatabaseBacking(22, typeof(double))]
		public override double Longitude
		{
			get
			{
				return this._Longitude;
			}
			set
			{
				if (this._Longitude == value)
					return;
				double oldValue = this._Longitude;
				this._Longitude = value;
				this.RaisePropertyChanged("Longitude", oldValue, value, false);
			}
		}

		/// <summary>
		/// Both accessors go through Version, so setting InternalVersion raises a change named
		/// "Version" and never one named "InternalVersion".
		/// </summary>
		public override int InternalVersion
		{
			get { return Version; }
			set { Version = value; }
		}

		/// <summary>
		/// Renditions, album and section are not filled in; an image not yet on the service leaves
		/// image_id at its default.
		/// </summary>
		public override ImageInfo ConvertTo(DataCache dataCache)
		{
			// As a side effect, this replaces any DataCache set earlier with the one passed in.
			DataCache = dataCache;
			var result = new ImageInfo();
			// A null ServiceID leaves image_id at its default instead of failing on .Value.
			if (_ServiceID.HasValue) result.image_id = _ServiceID.Value;
			result.upload_date = _UploadDate;
			result.image_date = _ImageDate;
			result.original_width = _OriginalWidth;
			result.original_height = _OriginalHeight;
			result.original_filename = _OriginalFilename;
			result.original_filesize = _OriginalFileSize;
			result.original_hash = _OriginalHash;
			result.error_flag = _ErrorFlag;
			result.hide = _Hide;
			result.caption = _Caption;
			result.is_video = _IsVideo;
			result.video_duration = _VideoDuration;
			result.video_aspect_ratio = _VideoAspectRatio;
			result.video_orientation = _VideoOrientation;
			result.deleted_date = _DeletedDate;
			result.version = _Version;
			return result;
		}

		public override bool LoadFrom(System.Data.IDataReader reader)
		{
			// Columns are read by position 0 to 22 in the DatabaseBacking order, so the query must
			// return them in exactly that order. Only columns 1, 5, 8, 10, 13 and 18 are checked
			// for NULL; the others are read as they are.
			_UniqueID = reader.GetInt64(0);
			_ServiceID = reader.IsDBNull(1) ? (long?)null : reader.GetInt64(1);
			_AlbumID = reader.GetInt64(2);
			_SectionID = reader.GetInt64(3);
			_UploadDate = reader.GetDateTime(4);
			_ImageDate = reader.IsDBNull(5) ? (DateTime?)null : reader.GetDateTime(5);
			_OriginalWidth = reader.GetInt32(6);
			_OriginalHeight = reader.GetInt32(7);
			// Text columns are read with GetValue and cast, so a non-NULL value that is not a
			// string fails the cast.
			_OriginalFilename = reader.IsDBNull(8) ? null : (string)reader.GetValue(8);
			_OriginalFileSize = reader.GetInt64(9);
			_OriginalHash = reader.IsDBNull(10) ? null : (string)reader.GetValue(10);
			_ErrorFlag = reader.GetInt32(11);
			_Hide = reader.GetBoolean(12);
			_Caption = reader.IsDBNull(13) ? null : (string)reader.GetValue(13);
			_IsVideo = reader.GetBoolean(14);
			_VideoDuration = reader.GetDouble(15);
			_VideoAspectRatio = reader.GetDouble(16);
			_VideoOrientation = reader.GetInt32(17);
			_DeletedDate = reader.IsDBNull(18) ? (DateTime?)null : reader.GetDateTime(18);
			_Version = reader.GetInt32(19);
			_PendingImport = reader.GetBoolean(20);
			_Latitude = reader.GetDouble(21);
			_Longitude = reader.GetDouble(22);
			// Runs only after every field is set, so OnLoad sees the whole row.
			OnLoad();
			// Always returns true; a bad row shows up as an exception from the reader instead.
			return true;
		}

		/// <summary>
		/// Renditions are replaced only when ChildFillDepth is zero or less.
		/// </summary>
		public override bool ReadRelations(DataConnection dc, int maxDepth)
		{
			// A depth of zero or less stops here, before the renditions are read and before
			// OnReadRelations runs.
			if (maxDepth <= 0)
				return true;
			// Renditions whose ImageID equals PrimaryKey are fetched one level shallower: maxDepth
			// 2 fetches them with depth 1.
			List<LocalImageRendition> tempChildren = DataCache.GetObjects<LocalImageRendition>(dc, "ImageID", PrimaryKey, maxDepth - 1);
			// The query above runs even when ChildFillDepth is positive, but its result is then
			// dropped. OnReadRelations runs in both cases.
			if (ChildFillDepth <= 0)
				_Renditions.ClearAndAdd(tempChildren);
			OnReadRelations(dc);
			return true;
		}
	}
}
