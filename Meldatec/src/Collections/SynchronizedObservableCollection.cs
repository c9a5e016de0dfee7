/*
 * Turns the change hooks of SynchronizedCollection<T> into INotifyCollectionChanged and
 * INotifyPropertyChanged events for WPF binding. Most hooks raise "Count" and/or "Item[]" property
 * changes, plus a collection-changed event describing the add, remove, replace, move or reset.
 * Events are delivered on the dispatcher thread of the current WPF Application: directly when
 * already on it, otherwise through a synchronous Dispatcher.Invoke, and not at all when there is
 * no current Application. BeginUpdate and EndUpdate bracket a batch that holds the monitor and
 * drops every notification.
 */
using System.Collections.Specialized;
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows;
using System.ComponentModel;

namespace Meldatec.Collections {

	#region SynchronizedObservableCollection Class

	[Serializable]
	public class SynchronizedObservableCollection<T> : SynchronizedCollection<T>, INotifyCollectionChanged, INotifyPropertyChanged
	{
		/// <summary>
		/// Set between BeginUpdate and EndUpdate. Every hook and both event raisers check it and
		/// return without notifying. It is excluded from serialization.
		/// </summary>
		[NonSerialized]
		private bool _isBatching = false;

		#region Constructors

		public SynchronizedObservableCollection()
			: base() { }
		public SynchronizedObservableCollection(int count)
			: base(count) { }

		/// <summary>
		/// The base gets a new, empty list with the source's capacity, then is filled through Items
		/// inside a batch. The source list is therefore copied rather than wrapped, and no events
		/// are raised.
		/// </summary>
		public SynchronizedObservableCollection(List<T> list)
			: base(list == null ? null : new List<T>(list.Count))
		{
			IList<T> items = this.Items;
			if (list != null && items != null) {
				BeginUpdate();
				foreach (T i in list)
					items.Add(i);
				EndUpdate();
			}
		}

		#endregion

		#region Event Handlers

		[field: NonSerialized]
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		#endregion

		#region Event Raisers

		/// <summary>
		/// Holds the monitor until EndUpdate, so other threads block on every locked member for the
		/// whole batch. EndUpdate must be called on the same thread.
		/// </summary>
		public void BeginUpdate () {
			Lock(LockMode.Write);
			_isBatching = true;
		}

		/// <summary>
		/// The flag is cleared first so that the following property notifications are not
		/// suppressed. Only Count and Item[] are raised, with no CollectionChanged event, so
		/// item-tracking listeners may also need Invalidate().
		/// </summary>
		public void EndUpdate () {
			_isBatching = false;
			Unlock(LockMode.Write);
			OnPropertyChanged(CountString);
			OnPropertyChanged(IndexerName);
		}

		/// <summary>
		/// Raises Replace with the same item as both old and new. The index comes from IndexOf, so
		/// it is -1 when the item is absent.
		/// </summary>
		public void Invalidate (T item) {
			int index = IndexOf(item);
			OnCollectionChanged(NotifyCollectionChangedAction.Replace, item, item, index);
		}

		public void Invalidate () {
			OnCollectionChanged(NotifyCollectionChangedAction.Reset, null, -1);
		}

		protected override void OnCleared () {
			if (_isBatching)
				return;
			OnPropertyChanged(CountString);
			OnPropertyChanged(IndexerName);
			OnCollectionReset();
		}

		protected override void OnItemInserted (int index, T item) {
			if (_isBatching)
				return;
			OnPropertyChanged(CountString);
			OnPropertyChanged(IndexerName);
			OnCollectionChanged(NotifyCollectionChangedAction.Add, item, index);
		}

		protected override void OnItemsInserted () {
			if (_isBatching)
				return;
			OnPropertyChanged(CountString);
			OnPropertyChanged(IndexerName);
		}

		/// <summary>
		/// A reordering can move many positions at once, so it is reported as a Reset. Count is
		/// unchanged, so only Item[] is raised.
		/// </summary>
		protected override void OnOrderChanged () {
			if (_isBatching)
				return;
			OnPropertyChanged(IndexerName);
			OnCollectionChanged(NotifyCollectionChangedAction.Reset, null, -1);
		}

