/*
 * Stores a row of FeaturedImages with an album ID, an optional local ID and an ordinal. Eviction
 * uses PrimaryKey, which LocalObject maps to UniqueID.
 */
using System;
using Meldatec.Backend;

namespace Meldatec.ObjectModel
{
    [Serializable]
    [DatabaseBacked]
    [Table("FeaturedImages")]
    public abstract class LocalFeaturedImage : LocalObject
    {
        public abstract long AlbumID { get; set; }

        public abstract long? LocalID { get; set; }

        public abstract int Ordinal { get; set; }

        public override void RemoveFromMemoryCache()
        {
            DataCache.RemoveFromMemoryCache<LocalFeaturedImage>(PrimaryKey);
        }
    }
}
