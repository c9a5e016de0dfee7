/*
 * Maps one featured-image row to typed properties, where each DatabaseBacking index is the column
 * LoadFrom reads: UniqueID 0, AlbumID 1, LocalID 2, ServiceID 3 and Ordinal 4. Setters raise
 * change notifications only on real changes, while LoadFrom writes the fields directly and then
 * calls OnLoad.
 */
using System;
using Meldatec.Backend;
using System.Data;

namespace Meldatec.ObjectModel.Implementations
{
	[System.Serializable]
	public class LocalFeaturedImageImpl : LocalFeaturedImage
	{
		private long _AlbumID;		
		private long? _LocalID;		
		private int _Ordinal;		
		private long _UniqueID;		
		private long? _ServiceID;		

		public LocalFeaturedImageImpl()
		{
		}
		public LocalFeaturedImageImpl(DataCache dataCache)
		{
			this.DataCache = dataCache;
		}

		[DatabaseBacking(1,typeof (long))]
		public override long AlbumID
		{
			get { return _AlbumID; }
			set
			{
				if (_AlbumID == value) return;
				long old = _AlbumID;
				this._AlbumID = value;
				RaisePropertyChanged("AlbumID", old, value, false);
			}
		}

		[DatabaseBacking(2,typeof (long))]
		public override long? LocalID
		{
			get { return _LocalID; }
			set
			{
				// Nullable equality treats two nulls as equal and a null against a value as
				// different, so changing null to 5 raises a notification but assigning null to
				// null does not.
				if (_LocalID == value) return;
				var old = _LocalID;
				this._LocalID = value;
				RaisePropertyChanged("LocalID", old, value, false);
			}
		}

		[DatabaseBacking(4,typeof (int))]
		public override int Ordinal
		{
			get { return _Ordinal; }
			set
			{
				if (_Ordinal == value) return;
				int old = _Ordinal;
				this._Ordinal = value;
				RaisePropertyChanged("Ordinal", old, value, false);
			}
		}

		[DatabaseBacking(0,typeof (long))]
		public override long UniqueID
		{
			get { return _UniqueID; }
			set
			{
				if (_UniqueID == value) return;
				long old = _UniqueID;
				this._UniqueID = value;
				RaisePropertyChanged("UniqueID", old, value, false);
			}
		}

		[DatabaseBacking(3,typeof (long))]
		public override long? ServiceID
		{
			get { return _ServiceID; }
			set
			{
				if (_ServiceID == value) return;
				var old = _ServiceID;
				this._ServiceID = value;
				RaisePropertyChanged("ServiceID", old, value, false);
			}
		}

		/// <summary>
		/// Reading the columns out of index order is harmless because each call names its column.
		/// Only columns 2 and 3 are checked for DB null, which matches the two nullable properties.
		/// </summary>
		public override bool LoadFrom(IDataReader reader)
		{
			_AlbumID = (reader.GetInt64(1));
			_LocalID = (reader.IsDBNull(2) ? null : reader.GetInt64(2) as Int64?);
			_Ordinal = (reader.GetInt32(4));
			_UniqueID = (reader.GetInt64(0));
			_ServiceID = (reader.IsDBNull(3) ? null : reader.GetInt64(3) as Int64?);
			OnLoad();
			return true;
		}

		public override bool ReadRelations(DataConnection dc, int maxDepth)
		{
			if (maxDepth <= 0) return true;
			OnReadRelations(dc);
			return true;
		}
	}
}
