/*
 * Defines service-side groups cached in the Groups table and keyed by their service id. Each group
 * has two lazily loaded child collections: link rows to albums in GroupAlbums and link rows to
 * members in GroupMembers. Both collections are filled through the same FillChildren call at depth
 * 1. Evicting a group from the memory cache cascades to its children only when they were loaded,
 * and the link rows evict nothing themselves.
 */
namespace Meldatec.ObjectModel
{
    using System;
    using Meldatec.Backend;
    using Meldatec.Collections;
    using Meldatec.MediaService;

    [DatabaseBacked, Table("Groups"), ServiceReferenceMapping("group_id"), Serializable]
    public abstract class ServiceGroup : ServiceObject
    {
        [ChildRelation("GroupID")]
        public SynchronizedObservableCollection<ServiceGroupAlbum> Albums
        {
            // Loads children only for a group with a nonzero ServiceID whose ChildFillDepth is 0.
            // The fill is keyed by ServiceID because ServiceObject uses that as the primary key.
            get
            {
                if (ServiceID != 0 && ChildFillDepth == 0)
                    FillChildren((long?)ServiceID, 1);
                return _Albums; ;
            }
        }
        [NonSerialized]
        protected SynchronizedObservableCollection<ServiceGroupAlbum> _Albums = new SynchronizedObservableCollection<ServiceGroupAlbum>();

        [ChildRelation("GroupID")]
        public SynchronizedObservableCollection<ServiceGroupMember> Members
        {
            // This checks the same ChildFillDepth as Albums, so the Members getter does not fill
            // again once ChildFillDepth is above 0.
            get
            {
                if (ServiceID != 0 && ChildFillDepth == 0)
                    FillChildren((long?)ServiceID, 1);
                return _Members; ;
            }
        }
        [NonSerialized]
        protected SynchronizedObservableCollection<ServiceGroupMember> _Members = new SynchronizedObservableCollection<ServiceGroupMember>();

        [ServiceMapping("name")]
        public abstract string Name { get; set; }

        [ServiceMapping("descr")]
        public abstract string Description { get; set; }

        [ServiceMapping("owner_uid")]
        public abstract long OwnerID { get; set; }

        [ServiceMapping("members_invite")]
        public abstract bool CanMembersInvite { get; set; }

        [ServiceMapping("members_add_content")]
        public abstract bool CanMembersAddContent { get; set; }

        [ServiceMapping("user_created")]
        public abstract bool UserCreated { get; set; }

        public abstract bool IsAdmin { get; set; }

        [ServiceMapping("version")]
        public abstract int Version { get; set; }

        public abstract Meldatec.MediaService.Group ConvertTo(DataCache dataCache);

        public override void RemoveFromMemoryCache()
        {
            // Children are walked only if already loaded, so eviction never triggers FillChildren.
            // The group itself is then removed by ServiceID.
            if (ChildFillDepth >= 1)
            {
                foreach (ServiceGroupAlbum album in Albums)
                    album.RemoveFromMemoryCache();

                foreach (ServiceGroupMember member in Members)
                    member.RemoveFromMemoryCache();
            }
            DataCache.RemoveFromMemoryCache<ServiceGroup>(ServiceID);
        }
    }

    /// <summary>
    /// One row per album shared into a group. Its GroupID is the column that the Albums
    /// ChildRelation matches.
    /// </summary>
    [DatabaseBacked, Table("GroupAlbums"), Serializable]
    public abstract class ServiceGroupAlbum : BaseObject
    {
        [ServiceMapping("group_id")]
        public abstract long GroupID { get; set; }

        [ServiceMapping("owner_uid")]
        public abstract long OwnerID { get; set; }

        [ServiceMapping("album_id")]
        public abstract long AlbumID { get; set; }

        public abstract GroupAlbumMembership ConvertTo(DataCache dataCache);

        /// <summary>
        /// Does nothing, so these rows are dropped only through the parent group's eviction walk,
        /// which also calls this.
        /// </summary>
        public override void RemoveFromMemoryCache()
        { }
    }

    /// <summary>
    /// One row per user in a group. IsAdmin here is the member's own admin flag, separate from the
    /// group's IsAdmin.
    /// </summary>
    [DatabaseBacked, Table("GroupMembers"), Serializable]
    public abstract class ServiceGroupMember : BaseObject
    {
        [ServiceMapping("group_id")]
        public abstract long GroupID { get; set; }

        [ServiceMapping("uid")]
        public abstract long UserID { get; set; }

        [ServiceMapping("admin")]
        public abstract bool IsAdmin { get; set; }

        [ServiceMapping("join_date")]
        public abstract DateTime JoinDate { get; set; }

        public abstract GroupUserMembership ConvertTo(DataCache dataCache);

        public override void RemoveFromMemoryCache()
        { }
    }
}
