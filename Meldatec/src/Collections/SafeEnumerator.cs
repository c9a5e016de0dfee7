/*
 * Enumerates a copy of a list made at construction, so later changes to the source list do not
 * affect an enumeration in progress; also defines a doubly linked list node.
 */
using System.Collections;
using System.Collections.Generic;

namespace Meldatec.Collections
{
	public class LinkedListEntry<T>
	{
		public LinkedListEntry<T> Next;
		public LinkedListEntry<T> Previous;
		public T Value;
	}
	
	public class SafeEnumerator<T> : IEnumerator<T>
	{
		private readonly List<T> _collection;
		private int _currentIndex;
		
		public SafeEnumerator(IList<T> collection)
		{
			_collection = new List<T>(collection);
			_currentIndex = -1;
		}
		
		public T Current
		{
			get {
				// Before the first MoveNext, or once it returns false, the index is out of range
				// and the List indexer throws.
				return _collection[_currentIndex];
			}
		}
		object IEnumerator.Current
		{
			get { return Current; }
		}
		
		public bool MoveNext()
		{
			_currentIndex++;
			return _currentIndex < _collection.Count;
		}
		public void Reset()
		{
			_currentIndex = -1;
		}
		public void Dispose()
		{
		}
	}
}
