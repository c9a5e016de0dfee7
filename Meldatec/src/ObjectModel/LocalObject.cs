/*
 * Base for local records keyed by UniqueID with an optional ServiceID. PrimaryKey reads and writes
 * UniqueID, so keyed lookups and cache eviction in subclasses use that value.
 */
using System;
using Meldatec.Backend;

namespace Meldatec.ObjectModel
{
    [PrimaryKey("UniqueID"), Serializable]
    public abstract class LocalObject : BaseObject
    {
        /// <summary>
        /// Unique Identifier
        /// </summary>
        [ValidateVisible]
        public abstract long UniqueID { get; set; }


        /// <summary>
        /// ServerID Identifier
        /// </summary>
        [ValidateVisible]
        public abstract long? ServiceID { get; set; }


        public override long PrimaryKey
        {
            get { return UniqueID; }
            set { UniqueID = value; }
        }
    }
}
