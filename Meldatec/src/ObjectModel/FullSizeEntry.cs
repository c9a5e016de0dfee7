/*
 * Describes one row of the FullSizeUploads table, keyed by UniqueID, holding an image ID, a
 * priority, reupload and video flags, optional state and rendition IDs, and a position and size.
 * PrimaryKey reads and writes UniqueID, so keyed lookups and cache eviction both use it.
 */
using System;
using System.Drawing;
using MeldatecUtilities;
using Meldatec;
using Meldatec.Backend;

namespace Meldatec.ObjectModel
{
    [DatabaseBacked]
    [Table("FullSizeUploads")]
    [PrimaryKey("UniqueID")]
    [Serializable]
    public abstract class FullSizeEntry : BaseObject
    {
        public abstract long UniqueID { get; set; }

        public abstract long ImageID { get; set; }

        public abstract FullSizePriority Priority { get; set; }

        public abstract bool IsReupload { get; set; }

        public abstract long? StateID { get; set; }

        public abstract long? RenditionID { get; set; }

        public abstract long Position { get; set; }

        public abstract long Size { get; set; }

        public abstract bool IsVideo { get; set; }

        public override long PrimaryKey
        {
            get { return UniqueID; }
            set { UniqueID = value; }
        }

        /// <summary>
        /// Evicts only this entry from the memory cache, using UniqueID as the key.
        /// </summary>
        public override void RemoveFromMemoryCache()
        {
            DataCache.RemoveFromMemoryCache<FullSizeEntry>(UniqueID);
        }
    }
}
