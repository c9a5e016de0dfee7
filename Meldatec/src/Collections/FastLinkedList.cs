using System;
using System.Collections;
using System.Collections.Generic;

namespace Meldatec.Collections
{
	/// <summary>
	/// A doubly linked list of LinkedListEntry nodes: a node handed out can be moved or removed in
	/// constant time. Enqueue adds at the tail; Dequeue and Pop take from the head. Enumeration runs
	/// over a copy (SafeEnumerator), so the list may change while it is walked.
	/// </summary>
	public class FastLinkedList<T> : IEnumerable<T>
	{
		private LinkedListEntry<T> _head;
		private LinkedListEntry<T> _tail;
		private int _count;

		public int Count
		{
			get { return _count; }
		}

		public LinkedListEntry<T> HeadEntry
		{
			get { return _head; }
		}

		public LinkedListEntry<T> TailEntry
		{
			get { return _tail; }
		}

		/// <summary>The first value, or the default when the list is empty.</summary>
		public T Head
		{
			get { return _head == null ? default(T) : _head.Value; }
		}

		public T Tail
		{
			get { return _tail == null ? default(T) : _tail.Value; }
		}

		public LinkedListEntry<T> Enqueue(T value)
		{
			return InsertAfter(value, _tail);
		}

		public T Dequeue()
		{
			return Pop();
		}

		public T Pop()
		{
			if (_head == null)
				throw new InvalidOperationException("The list is empty.");
			T value = _head.Value;
			Remove(_head);
			return value;
		}

		public LinkedListEntry<T> InsertAtHead(T value)
		{
			return InsertBefore(value, _head);
		}

		/// <summary>Inserts before entry; a null entry means the end of the list.</summary>
		public LinkedListEntry<T> InsertBefore(T value, LinkedListEntry<T> entry)
		{
			return Link(new LinkedListEntry<T> { Value = value }, entry == null ? _tail : entry.Previous, entry);
		}

		/// <summary>Inserts after entry; a null entry means the start of the list.</summary>
		public LinkedListEntry<T> InsertAfter(T value, LinkedListEntry<T> entry)
		{
			return Link(new LinkedListEntry<T> { Value = value }, entry, entry == null ? _head : entry.Next);
		}

		public void MoveToHead(LinkedListEntry<T> entry)
		{
			if (entry == _head || !IsLinked(entry))
				return;
			Unlink(entry);
			Link(entry, null, _head);
		}

		/// <summary>Removes the entry; an entry that is no longer in the list is ignored.</summary>
		public void Remove(LinkedListEntry<T> entry)
		{
			if (entry != null && IsLinked(entry))
				Unlink(entry);
		}

		public bool Remove(T value)
		{
			LinkedListEntry<T> entry = Find(value);
			if (entry == null)
				return false;
			Unlink(entry);
			return true;
		}

		public bool Contains(T value)
		{
			return Find(value) != null;
		}

		public LinkedListEntry<T> FindWhere(Predicate<T> match)
		{
			for (LinkedListEntry<T> entry = _head; entry != null; entry = entry.Next)
			{
				if (match(entry.Value))
					return entry;
			}
			return null;
		}

		public void Clear()
		{
			while (_head != null)
				Unlink(_head);
		}

		public IEnumerator<T> GetEnumerator()
		{
			List<T> values = new List<T>(_count);
			for (LinkedListEntry<T> entry = _head; entry != null; entry = entry.Next)
				values.Add(entry.Value);
			return new SafeEnumerator<T>(values);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private LinkedListEntry<T> Find(T value)
		{
			EqualityComparer<T> comparer = EqualityComparer<T>.Default;
			return FindWhere(candidate => comparer.Equals(candidate, value));
		}

		private bool IsLinked(LinkedListEntry<T> entry)
		{
			return entry.Previous != null ? entry.Previous.Next == entry : _head == entry;
		}

		private LinkedListEntry<T> Link(LinkedListEntry<T> entry, LinkedListEntry<T> previous, LinkedListEntry<T> next)
		{
			entry.Previous = previous;
			entry.Next = next;
			if (previous == null)
				_head = entry;
			else
				previous.Next = entry;
			if (next == null)
				_tail = entry;
			else
				next.Previous = entry;
			_count++;
			return entry;
		}

		private void Unlink(LinkedListEntry<T> entry)
		{
			if (entry.Previous == null)
				_head = entry.Next;
			else
				entry.Previous.Next = entry.Next;
			if (entry.Next == null)
				_tail = entry.Previous;
			else
				entry.Next.Previous = entry.Previous;
			entry.Previous = null;
			entry.Next = null;
			_count--;
		}
	}
}
