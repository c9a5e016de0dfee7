/*
 * Abstract record of the store's schema version and last pack time, mapped to the DataSystemInfo
 * table; it is removed from the memory cache by type, not by key.
 */
using System;

using Meldatec.Backend;
using MeldatecUtilities;

namespace Meldatec.ObjectModel
{
    [Table("DataSystemInfo")]
    [DatabaseBacked]
    [DoNotCache]
    public abstract class DataSystemInfo : BaseObject
    {
        public abstract int SchemaVersion { get; set; }
        public abstract DateTime? LastPackTime { get; set; }

        public override void RemoveFromMemoryCache()
        {
            DataCache.RemoveFromMemoryCache<DataSystemInfo>();
        }
    }
}
