/*
 * Holds a single row made of a user id, four version counters and three space figures. LoadFrom
 * reads the row by ordinal, and setters raise change notifications only when a value really
 * changes. ReadRelations builds the object graph below this row. It looks up five single related
 * objects by this object's primary key and fetches six child collections from the cache. At depth
 * two or more, it also loads the sections of every album in one joined query. Depth counts down by
 * one for each level fetched, and the collections are replaced only while ChildFillDepth is 0 or
 * less.
 */
namespace Meldatec.ObjectModel.Implementations
{
    using Meldatec.Backend;
    using System;

    [Serializable]
    public class LocalRootImpl : LocalRoot
    {
        // Fields
        private long _UserID;
        private int _AudioVersion;
        private int _StyleVersion;
        private int _SettingsVersion;
        private int _InvitationVersion;
        private long _ServiceSpaceUsed;
        private long _PendingSpaceDelta;
        private long _CompletedSpaceDelta;

        // Methods
        public LocalRootImpl()
        {
        }

        /// <summary>
        /// Binds the root to a cache; ReadRelations does every lookup through DataCache, and the
        /// parameterless constructor leaves it unassigned.
        /// </summary>
        public LocalRootImpl(Backend.DataCache dataCache)
        {
            base.DataCache = dataCache;
        }

        /// <summary>
        /// Writes fields directly, so loading raises no change notifications, and calls OnLoad only
        /// after all eight fields are set. Every column is read as non-null. Always returns true.
        /// </summary>
        public override bool LoadFrom(System.Data.IDataReader reader)
        {
            this._UserID = reader.GetInt64(0);
            this._AudioVersion = reader.GetInt32(1);
            this._StyleVersion = reader.GetInt32(2);
            this._SettingsVersion = reader.GetInt32(3);
            this._InvitationVersion = reader.GetInt32(4);
            this._ServiceSpaceUsed = reader.GetInt64(5);
            this._PendingSpaceDelta = reader.GetInt64(6);
            this._CompletedSpaceDelta = reader.GetInt64(7);
            base.OnLoad();
            return true;
        }

