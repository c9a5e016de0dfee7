/*
 * Links one album to one group together with an owner id. It converts to and from
 * GroupAlbumMembership and loads from three reader columns, and it has no child relations to
 * follow.
 */
#region Using

using System;
using Meldatec.Backend;
using Meldatec.MediaService;

#endregion

namespace Meldatec.ObjectModel.Implementations
{
	[Serializable]
	public class ServiceGroupAlbumImpl : ServiceGroupAlbum
	{
		public ServiceGroupAlbumImpl() { }
		public ServiceGroupAlbumImpl(DataCache dataCache)
		{
			DataCache = dataCache;
		}
		public ServiceGroupAlbumImpl(DataCache dataCache, GroupAlbumMembership source)
		{
			DataCache = dataCache;
			_GroupID = source.group_id;
			_OwnerID = source.owner_uid;
			_AlbumID = source.album_id;
		}
		
		private long _GroupID;
		[DatabaseBacking(0, typeof(long))]
		public override long GroupID
		{
			get
			{
				return this._GroupID;
			}
			set
			{
				if (this._GroupID == value)
					return;
				long oldValue = this._GroupID;
				this._GroupID = value;
				this.RaisePropertyChanged("GroupID", oldValue, value, false);
			}
		}

		private long _OwnerID;
		/// <summary>
		/// Column order differs from declaration order: OwnerID is index 2 and AlbumID is index 1.
		/// LoadFrom reads each by its attribute index.
		/// </summary>
		[DatabaseBacking(2, typeof(long))]
		public override long OwnerID
		{
			get
			{
				return this._OwnerID;
			}
			set
			{
				if (this._OwnerID == value)
					return;
				long oldValue = this._OwnerID;
				this._OwnerID = value;
				this.RaisePropertyChanged("OwnerID", oldValue, value, false);
			}
		}

		private long _AlbumID;
		[DatabaseBacking(1, typeof(long))]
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

		public override GroupAlbumMembership ConvertTo(DataCache dataCache)
		{
			DataCache = dataCache;
			var result = new GroupAlbumMembership();
			result.group_id = _GroupID;
			result.owner_uid = _OwnerID;
			result.album_id = _AlbumID;
			return result;
		}
		/// <summary>
		/// Assigns the fields without raising events, reading column 0 for the group, 2 for the
		/// owner and 1 for the album, then calls OnLoad.
		/// </summary>
		public override bool LoadFrom(System.Data.IDataReader reader)
		{
			_GroupID = reader.GetInt64(0);
			_OwnerID = reader.GetInt64(2);
			_AlbumID = reader.GetInt64(1);
			OnLoad();
			return true;
		}
		/// <summary>
		/// There are no relations to load; past the depth check only the hook runs.
		/// </summary>
		public override bool ReadRelations(DataConnection dc, int maxDepth)
		{
			if (maxDepth <= 0)
				return true;
			OnReadRelations(dc);
			return true;
		}
	}
}
