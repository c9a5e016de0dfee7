/*
 * Provides the base for per-user service records keyed by UserID, which maps to the service field
 * uid and also serves as the primary key. ServicePublicProfile extends it with name, image and
 * location fields stored in the PublicProfiles table and mapped onto RegisteredUserPublicProfile.
 */
namespace Meldatec.ObjectModel
{
    using System;
    using Meldatec.Backend;
    using Meldatec.MediaService;

    [Serializable]
    [ServiceReferenceMapping("uid")]
    [PrimaryKey("UserID")]
    public abstract class ServiceUserInfo : BaseObject
    {
        [ServiceMapping("uid")]
        public abstract long UserID { get; set; }

        /// <summary>
        /// Aliases PrimaryKey to UserID, so generic code keys every user record by the service uid.
        /// </summary>
        public override long PrimaryKey { get { return UserID; } set { UserID = value; } }

        public override void RemoveFromMemoryCache()
        {
            // Subclasses override this to evict under their own type, since the cache entry is
            // keyed by type and id.
            DataCache.RemoveFromMemoryCache<ServiceUserInfo>(UserID);
        }
    }

    [Serializable, DatabaseBacked, Table("PublicProfiles")]
    public abstract class ServicePublicProfile : ServiceUserInfo
    {
        [ServiceMapping("first_name")]
        public abstract string FirstName { get; set; }

        [ServiceMapping("last_name")]
        public abstract string LastName { get; set; }

        [ServiceMapping("user_image_id")]
        public abstract long? UserImageID { get; set; }

        [ServiceMapping("city")]
        public abstract string City { get; set; }

        [ServiceMapping("state")]
        public abstract string State { get; set; }

        [ServiceMapping("country")]
        public abstract string Country { get; set; }

        [ServiceMapping("version")]
        public abstract int Version { get; set; }

        public abstract RegisteredUserPublicProfile ConvertTo(DataCache dataCache);

        public override void RemoveFromMemoryCache()
        {
            // Evicts the profile under ServicePublicProfile using the same UserID key.
            DataCache.RemoveFromMemoryCache<ServicePublicProfile>(UserID);
        }
    }
}
