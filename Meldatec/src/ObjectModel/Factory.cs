/*
 * Creates BaseObject subclasses through a single protected Instance: Create passes the call to
 * CreateCore, whose base form returns null, and the DataCache overload attaches the cache only to
 * a non-null result.
 */
using Meldatec.Backend;

namespace Meldatec.ObjectModel
{
    public abstract class Factory
    {
        /// <summary>
        /// Must be assigned by a derived class before any Create call; while it is null, Create
        /// throws NullReferenceException.
        /// </summary>
        protected static Factory Instance;

        public static T Create<T>() where T : BaseObject
        {
            return Instance.CreateCore<T>();
        }

        public static T Create<T>(DataCache dataCache) where T : BaseObject
        {
            T result = Instance.CreateCore<T>();
            if (result != null)
                result.DataCache = dataCache;
            return result;
        }

        protected virtual T CreateCore<T>() where T : BaseObject
        {
            return default(T);
        }
    }
}
