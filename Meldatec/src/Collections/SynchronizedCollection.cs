/*
 * Wraps a List<T> so that its public reads and writes go through one private monitor object, and
 * reports each change through protected virtual hooks that do nothing here and are meant to be
 * overridden. Each mutator changes the list inside its own lock section and captures the index and
 * items involved. It then calls the matching hook after that section ends, so hook code does not
 * run under the mutator's own lock. Lock and Unlock expose the same monitor to callers that need
 * several operations to stay together. The non-generic IList members cast to T and forward to the
 * generic ones, so they share the same locking and hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Meldatec.Collections
{
    

    public class SynchronizedCollection<T> : IList, ISynchronizedCollection<T>, IList<T>, ICloneable<SynchronizedCollection<T>>, IOrderableList<T>
    {
        /// <summary>
        /// Backing storage. Public members take _syncRoot before touching it, but Items and the
        /// List&lt;T&gt; constructor give direct access that skips both the lock and the hooks.
        /// </summary>
        private List<T> _innerList;
        /// <summary>
        /// The monitor used by every lock statement here. It is also handed out by SyncRoot and
        /// entered by Lock, so outside code can block the collection with it.
        /// </summary>
        private object _syncRoot;

        /// <summary>
        /// The 20 only preallocates capacity; it sets no size limit.
        /// </summary>
        public SynchronizedCollection()
            : this(20)
        {
        }

        public SynchronizedCollection(int count)
        {
            _innerList = new List<T>(count);
            _syncRoot = new Object();
        }

        /// <summary>
        /// The passed list itself becomes the storage and is not copied, so later changes made
        /// through the caller's reference bypass the lock and raise no hooks.
        /// </summary>
        public SynchronizedCollection(List<T> innerList)
        {
            _innerList = innerList;
            _syncRoot = new Object();
        }

        /// <summary>
        /// Returns the list without locking, for subclasses that need to read or fill it without
        /// triggering hooks.
        /// </summary>
        protected IList<T> Items
        {
            get { return _innerList; }
        }

        /// <summary>
        /// Reads the inner list while holding the lock.
        /// </summary>
        public T[] ToArray()
        {
            lock (_syncRoot)
                return _innerList.ToArray();
        }

        /// <summary>
        /// Clearing and refilling take the lock in two separate sections, with OnCleared raised
        /// between them outside the lock. Insert hooks then report each source item at its source
        /// index, starting from 0.
        /// </summary>
        public void ClearAndAdd(IList<T> source)
        {
            lock (_syncRoot)
                _innerList.Clear();

            OnCleared();

            lock (_syncRoot)
                _innerList.AddRange(source);

            for (int i = 0; i < source.Count; i++)
                OnItemInserted(i, source[i]);
        }

        protected virtual void OnCleared()
        {
        }

        protected virtual void OnItemInserted(int index, T item)
        {
        }

        protected virtual void OnItemsInserted()
        {
        }

        protected virtual void OnOrderChanged()
        {
        }

        protected virtual void OnItemMoved(int oldIndex, int newIndex, T item)
        {
        }

        protected virtual void OnItemRemoved(int index, T item)
        {
        }

        protected virtual void OnItemChanged(int index, T oldItem, T newItem)
        {
        }

        /// <summary>
        /// Always raises OnOrderChanged, even when sorting leaves the order as it was.
        /// </summary>
        public void Sort(Comparison<T> comparison)
        {
            lock (_syncRoot)
            {
                _innerList.Sort(comparison);
            }

            OnOrderChanged();
        }

        /// <summary>
        /// Raises OnOrderChanged only if some position holds a different element after sorting. For
        /// example, sorting [1,2,3] ascending finds every slot equal and raises nothing.
        /// </summary>
        public void Sort(IComparer<T> comparer)
        {
            bool notify = false;

            lock (_syncRoot)
            {
                // Snapshot taken under the same lock as the sort, so the comparison sees exactly
                // the before and after of this call.
                T[] oldItems = _innerList.ToArray();
                _innerList.Sort(comparer);

                for (int i = 0; i < _innerList.Count; i++)
                {
                    // Two nulls count as equal, a single null counts as a change, and otherwise
                    // the element's own Equals decides.
                    if (_innerList[i] == null && oldItems[i] == null)
                        continue;
                    else if (_innerList[i] == null || oldItems[i] == null)
                    {
                        notify = true;
                        break;
                    }
                    else if (!_innerList[i].Equals(oldItems[i]))
                    {
                        notify = true;
                        break;
                    }
                }
            }

            if (notify)
                OnOrderChanged();
        }

        public void Reverse()
        {
            lock (_syncRoot)
                _innerList.Reverse();

            OnOrderChanged();
        }

        public void Move(int oldIndex, int newIndex)
        {
            MoveItem(oldIndex, newIndex);
        }

        /// <summary>
        /// Reports the move as a remove followed by an insert, not through OnItemMoved. Example: in
        /// [a,b,c,d], Move(1,3) removes b to give [a,c,d], then inserts at 2 to give [a,c,b,d].
        /// </summary>
        private void MoveItem(int oldIndex, int newIndex)
        {
            T movedItem;
            int count;

            lock (_syncRoot)
            {
                movedItem = _innerList[oldIndex];
                // Count is taken before the removal, so it is one more than the list's size while
                // the insert position is chosen.
                count = _innerList.Count;

                _innerList.RemoveAt(oldIndex);

                // Once the item is removed, every later position shifts down by one, so a target
                // after the source is lowered to match.
                if (newIndex > oldIndex)
                    newIndex--;

                // With count 4, Move(0,5) lowers the target to 4, which is at least count. The
                // item is appended, and the index reported to the hook becomes 3.
                if (newIndex >= count)
                    _innerList.Add(movedItem);
                else
                    _innerList.Insert(newIndex, movedItem);

                if (newIndex >= count)
                    newIndex = count - 1;
            }

            OnItemRemoved(oldIndex, movedItem);
            OnItemInserted(newIndex, movedItem);
        }

        /// <summary>
        /// The mode argument is ignored; both lock modes enter the same monitor. The monitor is
        /// reentrant, but each call must be matched by Unlock on the same thread, because
        /// Monitor.Exit requires the caller to own it.
        /// </summary>
        public void Lock(LockMode mode)
        {
            Monitor.Enter(_syncRoot);
        }

        public void Unlock(LockMode mode)
        {
            Monitor.Exit(_syncRoot);
        }

        #region ICollection<T> Members

        /// <summary>
        /// Insert hooks use positions counted from the list's previous size. Appending two items to
        /// a list of three reports them at indexes 3 and 4.
        /// </summary>
        public void AddRange(IList<T> source)
        {
            int start;

            lock (_syncRoot)
            {
                start = _innerList.Count;
                _innerList.AddRange(source);
            }

            for (int i = 0; i < source.Count; i++)
                OnItemInserted(start + i, source[i]);
        }

        public void Add(T item)
        {
            int index;

            lock (_syncRoot)
            {
                index = _innerList.Count;
                _innerList.Add(item);
            }

            OnItemInserted(index, item);
        }

        public void Clear()
        {
            lock (_syncRoot)
                _innerList.Clear();

            OnCleared();
        }

        public bool Contains(T item)
        {
            bool value;

            lock (_syncRoot)
                value = _innerList.Contains(item);
            return value;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (_syncRoot)
                _innerList.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get
            {
                int count;

                lock (_syncRoot)
                    count = _innerList.Count;

                return count;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// IndexOf and Remove both target the first equal element and run under one lock, so the
        /// index passed to OnItemRemoved is the position that was actually removed.
        /// </summary>
        public bool Remove(T item)
        {
            int index;

            lock (_syncRoot)
            {
                index = _innerList.IndexOf(item);

                if (index < 0)
                    return false;

                if (!_innerList.Remove(item))
                    return false;
            }

            OnItemRemoved(index, item);
            return true;
        }

        #endregion

        #region ICollection Members

        /// <summary>
        /// A T[] target takes List&lt;T&gt;.CopyTo. Any other array is filled element by element
        /// with SetValue, starting at index.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            if (array is T[])
                lock (_syncRoot)
                    _innerList.CopyTo((T[])array, index);
            else
                lock (_syncRoot)
                    for (int i = 0; i < _innerList.Count; i++)
                        array.SetValue(_innerList[i], index + i);
        }

        public bool IsSynchronized
        {
            get { return true; }
        }

        public object SyncRoot
        {
            get { return _syncRoot; }
        }

        #endregion

        #region IList<T> Members

        public int IndexOf(T item)
        {
            int value;

            lock (_syncRoot)
                value = _innerList.IndexOf(item);
            return value;
        }

        public void Insert(int index, T item)
        {
            lock (_syncRoot)
                _innerList.Insert(index, item);

            OnItemInserted(index, item);
        }

        /// <summary>
        /// The item is read before removal so that the hook can be given the value that left the
        /// list.
        /// </summary>
        public void RemoveAt(int index)
        {
            T item;

            lock (_syncRoot)
            {
                item = _innerList[index];
                _innerList.RemoveAt(index);
            }

            OnItemRemoved(index, item);
        }

        public T this[int index]
        {
            get
            {
                T value;

                lock (_syncRoot)
                    value = _innerList[index];

                return value;
            }
            set
            {
                T item;

                lock (_syncRoot)
                {
                    // The previous value is captured under the lock so that OnItemChanged receives
                    // both the old and the new item.
                    item = _innerList[index];
                    _innerList[index] = value;
                }

                OnItemChanged(index, item, value);
            }
        }

        #endregion

        #region IList Members

        /// <summary>
        /// Casts to T, so a value of another type throws. The returned position is Count minus one,
        /// read after the add.
        /// </summary>
        public int Add(object value)
        {
            Add((T)value);
            return Count - 1;
        }

        public bool Contains(object value)
        {
            return Contains((T)value);
        }

        public int IndexOf(object value)
        {
            return IndexOf((T)value);
        }

        public void Insert(int index, object value)
        {
            Insert(index, (T)value);
        }

        public bool IsFixedSize
        {
            get { return false; }
        }

        public void Remove(object value)
        {
            Remove((T)value);
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            set { this[index] = (T)value; }
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// The enumerator is built from the inner list while the lock is held.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            IEnumerator<T> enumerator;

            lock (_syncRoot)
                enumerator = new SafeEnumerator<T>(_innerList);

            return enumerator;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            IEnumerator enumerator;

            lock (_syncRoot)
                enumerator = new SafeEnumerator<T>(_innerList);

            return enumerator;
        }

        #endregion

        #region ICloneable<SynchronizedCollection<T>> Members

        /// <summary>
        /// The copy of the list is made under the lock and gets its own new monitor. Elements are
        /// copied as references, so reference-type items are shared with this collection.
        /// </summary>
        public SynchronizedCollection<T> Clone()
        {
            SynchronizedCollection<T> clone;

            lock (_syncRoot)
                clone = new SynchronizedCollection<T>(new List<T>(_innerList));

            return clone;
        }

        #endregion

    }
}
