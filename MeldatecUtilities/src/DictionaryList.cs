/*
 * Groups values under keys: each Add goes through GetList, which creates and stores an empty list
 * the first time a key is seen, then appends to that list. A key is counted once however many
 * values it holds, so KeyCount and GetKeys both reflect distinct keys.
 */
using System.Collections.Generic;

namespace MeldatecUtilities
{
    /// <summary>A dictionary that keeps a list of values under each key.</summary>
    public class DictionaryList<K, V> : Dictionary<K, List<V>>
    {
        public int KeyCount
        {
            get { return Count; }
        }

        public void Add(K key, V value)
        {
            GetList(key).Add(value);
        }

        public void Add(K key, V[] values)
        {
            GetList(key).AddRange(values);
        }

        public K[] GetKeys()
        {
            K[] keys = new K[Count];
            Keys.CopyTo(keys, 0);
            return keys;
        }

        /// <summary>
        /// Looks the key up with a single TryGetValue; on a miss the new list is stored before it
        /// is returned, so the caller's append and every later Add extend the same list.
        /// </summary>
        private List<V> GetList(K key)
        {
            List<V> list;
            if (!TryGetValue(key, out list))
            {
                list = new List<V>();
                base.Add(key, list);
            }
            return list;
        }
    }

    public class FastDictionaryList<K, V> : DictionaryList<K, V>
    {
    }

    /// <summary>A dictionary meant for a few entries.</summary>
    public class SmallDictionary<K, V> : Dictionary<K, V>
    {
    }
}
