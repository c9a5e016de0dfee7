using System.Reflection;
using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.Credentials;

namespace Meldatec.Tests
{
    /// <summary>
    /// Cache.Load cannot run under Mono: it names WPF's MessageBox, and the FullSizeQueue and
    /// ImageCache it builds name WPF types. The engine tests give a Cache the parts of Load that
    /// their job uses, each built as Load builds it, on a new user under the shared cache root.
    /// </summary>
    static class EngineCache
    {
        public static Cache Create(UserCredentials credentials)
        {
            Cache cache = new Cache(credentials);
            Set(cache, "_dataCache", new DataCache(credentials.UserID));
            Set(cache, "_fileCache", new FileCache(credentials.UserID));
            Set(cache, "_workQueue", new WorkQueue(cache));
            return cache;
        }

        public static void Set(Cache cache, string field, object value)
        {
            typeof(Cache).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(cache, value);
        }
    }

}
