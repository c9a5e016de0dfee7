/*
 * Provides the base for cached objects whose primary key is the id assigned by the media service,
 * and defines ServiceStyle as one of them. ServiceStyle is stored in the Styles table and maps its
 * name, category and version fields onto the service Style.
 */
namespace Meldatec.ObjectModel
{
    using System;
    using Meldatec.Backend;
    using Meldatec.MediaService;

    [PrimaryKey("ServiceID"), Serializable]
    public abstract class ServiceObject : BaseObject
    {
        public abstract long ServiceID { get; set; }

        /// <summary>
        /// Aliases PrimaryKey to ServiceID, so code that only knows BaseObject reads and writes the
        /// service id.
        /// </summary>
        public override long PrimaryKey { get { return ServiceID; } set { ServiceID = value; } }
    }

    [DatabaseBacked, Table("Styles"), ServiceReferenceMapping("style_id"), Serializable]
    public abstract class ServiceStyle : ServiceObject
    {
        [ServiceMapping("simple_name")]
        public abstract string SimpleName { get; set; }

        [ServiceMapping("full_name")]
        public abstract string FullName { get; set; }

        [ServiceMapping("category")]
        public abstract string Category { get; set; }

        [ServiceMapping("version")]
        public abstract int Version { get; set; }

        public abstract Style ConvertTo(DataCache dataCache);

        public override void RemoveFromMemoryCache()
        {
            // Evicts the style under the ServiceStyle type using its service id.
            DataCache.RemoveFromMemoryCache<ServiceStyle>(ServiceID);
        }
    }
}