		protected override void OnItemMoved (int oldIndex, int newIndex, T item) {
			if (_isBatching)
				return;
			OnPropertyChanged(IndexerName);
			OnCollectionChanged(NotifyCollectionChangedAction.Move, item, newIndex, oldIndex);
		}

		protected override void OnItemRemoved (int index, T item) {
			if (_isBatching)
				return;
			OnPropertyChanged(CountString);
			OnPropertyChanged(IndexerName);
			OnCollectionChanged(NotifyCollectionChangedAction.Remove, item, index);
		}

		protected override void OnItemChanged (int index, T oldItem, T newItem) {
			if (_isBatching)
				return;
			OnPropertyChanged(IndexerName);
			OnCollectionChanged(NotifyCollectionChangedAction.Replace, oldItem, newItem, index);
		}

		/// <summary>
		/// The handler is copied to a local first, so an unsubscribe between the null check and the
		/// call cannot leave a null delegate.
		/// </summary>
		protected virtual void OnCollectionChanged (NotifyCollectionChangedEventArgs e) {
			if (_isBatching)
				return;
			NotifyCollectionChangedEventHandler handler = CollectionChanged;
			if (handler != null)
				RaiseCollectionChanged(handler, e);
		}

		// Only reached when someone listens, so the WPF Application is not needed where no one does
		// (the runtime resolves it when it compiles this method).
		private void RaiseCollectionChanged (NotifyCollectionChangedEventHandler handler, NotifyCollectionChangedEventArgs e) {
			Application app = Application.Current;
			if (app != null) {
				// Off the UI thread, Invoke blocks the caller until the UI thread runs the
				// delegate at DataBind priority. Inside it, the event field is read again and any
				// handler exception is discarded.
				if (app.Dispatcher.Thread == System.Threading.Thread.CurrentThread)
					handler(this, e);
				else
					app.Dispatcher.Invoke(DispatcherPriority.DataBind,
						new DummyDelegate(() => {
							try { if (CollectionChanged != null) CollectionChanged(this, e); }
							catch (System.Exception) {/*The world is ending; just keep going.*/}
						}));
			}
		}

		private void OnCollectionChanged (NotifyCollectionChangedAction action, object item, int index) {
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, item, index));
		}

		private void OnCollectionChanged (NotifyCollectionChangedAction action, object item, int index, int oldIndex) {
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, item, index, oldIndex));
		}

		/// <summary>
		/// The event-args constructor takes the new item before the old one, hence the swapped
		/// order here.
		/// </summary>
		private void OnCollectionChanged (NotifyCollectionChangedAction action, object oldItem, object newItem, int index) {
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, newItem, oldItem, index));
		}

		private void OnCollectionReset () {
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		#endregion

		#region Property Change Notification

		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged (PropertyChangedEventArgs e) {
			if (_isBatching) 
				return;
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
				RaisePropertyChanged(handler, e);
		}

		/// <summary>
		/// Uses the same dispatch rules as RaiseCollectionChanged, applied to PropertyChanged.
		/// </summary>
		private void RaisePropertyChanged (PropertyChangedEventHandler handler, PropertyChangedEventArgs e) {
			Application app = Application.Current;
			if (app != null) {
				if (app.Dispatcher.Thread == System.Threading.Thread.CurrentThread)
					handler(this, e);
				else
					app.Dispatcher.Invoke(DispatcherPriority.DataBind,
						new DummyDelegate(() => {
							try { if (PropertyChanged != null) PropertyChanged(this, e); }
							catch (System.Exception) { /*The world is ending; just keep going.*/}
						}));
			}
		}

		/// <summary>
		/// The private name of the count property on this collection.
		/// </summary>
		private const string CountString = "Count";
		/// <summary>
		/// The private name of the indexer property on this collection.
		/// </summary>
		private const string IndexerName = "Item[]";

		/// <summary>
		/// Raises a PropertyChanged event for the given property, calling
		/// OnPropertyChanged(PropertyChangedEventArgs). Note that this
		/// method does nothing while the collection is batching updates.
		/// </summary>
		private void OnPropertyChanged (string propertyName) {
			OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
		}

		#endregion

		#region Dummy Delegates

		/// <summary>
		/// Parameterless delegate type used to wrap the lambdas passed to Dispatcher.Invoke.
		/// </summary>
		private delegate void DummyDelegate();

		#endregion
	}

	#endregion
}
