/*
 * Pairs a List<T> with a dictionary from each non-null item to its first index, so Contains and
 * IndexOf cost a hash lookup instead of a scan. The dictionary is built on the first IndexOf for a
 * non-null item and extended by Add while it exists. RemoveAt drops it because removing shifts
 * every later index, and the next lookup rebuilds it from the list. Contains, Remove and
 * AddIfNeeded all go through IndexOf.
 */
using System.Collections;
using System.Collections.Generic;

namespace MeldatecUtilities
{
    /// <summary>
    /// A list with a hashed Contains and IndexOf. The index of first positions is rebuilt lazily
    /// after a removal. Null items are kept but looked up by a linear search.
    /// </summary>
    public class FastLookupList<T> : IEnumerable<T>
    {
        private readonly List<T> _items;
        /// <summary>
        /// Null until the first non-null lookup and again after each removal; when set, it maps
        /// each distinct item to its lowest index.
        /// </summary>
        private Dictionary<T, int> _index;

        public FastLookupList()
            : this(new List<T>())
        {
        }

        public FastLookupList(int capacity)
            : this(new List<T>(capacity))
        {
        }

        public FastLookupList(IEnumerable<T> items)
            : this(new List<T>(items))
        {
        }

        private FastLookupList(List<T> items)
        {
            _items = items;
        }

        /// <summary>Uses the given list itself, not a copy.</summary>
        public static FastLookupList<T> Wrap(List<T> items)
        {
            return new FastLookupList<T>(items);
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
        }

        public void Add(T item)
        {
            // An item already in the index keeps its earlier position, so IndexOf still returns
            // the first occurrence; for example, adding "a" to ["a","b"] leaves "a" mapped to 0.
            if (_index != null && item != null && !_index.ContainsKey(item))
                _index.Add(item, _items.Count);
            _items.Add(item);
        }

        /// <summary>Adds the item unless the list already holds it.</summary>
        public void AddIfNeeded(T item)
        {
            if (!Contains(item))
                Add(item);
        }

        public bool Contains(T item)
        {
            return IndexOf(item) >= 0;
        }

        public int IndexOf(T item)
        {
            // A null item cannot be a dictionary key, so nulls fall back to the list's own linear
            // search.
            if (item == null)
                return _items.IndexOf(item);
            if (_index == null)
            {
                _index = new Dictionary<T, int>(_items.Count);
                for (int i = 0; i < _items.Count; i++)
                {
                    if (_items[i] != null && !_index.ContainsKey(_items[i]))
                        _index.Add(_items[i], i);
                }
            }
            int index;
            return _index.TryGetValue(item, out index) ? index : -1;
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            _items.RemoveAt(index);
            _index = null;
        }

        public T[] ToArray()
        {
            return _items.ToArray();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
