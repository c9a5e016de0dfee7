/*
 * Keeps the list of export jobs shown to the user and the set of jobs marked for cancellation.
 * Queueing methods add entries, mark them cancelled or prune finished ones. The internal On...
 * callbacks set Status, Size and Position on entries, each marshalled through ExecuteOnUIThread so
 * that ExportEntry's dependency properties are set on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

using Meldatec.Collections;

namespace Meldatec.Backend
{
    public class Exporter
    {
        private Cache _cache;
        private SynchronizedObservableCollection<ExportEntry> _entries;
        /// <summary>
        /// Filled by AbortExport and AbortAllExports; only QueryEntryCancelled reads it.
        /// </summary>
        private List<ExportEntry> _cancelledEntries;

        public Exporter(Cache cache)
        {
            _cache = cache;
            _entries = new SynchronizedObservableCollection<ExportEntry>();
            _cancelledEntries = new List<ExportEntry>();
        }

        public SynchronizedObservableCollection<ExportEntry> Entries
        {
            get
            {
                return _entries;
            }
        }

        #region Queueing methods

        /// <summary>
        /// New entries go to index 0, so the newest job is listed first.
        /// </summary>
        public void BeginExport(ExportEntry entry)
        {
            _entries.Insert(0, entry);
        }

        /// <summary>
        /// Only records the request. The entry's Status does not change until OnEntryCancelled is
        /// called.
        /// </summary>
        public void AbortExport(ExportEntry entry)
        {
            _cancelledEntries.Add(entry);
        }

        /// <summary>
        /// Marks every entry currently listed, including finished ones, so an entry can appear more
        /// than once in the cancelled list.
        /// </summary>
        public void AbortAllExports()
        {
            _cancelledEntries.AddRange(_entries);
        }

        /// <summary>
        /// Removes entries with any Status other than Pending or InProgress. Removal happens in a
        /// second pass, so _entries is not changed while it is being enumerated.
        /// </summary>
        public void Cleanup()
        {
            var toRemove = new List<ExportEntry>();
            foreach (var entry in _entries)
            {
                if (entry.Status != ExportStatus.Pending &&
                    entry.Status != ExportStatus.InProgress)
                {
                    toRemove.Add(entry);
                }
            }
            foreach (var entry in toRemove)
            {
                _entries.Remove(entry);
            }
        }

        #endregion

        /// <summary>
        /// Linear scan with the list's default equality, which for a DependencyObject means the
        /// same instance.
        /// </summary>
        public bool QueryEntryCancelled(ExportEntry entry)
        {
            return _cancelledEntries.Contains(entry);
        }

        #region Callback methods

        delegate void DummyDelegate();

        /// <summary>
        /// Invoke blocks the caller until the action has run on the UI thread at DataBind priority.
        /// With no application or dispatcher, the action is dropped. The cast gives the lambda a
        /// concrete delegate type that Invoke accepts.
        /// </summary>
        void ExecuteOnUIThread(Action action)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null)
                return;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.DataBind, (DummyDelegate)(() => action()));
        }

        /// <summary>
        /// A null entry is ignored here and in the other three callbacks.
        /// </summary>
        internal void OnEntryStarted(ExportEntry entry)
        {
            if (entry == null)
                return;
            ExecuteOnUIThread(() => { entry.Status = ExportStatus.InProgress; });
        }

        internal void OnEntryUpdated(ExportEntry entry, long position, long size)
        {
            if (entry == null)
                return;
            ExecuteOnUIThread(() =>
            {
                // Size is set before Position, so the Position callback works out the percentage
                // against the new size.
                entry.Size = size;
                entry.Position = position;
            });
        }

        /// <summary>
        /// A false succeeded sets the entry to Error.
        /// </summary>
        internal void OnEntryFinished(ExportEntry entry, bool succeeded)
        {
            if (entry == null)
                return;
            ExecuteOnUIThread(() =>
            {
                if (succeeded)
                {
                    entry.Status = ExportStatus.Complete;
                }
                else
                {
                    entry.Status = ExportStatus.Error;
                }
            });
        }

        internal void OnEntryCancelled(ExportEntry entry)
        {
            if (entry == null)
                return;
            ExecuteOnUIThread(() => { entry.Status = ExportStatus.Cancelled; });
        }

        #endregion
    }
}
