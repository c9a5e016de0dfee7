/*
 * Holds the per-user root of the local object model, keyed by UserID. It carries account, website
 * and profile data, plus the user's albums, groups, audio clips, styles and featured images as
 * child collections. Lookups scan these collections linearly and return the first match or null.
 * Special albums and groups are found through IDs in UserGlobal and cached once found. Storage use
 * is the service figure plus two local deltas, which change only through the pending-space methods
 * committing via an UpdateContext.
 */
namespace Meldatec.ObjectModel
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlServerCe;

	using Meldatec.Backend;
	using Meldatec.Collections;
	using Meldatec.MediaService;


	[DatabaseBacked]
	[PrimaryKey("UserID")]
	[Singleton]
	[Table("LocalRoot")]
	public abstract class LocalRoot : BaseObject
	{
		public abstract long UserID {get; set;}
		public abstract int AudioVersion {get;  set;}
		public abstract int StyleVersion {get;  set;}
		public abstract int SettingsVersion {get;  set;}
		public abstract int InvitationVersion {get;  set;}
		public abstract long ServiceSpaceUsed {get;  set;}
		public abstract long PendingSpaceDelta {get;  set;}
		public abstract long CompletedSpaceDelta {get;  set;}

		/// <summary>
		/// All child data fields are NonSerialized; the single-object properties below have
		/// setters, while the collections are exposed read-only.
		/// </summary>
		[NonSerialized]
		protected ServiceUserGlobal _UserGlobal = null;

		[NonSerialized]
		protected ServiceUserAccountInfo _AccountInfo = null;

		[NonSerialized]
		protected ServiceUserBillingInfo _BillingInfo = null;

		[NonSerialized]
		protected ServiceUserWebsiteInfo _WebsiteInfo = null;

		[NonSerialized]
		protected ServicePublicProfile _PublicProfile = null;

		[NonSerialized]
		protected SynchronizedObservableCollection<LocalFeaturedImage> _FeaturedImages = new SynchronizedObservableCollection<LocalFeaturedImage>();

		[NonSerialized]
		protected SynchronizedObservableCollection<ServicePublicProfile> _PublicProfiles = new SynchronizedObservableCollection<ServicePublicProfile>();

		[NonSerialized]
		protected SynchronizedObservableCollection<ServiceGroup> _Groups = new SynchronizedObservableCollection<ServiceGroup>();

		[NonSerialized]
		protected SynchronizedObservableCollection<LocalAlbum> _Albums = new SynchronizedObservableCollection<LocalAlbum>();

		[NonSerialized]
		protected SynchronizedObservableCollection<LocalAudioClip> _AudioClips = new SynchronizedObservableCollection<LocalAudioClip>();

		[NonSerialized]
		protected SynchronizedObservableCollection<ServiceStyle> _Styles = new SynchronizedObservableCollection<ServiceStyle>();

		/// <summary>
		/// Example: 1000 used on the service, 200 pending and 50 completed report 1250.
		/// </summary>
		public long TotalSpaceUsed
		{
			get
			{
				return (ServiceSpaceUsed + PendingSpaceDelta + CompletedSpaceDelta);
			}
		}

		[ChildRelation("UserID")]
		public ServiceUserGlobal UserGlobal
		{
			get
			{
				return _UserGlobal;
			}
			set
			{
				_UserGlobal = value;
			}
		}

		[ChildRelation("UserID")]
		public ServiceUserAccountInfo AccountInfo
		{
			get
			{
				return _AccountInfo;
			}
			set
			{
				_AccountInfo = value;
			}
		}

		[ChildRelation("UserID")]
		public ServiceUserBillingInfo BillingInfo
		{
			get
			{
				return _BillingInfo;
			}
			set
			{
				_BillingInfo = value;
			}
		}

		[ChildRelation("UserID")]
		public ServiceUserWebsiteInfo WebsiteInfo
		{
			get
			{
				return _WebsiteInfo;
			}
			set
			{
				_WebsiteInfo = value;
			}
		}

		[ChildRelation("ServiceID")]
		public ServicePublicProfile PublicProfile
		{
			get
			{
				return _PublicProfile;
			}
			set
			{
				_PublicProfile = value;
			}
		}

		[ChildRelation]
		public SynchronizedObservableCollection<LocalFeaturedImage> FeaturedImages
		{
			get
			{
				return _FeaturedImages;
			}
		}

		[ChildRelation]
		public SynchronizedObservableCollection<ServicePublicProfile> PublicProfiles
		{
			get
			{
				return _PublicProfiles;
			}
		}

		[ChildRelation]
		public SynchronizedObservableCollection<ServiceGroup> Groups
		{
			get
			{
				return _Groups;
			}
		}

		[ChildRelation]
		[QueryOptimization(QueryOptimizationType.BatchInnerChild, InnerName = "Sections")]
		[QueryOptimization(QueryOptimizationType.BatchInnerArray, InnerName = "Groups")]
		public SynchronizedObservableCollection<LocalAlbum> Albums
		{
			get
			{
				return _Albums;
			}
		}

		[ChildRelation]
		public SynchronizedObservableCollection<LocalAudioClip> AudioClips
		{
			get
			{
				return _AudioClips;
			}
		}

		[ChildRelation]
		public SynchronizedObservableCollection<ServiceStyle> Styles
		{
			get
			{
				return _Styles;
			}
		}

		public override void RemoveFromMemoryCache()
		{
			DataCache.RemoveFromMemoryCache<LocalRoot>();
		}

		public override long PrimaryKey
		{
			get
			{
				return UserID;
			}
			set
			{
				UserID = value;
			}
		}

		/// <summary>
		/// Counts albums of the given type, giving 0 when there are none.
		/// </summary>
		public int GetAlbumCount(AlbumType albumType)
		{
			int count = 0;

			foreach (LocalAlbum album in Albums)
			{
				if (album.AlbumType == albumType)
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Matches the local UniqueID, not the ServiceID.
		/// </summary>
		public LocalAlbum GetAlbum(long albumId)
		{
			foreach (LocalAlbum album in Albums)
			{
				if (album.UniqueID == albumId)
				{
					return album;
				}
			}
			return null;
		}

		/// <summary>
		/// Settings come from WebsiteInfo when present. Without it, the comparer sorts in reverse
		/// within each year, doesn't put timeless albums first and gets no recycle-bin ID. _Albums
		/// is sorted in place.
		/// </summary>
		public void SortAlbums()
		{
			AlbumComparer comparer = new AlbumComparer(false);
			ServiceUserWebsiteInfo data = WebsiteInfo;
			if (data != null)
			{
				comparer.ReverseWithinYear = data.ReverseChronological;
				// A recycle album that cannot be resolved is passed as ID 0.
				comparer.RecycleBinAlbumID = (RecycleAlbum != null ? RecycleAlbum.UniqueID : 0);
				comparer.TimelessFirst = data.TimelessFirst;
			}
			else
			{
				comparer.ReverseWithinYear = true;
				comparer.TimelessFirst = false;
			}

			_Albums.Sort(comparer);
		}

		public void Invalidate(LocalAlbum album)
		{
			_Albums.Invalidate(album);
		}

		[NonSerialized]
		[Ignore]
		private LocalAlbum _recycleAlbum = null;

		/// <summary>
		/// Resolved by matching an album's ServiceID against UserGlobal.RecycleBinID, skipping
		/// albums with no ServiceID. Only a hit is cached, and once cached it is returned without
		/// checking UserGlobal again.
		/// </summary>
		public LocalAlbum RecycleAlbum
		{
			get
			{
				if (_recycleAlbum == null)
				{
					if (UserGlobal == null) { return null; }
					long albumId = UserGlobal.RecycleBinID;

					foreach (LocalAlbum album in _Albums)
					{
						if (album.ServiceID != null)
						{
							if (album.ServiceID.Value == albumId)
							{
								_recycleAlbum = album;
								return album;
							}
						}
					}
					return null;
				}
				return _recycleAlbum;
			}
		}

		[NonSerialized]
		[Ignore]
		private LocalAlbum _profileAlbum = null;

		/// <summary>
		/// Same lookup and caching as RecycleAlbum, using UserGlobal.ProfileAlbumID.
		/// </summary>
		public LocalAlbum ProfileAlbum
		{
			get
			{
				if (_profileAlbum == null)
				{
					if (UserGlobal == null) { return null; }
					long albumId = UserGlobal.ProfileAlbumID;

					foreach (LocalAlbum album in _Albums)
					{
						if (album.ServiceID != null)
						{
							if (album.ServiceID.Value == albumId)
							{
								_profileAlbum = album;
								return album;
							}
						}
					}
					return null;
				}
				return _profileAlbum;
			}
		}

		[NonSerialized]
		private ServiceGroup _familyGroup = null;

		/// <summary>
		/// UserGlobal is checked before the cache, so a null UserGlobal hides even a cached group.
		/// A group not found in Groups is not cached and is searched again on the next read.
		/// FriendGroup, PrivateGroup and PublicGroup follow the same pattern.
		/// </summary>
		public ServiceGroup FamilyGroup
		{
			get
			{
				if (UserGlobal == null) { return null; }
				if (_familyGroup == null)
				{
					_familyGroup = GetGroup(UserGlobal.FamilyGroupID);
				}
				return _familyGroup;
			}
		}

		[NonSerialized]
		private ServiceGroup _friendGroup = null;

		public ServiceGroup FriendGroup
		{
			get
			{
				if (UserGlobal == null) { return null; }
				if (_friendGroup == null)
				{
					_friendGroup = GetGroup(UserGlobal.FriendGroupID);
				}
				return _friendGroup;
			}
		}

		[NonSerialized]
		private ServiceGroup _privateGroup = null;

		public ServiceGroup PrivateGroup
		{
			get
			{
				if (UserGlobal == null) { return null; }
				if (_privateGroup == null)
				{
					_privateGroup = GetGroup(UserGlobal.PrivateGroupID);
				}
				return _privateGroup;
			}
		}

		[NonSerialized]
		private ServiceGroup _publicGroup = null;

		public ServiceGroup PublicGroup
		{
			get
			{
				if (UserGlobal == null) { return null; }
				if (_publicGroup == null)
				{
					_publicGroup = GetGroup(UserGlobal.PublicGroupID);
				}
				return _publicGroup;
			}
		}

		/// <summary>
		/// Builds a new list on every read, holding only groups with UserCreated set.
		/// </summary>
		public List<ServiceGroup> UserGroups
		{
			get
			{
				List<ServiceGroup> list = new List<ServiceGroup>();
				foreach (ServiceGroup group in Groups)
				{
					if (group.UserCreated)
					{
						list.Add(group);
					}
				}
				return list;
			}
		}

		/// <summary>
		/// Matches on the group's ServiceID, not a local ID.
		/// </summary>
		public ServiceGroup GetGroup(long groupId)
		{
			foreach (ServiceGroup group in Groups)
			{
				if (group.ServiceID == groupId)
				{
					return group;
				}
			}
			return null;
		}

		public ServicePublicProfile GetPublicProfile(long userId)
		{
			foreach (ServicePublicProfile publicProfile in PublicProfiles)
			{
				if (publicProfile.UserID == userId)
				{
					return publicProfile;
				}
			}
			return null;
		}

		/// <summary>
		/// Maps a service clip ID to the local UniqueID. The ServiceID null check keeps clips
		/// without a ServiceID from matching a service ID of 0 through the ?? fallback.
		/// </summary>
		public long? TranslateAudioClipID(long? serviceClipId)
		{
			if (serviceClipId == null) { return null; }
			foreach (LocalAudioClip clip in AudioClips)
			{
				if ((clip.ServiceID ?? 0) == serviceClipId.Value && clip.ServiceID != null)
				{
					return clip.UniqueID;
				}
			}
			return null;
		}

		public LocalAudioClip GetAudioClip(long uniqueAudioClipId)
		{
			foreach (LocalAudioClip audioClip in AudioClips)
			{
				if (audioClip.UniqueID == uniqueAudioClipId)
				{
					return audioClip;
				}
			}
			return null;
		}

		/// <summary>
		/// Reverse of TranslateAudioClipID: null means either that no clip has that local ID or
		/// that the clip has no ServiceID.
		/// </summary>
		public long? GetAudioClipID(long uniqueAudioClipId)
		{
			foreach (LocalAudioClip audioClips in AudioClips)
			{
				if (audioClips.UniqueID == uniqueAudioClipId)
				{
					return audioClips.ServiceID;
				}
			}
			return null;
		}

		public void SortClips()
		{
			AudioClips.Sort(new AudioClipComparer());
		}

		/// <summary>
		/// Column and Invert are set on the comparer before AudioClips is sorted in place.
		/// </summary>
		public void SortClips(AudioClipSortColumn column, bool invert)
		{
			AudioClipComparer comparer = new AudioClipComparer();
			comparer.Column = column;
			comparer.Invert = invert;

			AudioClips.Sort(comparer);
		}

		public LocalFeaturedImage FindFeaturedImage(long uniqueImageId)
		{
			foreach (LocalFeaturedImage fi in _FeaturedImages)
			{
				// Entries with no LocalID never match ID 0.
				if ((fi.LocalID ?? 0) == uniqueImageId && fi.LocalID != null)
				{
					return fi;
				}
			}
			return null;
		}

		/// <summary>
		/// Matches on the style's ServiceID.
		/// </summary>
		public ServiceStyle GetStyle(long styleId)
		{
			foreach (ServiceStyle style in Styles)
			{
				if (style.ServiceID == styleId)
				{
					return style;
				}
			}
			return null;
		}

		/// <summary>
		/// Takes a connection from the thread context for this call and disposes it afterwards; the
		/// overload taking dc serves callers that already hold a connection.
		/// </summary>
		public void AddPendingSpace(long delta)
		{
			using (DataConnection dc = DataConnection.FromThreadContext(DataCache))
			{
				AddPendingSpace(dc, delta);
			}
		}

		/// <summary>
		/// The delta is applied inside an UpdateContext and committed through dc; a negative delta
		/// lowers pending space.
		/// </summary>
		public void AddPendingSpace(DataConnection dc, long delta)
		{
			using (UpdateContext context = new UpdateContext(this))
			{
				PendingSpaceDelta += delta;

				context.Commit<LocalRoot>(dc);
			}
		}

		public void CompletePendingSpace(long delta)
		{
			using (DataConnection dc = DataConnection.FromThreadContext(DataCache))
			{
				CompletePendingSpace(dc, delta);
			}
		}

		/// <summary>
		/// Moves delta from pending to completed in one commit, so TotalSpaceUsed stays the same;
		/// for example, pending 200 and completed 0 with a delta of 200 become pending 0 and
		/// completed 200.
		/// </summary>
		public void CompletePendingSpace(DataConnection dc, long delta)
		{
			using (UpdateContext context = new UpdateContext(this))
			{
				PendingSpaceDelta -= delta;
				CompletedSpaceDelta += delta;

				context.Commit<LocalRoot>(dc);
			}
		}
	}
}