        /// <summary>
        /// maxDepth limits how far the graph is followed, and each fetch passes maxDepth - 1 so
        /// related objects load their own relations one level less. With maxDepth 2, the single
        /// objects and lists load at depth 1 and album sections are also read. With maxDepth 1,
        /// they load at depth 0 and sections stay unread.
        /// </summary>
        public override bool ReadRelations(Backend.DataConnection dc, int maxDepth)
        {
            // At 0 or less nothing is fetched and OnReadRelations is skipped, but true is still
            // returned.
            if (maxDepth <= 0)
            {
                return true;
            }
            // Each single related object is looked up with this root's own PrimaryKey as its key.
            base._UserGlobal = base.DataCache.GetObject<ServiceUserGlobal>(dc, base.PrimaryKey, maxDepth - 1);
            base._AccountInfo = base.DataCache.GetObject<ServiceUserAccountInfo>(dc, base.PrimaryKey, maxDepth - 1);
            base._BillingInfo = base.DataCache.GetObject<ServiceUserBillingInfo>(dc, base.PrimaryKey, maxDepth - 1);
            base._WebsiteInfo = base.DataCache.GetObject<ServiceUserWebsiteInfo>(dc, base.PrimaryKey, maxDepth - 1);
            base._PublicProfile = base.DataCache.GetObject<ServicePublicProfile>(dc, base.PrimaryKey, maxDepth - 1);
            // The collections are fetched without this root's key. Each list is queried even when
            // ChildFillDepth is above 0; in that case the result is dropped and the existing
            // collection is left unchanged.
            System.Collections.Generic.List<LocalFeaturedImage> featuredImages = base.DataCache.GetObjects<LocalFeaturedImage>(dc, null, maxDepth - 1, null);
            if (base.ChildFillDepth <= 0)
            {
                base._FeaturedImages.ClearAndAdd(featuredImages);
            }
            System.Collections.Generic.List<ServicePublicProfile> publicProfiles = base.DataCache.GetObjects<ServicePublicProfile>(dc, null, maxDepth - 1, null);
            if (base.ChildFillDepth <= 0)
            {
                base._PublicProfiles.ClearAndAdd(publicProfiles);
            }
            System.Collections.Generic.List<ServiceGroup> groups = base.DataCache.GetObjects<ServiceGroup>(dc, null, maxDepth - 1, null);
            if (base.ChildFillDepth <= 0)
            {
                base._Groups.ClearAndAdd(groups);
            }
            // Albums are fetched at depth 0, so GetObjects reads none of their relations; their
            // sections are filled separately below.
            System.Collections.Generic.List<LocalAlbum> child = base.DataCache.GetObjects<LocalAlbum>(dc, null, 0, null);
            // Sections lie two levels below the root, so the joined read runs only when maxDepth
            // is at least 2.
            if (maxDepth >= 2)
            {
                // Overwrites the text of the connection's shared Command object. The join returns
                // every section row whose AlbumID matches an album row, and ORDER BY keeps each
                // album's sections on consecutive rows.
                dc.Command.CommandText = $"SELECT sub.* FROM Albums AS child INNER JOIN Sections AS sub ON child.UniqueID=sub.AlbumID   ORDER BY sub.AlbumID";
                // The lock on this root is held for the whole read and released in finally, so an
                // exception from OptimizedInnerRead cannot leave it held.
                System.Threading.Monitor.Enter(this);
                try
                {
                    // The four delegates tell OptimizedInnerRead how to do four things: create a
                    // LocalSectionImpl for each row, empty an album's Sections, add a section to
                    // an album, and take a section's AlbumID as the key that ties it to its album.
                    BaseObject.OptimizedInnerRead<LocalAlbum, LocalSection>(base.DataCache, dc, dc.Command, child,
                        new BaseObject.CreateChildItemDelegate<LocalSection>(dataCache => new LocalSectionImpl(dataCache)),
                        new BaseObject.ClearChildrenDelegate<LocalAlbum>(album => album.Sections.Clear()),
                        new BaseObject.AddChildItemDelegate<LocalAlbum, LocalSection>((album, item) => album.Sections.Add(item)),
                        new BaseObject.GetForeignKeyDelegate<LocalSection>(section => section.AlbumID));
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
            // The albums are stored after their sections are filled, so at maxDepth 2 or more the
            // collection receives albums that already carry their sections.
            if (base.ChildFillDepth <= 0)
            {
                base._Albums.ClearAndAdd(child);
            }
            System.Collections.Generic.List<LocalAudioClip> audioClips = base.DataCache.GetObjects<LocalAudioClip>(dc, null, maxDepth - 1, null);
            if (base.ChildFillDepth <= 0)
            {
                base._AudioClips.ClearAndAdd(audioClips);
            }
            System.Collections.Generic.List<ServiceStyle> styles = base.DataCache.GetObjects<ServiceStyle>(dc, null, maxDepth - 1, null);
            if (base.ChildFillDepth <= 0)
            {
                base._Styles.ClearAndAdd(styles);
            }
            // OnReadRelations runs only after every relation and collection above is in place.
            base.OnReadRelations(dc);
            return true;
        }

        // Properties
        [Backend.DatabaseBacking(1, typeof(int))]
        public override int AudioVersion
        {
            get
            {
                return this._AudioVersion;
            }
            set
            {
                if (this._AudioVersion != value)
                {
                    int oldValue = this._AudioVersion;
                    this._AudioVersion = value;
                    base.RaisePropertyChanged("AudioVersion", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(7, typeof(long))]
        public override long CompletedSpaceDelta
        {
            get
            {
                return this._CompletedSpaceDelta;
            }
            set
            {
                if (this._CompletedSpaceDelta != value)
                {
                    long oldValue = this._CompletedSpaceDelta;
                    this._CompletedSpaceDelta = value;
                    base.RaisePropertyChanged("CompletedSpaceDelta", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(4, typeof(int))]
        public override int InvitationVersion
        {
            get
            {
                return this._InvitationVersion;
            }
            set
            {
                if (this._InvitationVersion != value)
                {
                    int oldValue = this._InvitationVersion;
                    this._InvitationVersion = value;
                    base.RaisePropertyChanged("InvitationVersion", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(6, typeof(long))]
        public override long PendingSpaceDelta
        {
            get
            {
                return this._PendingSpaceDelta;
            }
            set
            {
                if (this._PendingSpaceDelta != value)
                {
                    long oldValue = this._PendingSpaceDelta;
                    this._PendingSpaceDelta = value;
                    base.RaisePropertyChanged("PendingSpaceDelta", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(3, typeof(int))]
        public override int SettingsVersion
        {
            get
            {
                return this._SettingsVersion;
            }
            set
            {
                if (this._SettingsVersion != value)
                {
                    int oldValue = this._SettingsVersion;
                    this._SettingsVersion = value;
                    base.RaisePropertyChanged("SettingsVersion", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(5, typeof(long))]
        public override long ServiceSpaceUsed
        {
            get
            {
                return this._ServiceSpaceUsed;
            }
            set
            {
                if (this._ServiceSpaceUsed != value)
                {
                    long oldValue = this._ServiceSpaceUsed;
                    this._ServiceSpaceUsed = value;
                    base.RaisePropertyChanged("ServiceSpaceUsed", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(2, typeof(int))]
        public override int StyleVersion
        {
            get
            {
                return this._StyleVersion;
            }
            set
            {
                if (this._StyleVersion != value)
                {
                    int oldValue = this._StyleVersion;
                    this._StyleVersion = value;
                    base.RaisePropertyChanged("StyleVersion", oldValue, value);
                }
            }
        }

        [Backend.DatabaseBacking(0, typeof(long))]
        public override long UserID
        {
            get
            {
                return this._UserID;
            }
            set
            {
                if (this._UserID != value)
                {
                    long oldValue = this._UserID;
                    this._UserID = value;
                    base.RaisePropertyChanged("UserID", oldValue, value);
                }
            }
        }
    }
}
