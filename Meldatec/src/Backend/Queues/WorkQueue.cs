/*
 * Runs queued operations on two background worker threads. Operations that are not ephemeral are
 * persisted to the data cache, so Load can restore them in priority order. Enqueue places each
 * operation by priority, indexes its pending changes by type and primary key, and wakes a worker.
 * Each worker calls RunOne, which takes the head operation only if the conflict table finds no
 * clash with running or earlier queued work, executes its implementation, then either puts it back
 * at the head to retry or completes it. Completion removes the operation's record and pending
 * space in one transaction and raises Quiesced when nothing is left. A second part caches, per
 * type, each object's service id and version, mirrored in the OperationMappings table and cleared
 * whenever the queue drains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;
using System.Windows;

using Meldatec;
using Meldatec.Backend;
using Meldatec.Collections;
using Meldatec.Diagnostics;
using Meldatec.Operations;
using Meldatec.ObjectModel;
using Meldatec.UI;
using MeldatecUtilities;

namespace Meldatec.Backend.Queues
{
    /// <summary>
    /// State is shared between calling threads, the two workers and the WPF dispatcher thread.
    /// _syncRoot guards _operations and _processing. The change indexes, each per-type mapping
    /// dictionary and each per-type change dictionary are locked on themselves, so no single lock
    /// covers all of the queue's state.
    /// </summary>
    public class WorkQueue : IQueue, IDisposable
    {
        /// <summary>
        /// Number of worker threads the constructor starts. Dispose also calls Set on
        /// _processingRequest this many times, so both uses stay in step when the value changes.
        /// </summary>
        private const int WorkQueueWorkerCount = 2;

        //
        // Button ids of the result dialogs
        //
        private const int OfflineButton = 0;
        /// <summary>
        /// These ids are compared in ShowResultDialog against taskResult.ButtonData.Value, so each
        /// must stay distinct. Each dialog offers only some of them.
        /// </summary>
        private const int RetryButton = 1;
        private const int CloseButton = 2;
        private const int IgnoreButton = 3;

        //
        // Stores the conflict table to speed up queue operations
        //
        Dictionary<OperationOpcode, ConflictTableEntry> _conflictTable;

        //
        // Cache and memory datastores and other core bits
        //
        Cache        _cache;
        DataCache    _dataCache;
        /// <summary>
        /// Lock for _operations and _processing. Complete takes it around its empty-queue check,
        /// and the Fixup methods hold it while they commit edits to queued operations, so those
        /// database writes block Enqueue and Dequeue until they finish.
        /// </summary>
        object       _syncRoot;

        //
        // The queue of pending operations
        //
        FastLinkedList<Operation> _operations;
        /// <summary>
        /// Operations Dequeue has handed to a worker that are not yet completed or put back.
        /// HasConflicts checks each new head against these with isProcessing true, and Count,
        /// IsOnlyReads and GetWriteStatus include them.
        /// </summary>
        List<Operation>           _processing;

        //
        // Synchronization events
        //     - RequestEvent is signalled when a system requests more work
        //     - CompleteEvent is signalled after a work completes
        //
        AutoResetEvent _processingRequest;
        /// <summary>
        /// Set by Complete after every operation it finishes.
        /// </summary>
        AutoResetEvent _processingCompleteEvent;

        //
        // State for running/paused/stopped
        //     - Waiter event is how idle threads are awoken
        //     - WaitingThreads counts the current idle count
        //
        int      _waitingThreads;
        /// <summary>
        /// Monitor object that workers wait on after RunOne finds nothing runnable. RunOne pulses
        /// all waiters when an operation completes, so a head that was blocked by the finished
        /// operation is tried again. _waitingThreads, changed only under this lock, lets RunOne
        /// skip the pulse when no worker waits.
        /// </summary>
        object   _waiterEvent;

        // 
        // Pause/Resume stuff
        //
        bool     _isRunning;
        /// <summary>
        /// Monitor object that paused workers wait on; Resume and Dispose pulse it. _isRunning
        /// starts false, so workers stay paused here until the first Resume.
        /// </summary>
        object   _runningEvent;

        //
        // Worker threads
        //
        List<Thread> _threads;

        //
        // Modal error handling
        //     - A semaphore used to ensure we only show one modal dialog at a time
        //     - The boolean is true if a modal dialog is being shown
        //     - ModalEvent is signalled if the modal dialog is closed
        //
        Semaphore  _dialogSemaphore;
        /// <summary>
        /// Set by a worker after it takes _dialogSemaphore, and cleared under _dialogEvent by the
        /// dialog method on the dispatcher thread. While it is true, a worker that reaches the
        /// dialog check waits on _dialogEvent instead of running work.
        /// </summary>
        bool       _isDialogUp;
        /// <summary>
        /// Monitor object for waiting out an open dialog; both dialog methods and Dispose pulse it.
        /// </summary>
        object     _dialogEvent;


        //
        // Events
        //
        public event EventHandler<WorkQueueEventArgs> Enqueued;
        /// <summary>
        /// Each event is raised synchronously on the thread doing the work, with no queue lock
        /// held. Enqueued fires after insertion. RunningOne fires before the implementation is
        /// created. RanOne fires after the operation was retried or completed.
        /// </summary>
        public event EventHandler<WorkQueueEventArgs> RunningOne;
        public event EventHandler<WorkQueueEventArgs> RanOne;
        /// <summary>
        /// Raised by Complete only when its removal left both the running and the queued list
        /// empty.
        /// </summary>
        public event EventHandler Quiesced;
        /// <summary>
        /// Raised by the State setter, with the old and new values, only when the computed state
        /// differs from the stored one.
        /// </summary>
        public event EventHandler<QueueEventArgs> StateChanged;

        //
        // Disposal stuff
        //
        bool _isDisposed;
        /// <summary>
        /// Read by ShowResultDialog before it shows a generic failure dialog. It is set after such
        /// a dialog is handled, and reset by the release checks at the end of both dialog methods.
        /// </summary>
        bool _ignoreFailures;

        //
        // Current queue state
        //
        QueueState _state;

        //
        // Local change tracking
        //
        Dictionary<long, Meldatec.ObjectModel.OperationChange[]> _changes = new Dictionary<long, Meldatec.ObjectModel.OperationChange[]>();
        /// <summary>
        /// _changes maps an operation's UniqueID to its change array, which RemoveChanges needs.
        /// _changeLookup indexes the same OperationChange objects by target type, then primary key,
        /// to a list gathered from all queued operations. The two structures are locked separately,
        /// so they are not updated as one step.
        /// </summary>
        TypeLookup<Dictionary<long, List<Meldatec.ObjectModel.OperationChange>>> _changeLookup = new TypeLookup<Dictionary<long, List<Meldatec.ObjectModel.OperationChange>>>();

        //
        // Service ID / version mappings of the objects referenced by queued operations
        //
        TypeLookup<Dictionary<long, OperationMapping>> _mappings = new TypeLookup<Dictionary<long, OperationMapping>>();

        /// <summary>
        /// Clears both change indexes while holding the _changes lock. AbortAll calls it after
        /// emptying the queue.
        /// </summary>
        private void  RemoveAllChanges()
        {
            lock (_changes)
            {
                _changes.Clear();
                _changeLookup.Clear();
            }
        }

        /// <summary>
        /// Records an operation's changes in both indexes: the whole array under its id in
        /// _changes, then each change appended to the list for its TargetType and PrimaryKey. Null
        /// or empty arrays are ignored, so such operations leave no entry for RemoveChanges to
        /// find. A second call with the same id replaces the _changes entry but appends the changes
        /// to the per-key lists again.
        /// </summary>
        private void  AddChanges(long operationId, OperationChange[] pendingChanges)
        {
            if ((pendingChanges == null) || (pendingChanges.Length == 0))
                return;

            lock (_changes)
            {
                _changes[operationId] = pendingChanges;
            }

            foreach (OperationChange change in pendingChanges)
            {
                // The TypeLookup indexer gives null for a type not seen yet. The dictionary
                // returned by AddIfNeeded is the one filled below, and GetChanges uses the same
                // pattern.
                Dictionary<long, List<OperationChange>> primaryKeyLookup = _changeLookup[change.TargetType];
                if (primaryKeyLookup == null)
                    primaryKeyLookup = _changeLookup.AddIfNeeded(change.TargetType, new Dictionary<long, List<OperationChange>>());

                // Locking the per-type dictionary lets changes for different types be recorded in
                // parallel. The same lock guards the lists inside it, which GetChanges copies
                // while holding it.
                lock (primaryKeyLookup)
                {
                    List<OperationChange> changeList;
                    if (!primaryKeyLookup.TryGetValue(change.PrimaryKey, out changeList))
                    {
                        changeList = new List<OperationChange>();
                        primaryKeyLookup.Add(change.PrimaryKey, changeList);
                    }
                    changeList.Add(change);
                }
            }
        }

        /// <summary>
        /// Undoes AddChanges for one operation. It takes the array out of _changes under that lock,
        /// then removes each change from its type and key list. An id with no entry, because it had
        /// no changes or was already removed, returns at once. Emptied lists stay in the per-key
        /// dictionary, so GetChanges can later return an empty array for that key instead of null.
        /// </summary>
        private void RemoveChanges(long operationId)
        {
            //
            // Remove it from the change list
            //
            OperationChange[] pendingChanges;
            lock (_changes)
            {
                if (!_changes.TryGetValue(operationId, out pendingChanges))
                    return;
                else
                    _changes.Remove(operationId);
            }

            //
            // Do we have any lookups?
            //
            foreach (OperationChange change in pendingChanges)
            {
                Dictionary<long, List<OperationChange>> primaryKeyLookup = _changeLookup[change.TargetType];
                if (primaryKeyLookup != null)
                {
                    lock (primaryKeyLookup)
                    {
                        List<OperationChange> changeList;
                        if (primaryKeyLookup.TryGetValue(change.PrimaryKey, out changeList))
                            if (changeList.Contains(change))
                                changeList.Remove(change);
                    }
                }
            }
        }

        /// <summary>
        /// True when any change recorded for T with this primary key has the given ChangeType. It
        /// works on the snapshot GetChanges returns, so an operation enqueued or completed just
        /// after the copy is not reflected.
        /// </summary>
        public bool HasPendingChange<T>(long primaryKey, ChangeType changeType) where T : BaseObject
        {
            OperationChange[] changes = GetChanges<T>(primaryKey);
            if ((changes == null) || (changes.Length == 0))
                return false;

            foreach (OperationChange change in changes)
            {
                if (change.ChangeType == changeType)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Like the overload above, but a change of the right type matches only if it marks all
        /// properties changed or lists targetProperty, compared with exact, case-sensitive string
        /// equality. A change that has neither AllPropertiesChanged nor a PropertiesChanged list
        /// does not match.
        /// </summary>
        public bool HasPendingChange<T>(long primaryKey, ChangeType changeType, string targetProperty) where T : BaseObject
        {
            OperationChange[] changes = GetChanges<T>(primaryKey);
            if ((changes == null) || (changes.Length == 0))
                return false;

            foreach (OperationChange change in changes)
            {
                if (change.ChangeType != changeType)
                    continue;
                if (change.AllPropertiesChanged)
                    return true;
                if (change.PropertiesChanged != null)
                {
                    foreach (string property in change.PropertiesChanged)
                        if (property == targetProperty)
                            return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a copy, taken under the per-type lock, of the pending changes against T with
        /// this key, or null when nothing was ever recorded for that key. The key is typeof(T), the
        /// same kind of key AddChanges builds from change.TargetType. Looking up a type for the
        /// first time creates its empty dictionary as a side effect.
        /// </summary>
        public OperationChange[] GetChanges<T>(long primaryKey) where T : BaseObject
        {
            Dictionary<long, List<OperationChange>> primaryKeyLookup = _changeLookup[typeof(T)];
            if (primaryKeyLookup == null)
                primaryKeyLookup = _changeLookup.AddIfNeeded(typeof(T), new Dictionary<long, List<OperationChange>>());

            lock (primaryKeyLookup)
            {
                List<OperationChange> changeList;
                if (primaryKeyLookup.TryGetValue(primaryKey, out changeList))
                    return changeList.ToArray();
            }
            return null;
        }
 
        /// <summary>
        /// The cache must be non-null, since its DataCache is read at once. Workers start before
        /// SetupConflictTable runs. They still block, because _isRunning starts false, and Dequeue,
        /// the first reader of _conflictTable, is reached only after a Resume.
        /// </summary>
        public WorkQueue(Cache cache)
        {
            //
            // Activate data stores
            //
            _cache = cache;
            _dataCache = cache.DataCache;

            //
            // Core variables
            //
            _syncRoot = new object();
            _operations = new FastLinkedList<Operation>();
            // Capacity 5 is only the initial size of the list.
            _processing = new List<Operation>(5);

            _processingRequest = new AutoResetEvent(false);
            _processingCompleteEvent = new AutoResetEvent(false);

            _runningEvent = new object();

            _waiterEvent = new object();

            // Semaphore with one slot. A worker takes it before posting a dialog, and the dialog
            // method releases it on the dispatcher thread. A second worker that needs a dialog
            // blocks in WaitOne until the first dialog has closed.
            _dialogSemaphore = new Semaphore(1, 1);
            _dialogEvent = new object();

            //
            // Start our thread workers
            //
            _threads = new List<Thread>();
            for (int i = 0; i < WorkQueueWorkerCount; ++i)
            {
                // Each thread sets its own name, background flag and lowered priority at the start
                // of WorkQueueWorker.
                Thread thread = new Thread(WorkQueueWorker);
                thread.Start();
                _threads.Add(thread);
            }

            //
            // Initialize the conflict table for operation ordering
            //
            SetupConflictTable();
        }

        /// <summary>
        /// Sets _isDisposed, then wakes every wait a worker can be in (paused, idle on
        /// _processingRequest, or behind a dialog) and interrupts the threads, so each loop sees
        /// the flag and ends. It returns without joining the threads. An interrupt reaches a thread
        /// at its next blocking call, which can fall inside a running operation.
        /// </summary>
        public void Dispose()
        {
            //
            // Check for re-entrant dispose and bail
            //
            if (_isDisposed)
                return;

            //
            // Note disposal and return all threads to pool
            //
            _isDisposed = true;
            // Pulsing under the lock wakes workers paused in Monitor.Wait; the loop's while
            // condition then ends them.
            lock (_runningEvent)
                Monitor.PulseAll(_runningEvent);
            // Each Set releases at most one worker waiting on the AutoResetEvent; surplus calls
            // collapse into a single pending signal. The Interrupt calls below reach any worker
            // these do not.
            for (int i = 0; i < WorkQueueWorkerCount; ++i)
                _processingRequest.Set();

            lock (_dialogEvent)
                Monitor.PulseAll(_dialogEvent);

            //
            // Kill running threads
            //
            foreach (Thread thread in _threads)
                thread.Interrupt();
            // The list is cleared without waiting for the threads to exit, so a second Dispose
            // finds nothing to interrupt.
            _threads.Clear();
        }

        /// <summary>
        /// Only clears the flag. A worker already inside RunOne finishes that operation, and each
        /// worker blocks on _runningEvent the next time its loop starts. Pause does not call
        /// UpdateState itself. At the next update, a queue holding work with nothing running
        /// reports Idle rather than Enqueued.
        /// </summary>
        public void Pause()
        {
            _isRunning = false;
        }

        /// <summary>
        /// The flag is set before the pulse, so woken workers pass the _isRunning check. Pulsing
        /// all wakes every paused worker at once.
        /// </summary>
        public void Resume()
        {
            _isRunning = true;
            lock (_runningEvent)
                Monitor.PulseAll(_runningEvent);
        }

        /// <summary>
        /// Reads the running count without taking _syncRoot, so the result can change right after
        /// it is read.
        /// </summary>
        public bool IsProcessing
        {
            get { return (_processing.Count > 0); }
        }

        /// <summary>
        /// Both counts are read under one _syncRoot hold, so an operation that Dequeue or ReEnqueue
        /// is moving between the lists is counted exactly once.
        /// </summary>
        public int Count
        {
            get
            {
                int count;
                lock (_syncRoot)
                    count = _processing.Count + _operations.Count;
                return count;
            }
        }

        /// <summary>
        /// False as soon as any running or queued operation's implementation type carries an
        /// OperationOpcodeAttribute with IsWrite set. Types without the attribute count as reads,
        /// and an empty queue gives true.
        /// </summary>
        public bool IsOnlyReads
        {
            get
            {
                lock (_syncRoot)
                {
                    foreach (Operation operation in _processing)
                    {
                        // The attribute is looked up by reflection for every operation on every
                        // call, all while _syncRoot is held, so Enqueue and Dequeue wait for the
                        // whole scan.
                        OperationOpcodeAttribute attr = (Attribute.GetCustomAttribute(OperationImpl.GetOperationType(operation),
                                                          typeof(OperationOpcodeAttribute)) as OperationOpcodeAttribute);
                        if (attr != null)
                        {
                            if (attr.IsWrite)
                                return false;
                        }
                    }

                    foreach (Operation operation in _operations)
                    {
                        OperationOpcodeAttribute attr = (Attribute.GetCustomAttribute(OperationImpl.GetOperationType(operation),
                                                          typeof(OperationOpcodeAttribute)) as OperationOpcodeAttribute);
                        if (attr != null)
                        {
                            if (attr.IsWrite)
                                return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// True when GetWriteStatus finds a write among the running or queued operations.
        /// </summary>
        public bool HasPendingWrites
        {
            get { return GetWriteStatus(false); }
        }

        /// <summary>
        /// True when GetWriteStatus finds no write among the running or queued operations.
        /// </summary>
        public bool IsSafeToExit
        {
            get { return !GetWriteStatus(true); }
        }

        /// <summary>
        /// Checks running operations first, then queued ones, and returns on the first write found.
        /// An operation whose type lacks OperationOpcodeAttribute is not counted as a write.
        /// </summary>
        private bool GetWriteStatus(bool ignoreInternal)
        {
            lock (_syncRoot)
            {
                //
                // Check active operations first, as these may turn into writes.
                //
                if (_processing.Count > 0)
                    foreach (Operation operation in _processing)
                    {
                        OperationOpcodeAttribute attr = (Attribute.GetCustomAttribute(OperationImpl.GetOperationType(operation),
                                                          typeof(OperationOpcodeAttribute)) as OperationOpcodeAttribute);

                        if (attr != null)
                        {
                            if (attr.IsWrite)
                                return true;
                        }
                    }

                //
                // Check queued operations
                //
                if (_operations.Count > 0)
                    foreach (Operation operation in _operations)
                    {
                        OperationOpcodeAttribute attr = (Attribute.GetCustomAttribute(OperationImpl.GetOperationType(operation),
                                                          typeof(OperationOpcodeAttribute)) as OperationOpcodeAttribute);

                        if (attr != null)
                        {
                            if (attr.IsWrite)
                                return true;
                        }
                    }
            }

            //
            // If we get here, we're free of writes
            //
            return false;
        }

        /// <summary>
        /// Must run before workers are resumed. It replaces both lists with the persisted
        /// operations in the order the query gives, Priority then UniqueID. Anything in _processing
        /// is dropped rather than put back. The change indexes are refilled from each operation's
        /// PendingChanges, then the mapping cache and State are rebuilt.
        /// </summary>
        public void Load()
        {
            //
            // this gets called at the beginning of the application, before any operations run, and 
            // before the service offline thread is launched.
            //
            using (DataConnection dc = DataConnection.FromThreadContext(_cache.DataCache))
            {
                //
                // Restore all of our queued operations
                //
                List<Operation> operations = _dataCache.GetObjects<Operation>(dc, null, 0, "Priority ASC, UniqueID ASC");
                // AddChanges runs while _syncRoot is held, so this is one place where the _changes
                // lock is taken inside _syncRoot.
                lock (_syncRoot)
                {
                    _operations.Clear();
                    _processing.Clear();

                    foreach (Operation operation in operations)
                    {
                        // Restored operations are appended directly, without Enqueue's priority
                        // placement, events or a _processingRequest signal. A worker finds them by
                        // checking the count on its next loop pass.
                        _operations.Enqueue(operation);

                        //
                        // Load up the pending changes list too
                        //
                        AddChanges(operation.UniqueID, operation.PendingChanges);
                    }
                }

                //
                // Load our serviceID/version LUT
                //
                LoadCaches(dc);

                //
                // Sync up internal state
                //
                UpdateState();
            }
        }

        /// <summary>
        /// Always enqueues a new Normal priority validate, even when one is already pending.
        /// </summary>
        public bool EnqueueValidate(DataConnection dc)
        {
            return (EnqueueValidate(dc, OperationPriority.Normal, false));
        }

        /// <summary>
        /// With onlyIfNeeded, it returns true without enqueuing when any running or queued
        /// operation's Type string contains "Validate", a substring test on the stored type name.
        /// Otherwise it returns Enqueue's result, which is false if persisting or queuing failed.
        /// </summary>
        public bool EnqueueValidate(DataConnection dc, OperationPriority priority, bool onlyIfNeeded)
        {
            if (onlyIfNeeded)
            {
                //
                // If there is an existing Validate, skip the whole thing
                //
                lock (_syncRoot)
                {
                    foreach (Operation operation in _processing)
                        if (operation.Type.Contains("Validate"))
                            return true;

                    for (LinkedListEntry<Operation> entry = _operations.HeadEntry; entry != null; entry = entry.Next)
                        if (entry.Value.Type.Contains("Validate"))
                            return true;
                }
            }

            Operation operation2 = Operation.Create(_dataCache, typeof(ValidateImpl), priority, null);
            return Enqueue(dc, operation2);
        }

        /// <summary>
        /// Enqueues a Normal priority SetActive operation and returns Enqueue's result.
        /// </summary>
        public bool EnqueueSetActive(DataConnection dc)
        {
            Operation operation = Operation.Create(_dataCache, typeof(SetActiveImpl),
                                                   OperationPriority.Normal, null);

            return Enqueue(dc, operation);
        }

        public bool Enqueue(DataConnection dc, Operation operation)
        {
            return Enqueue(dc, operation, null);
        }

        /// <summary>
        /// With Immediate priority, enqueuer chooses the insertion point; other priorities ignore
        /// it. Any exception from id allocation through the Enqueued handlers returns false without
        /// UpdateState, and earlier steps are not undone. A handler that throws after insertion
        /// therefore leaves the operation queued, persisted and indexed, yet Enqueue returns false.
        /// </summary>
        public bool Enqueue(DataConnection dc, Operation operation, Operation enqueuer)
        {
            try
            {
                // The id is allocated first because it keys the database record, the memory cache
                // entry and _changes. Mappings are then created for each referenced album,
                // section, image, rendition and audio clip not yet cached, reading ServiceID and
                // Version from the object's own table. Ids that are already mapped keep their
                // stored values.
                operation.UniqueID = _cache.AllocateID();

                //
                // Preload mappings for all items we reference
                //
                EnsureMappingsPresent<LocalAlbum>(dc, operation.AlbumIDs);
                EnsureMappingsPresent<LocalSection>(dc, operation.SectionIDs);
                EnsureMappingsPresent<LocalImage>(dc, operation.ImageIDs);
                EnsureMappingsPresent<LocalImageRendition>(dc, operation.RenditionIDs);
                EnsureMappingsPresent<LocalAudioClip>(dc, operation.AudioClipIDs);

                // EphemeralAttribute is looked up on SystemType with inherit set to true, and an
                // operation without a SystemType counts as persistent. Ephemeral operations live
                // only in the memory cache, so Load cannot restore them after a restart, and
                // Complete skips the database removal for them.
                bool isEphemeral = (operation.SystemType != null) && operation.SystemType.IsDefined(typeof(EphemeralAttribute), true);
                if (!isEphemeral)
                {
                    //
                    // Bind operation to the database and wait until done
                    //
                    if (!_dataCache.AddObject<Operation>(dc, operation))
                        return false;
                }
                else
                {
                    //
                    // Ephemeral operations don't get a database entry
                    //
                    _dataCache.InsertIntoMemoryCache<Operation>(operation.UniqueID, operation);
                }

                //
                // Load up the queued pending changes list too
                //
                AddChanges(operation.UniqueID, operation.PendingChanges);

                // All placement happens under _syncRoot, so Dequeue never sees a half-linked list.
                lock (_syncRoot)
                {
                    //
                    // Insert the operation into the queue depending on its priority
                    //
                    switch (operation.Priority)
                    {
                        // The operation goes right after its enqueuer if the enqueuer is still in
                        // the queued list. A null enqueuer, or one that is running and so sits in
                        // _processing, is not found, and the operation goes to the head. Several
                        // Immediate operations from one running enqueuer therefore end up in
                        // reverse order, the last one enqueued first.
                        case OperationPriority.Immediate:
                            // Immediate get inserted after the thing that created it, otherwise
                            // we'll put it at the head of the list
                            {
                                bool inserted = false;
                                for (LinkedListEntry<Operation> entry = _operations.HeadEntry; entry != null; entry = entry.Next)
                                {
                                    if (entry.Value == enqueuer)
                                    {
                                        _operations.InsertAfter(operation, entry);
                                        inserted = true;
                                        break;
                                    }
                                }

                                if (!inserted)
                                    _operations.InsertAtHead(operation);
                            }
                            break;

                        // A High operation goes before the first Low one, unless it conflicts with
                        // something from that Low onward. In that case it goes just after the last
                        // conflicting entry. With no Low entry at all it goes to the tail.
                        case OperationPriority.High:
                            {
                                // High priority go after normal priority but before anything
                                // Queued after a low, because they may be blocked on the low
                                LinkedListEntry<Operation> entry;
                                for (entry = _operations.HeadEntry; entry != null; entry = entry.Next)
                                {
                                    if (entry.Value.Priority == OperationPriority.Low)
                                        break;
                                }

                                if (entry == null)
                                {
                                    _operations.Enqueue(operation);
                                    break;
                                }
                                else if (entry.Value.Priority != OperationPriority.Low)
                                {
                                    _operations.Enqueue(operation);
                                    break;
                                }

                                // Example: queue [N1, L1, L2, N2] and a High operation that
                                // conflicts only with L2. The scan starts at L1, moves before to
                                // N2 when it meets L2, and the result is [N1, L1, L2, H, N2]. If
                                // nothing conflicts, before stays at L1 and H lands ahead of it.
                                LinkedListEntry<Operation> before = entry;
                                while (entry != null)
                                {
                                    // isProcessing is false here, so AllowThroughValidate rules
                                    // never count as conflicts, and Coalesce results do not count
                                    // either.
                                    if (InConflict(operation, entry.Value, false))
                                        before = entry.Next;
                                    entry = entry.Next;
                                }

                                // before is null only when the last conflicting entry is the tail;
                                // the operation then goes to the end.
                                if (before == null)
                                {
                                    _operations.Enqueue(operation);
                                    break;
                                }

                                _operations.InsertBefore(operation, before);
                                break;
                            }

                        // Low work always goes to the tail.
                        case OperationPriority.Low:
                            _operations.Enqueue(operation);
                            break;

                        // Normal goes ahead of all High and Low work but behind the Normal work
                        // already queued, so Normal operations run in the order they were enqueued.
                        case OperationPriority.Normal:
                            {
                                // The walk passes every entry whose Priority value is at most
                                // Normal's, and stops at the first one that compares greater. The
                                // operation goes before that entry, or at the tail if there is
                                // none, so the placement follows the enum's numeric order.
                                LinkedListEntry<Operation> entry = _operations.HeadEntry;
                                while (entry != null && entry.Value.Priority <= OperationPriority.Normal)
                                    entry = entry.Next;
                                if (entry == null)
                                    _operations.Enqueue(operation);
                                else
                                    _operations.InsertBefore(operation, entry);
                            }
                            break;
                    }
                }

                //
                // Update space quota values (if required)
                //
                if (operation.SpaceDelta != 0)
                {
                    // SpaceDelta is added to the root's pending space here, and Complete pays the
                    // same amount down. Without a local root nothing is recorded here.
                    LocalRoot root = _cache.GetLocalRoot();
                    if (root != null)
                        root.AddPendingSpace(dc, operation.SpaceDelta);
                }

                //
                // Release 1 waiting thread
                //
                _processingRequest.Set();

                //
                // Trigger callback endpoints
                // 
                OnEnqueued(operation);
            }
            catch (Exception)
            {
                // The catch also covers _processingRequest.Set and the Enqueued handlers, so an
                // exception there makes Enqueue return false after the operation was already
                // queued.
                return false;
            }

            //
            // Sync our queue state to the host
            //
            UpdateState();
            return true;
        }

        /// <summary>
        /// Only ever takes the head. If the head conflicts, it returns null even when operations
        /// behind it could run, and RunOne treats null as nothing runnable. For the head, the
        /// queued-ahead part of HasConflicts ends at once, so only running operations matter. The
        /// check and the move into _processing share one _syncRoot hold, so two workers cannot take
        /// the same operation.
        /// </summary>
        private Operation Dequeue()
        {
            Operation operation;
            lock (_syncRoot)
            {
                if (_operations.Count == 0)
                    return null;

                operation = _operations.Head;

                //
                // Implement conflict checking: if this operation conflicts
                // with any currently running operation, defer it for later.
                //
                if (HasConflicts(operation))
                {
                    //
                    // If we have conflicts, stop processing this operation
                    //
                    return null;
                }

                //
                // All operations should be inspected for conflicts before
                // dequeuing, so that currently queued operations do not
                // need to be inspected for conflicts every time we dequeue.
                //
                _operations.Remove(_operations.HeadEntry);
                _processing.Add(operation);
            }
            return operation;
        }

        /// <summary>
        /// Puts a running operation back at the head rather than at its old place, so it is the
        /// next candidate Dequeue sees. It then updates State and sets _processingRequest once to
        /// wake a worker.
        /// </summary>
        private void ReEnqueue(Operation operation)
        {
            lock (_syncRoot)
            {
                _operations.InsertAtHead(operation);
                _processing.Remove(operation);
            }

            //
            // Update our queuestate
            //
            UpdateState();

            //
            // Send wakeup calls
            //
            _processingRequest.Set();
        }

        /// <summary>
        /// Inside one transaction it removes a finished operation from _processing, from the memory
        /// cache and, unless ephemeral, from the database. It pays down its space, and clears all
        /// mappings if nothing is left. On an exception the transaction is rolled back, the error
        /// is reported and false is returned. By then the operation has already left _processing
        /// and is not put back, and its changes stay indexed.
        /// </summary>
        private bool Complete(Operation operation)
        {
            //
            // Remove the completed operation from the database and update
            // our own query bookkeping
            //
            bool cleanCompleted = false;
            using (DataConnection dc = DataConnection.FromThreadContext(_cache.DataCache))
            {
                using (IDbTransaction dt = dc.BeginTransaction())
                {
                    try
                    {
                        //
                        // Drop it from our internal lists
                        //
                        lock (_syncRoot)
                            _processing.Remove(operation);

                        //
                        // Remove the operation from the database
                        //
                        bool isEphemeral = (operation.SystemType != null) && operation.SystemType.IsDefined(typeof(EphemeralAttribute), true);
                        // The memory cache removal is unconditional because Enqueue places
                        // ephemeral operations there.
                        _dataCache.RemoveFromMemoryCache<Operation>(operation.UniqueID);
                        if (!isEphemeral)
                            _dataCache.RemoveObject<Operation>(dc, operation.UniqueID);

                        //
                        // If the queue is now completely empty, dump all of our
                        // revision ID mappings since we can't gurantee consistency.
                        //
                        lock (_syncRoot)
                        {
                            // Both lists are checked together under _syncRoot. ClearAllMappings
                            // empties both the in-memory cache and the OperationMappings table.
                            if ((_processing.Count == 0) && (_operations.Count == 0))
                            {
                                cleanCompleted = true;
                                ClearAllMappings(dc);
                            }
                        }

                        //
                        // Paydown space resources if required
                        //
                        if (operation.SpaceDelta != 0)
                        {
                            LocalRoot root = _cache.GetLocalRoot();
                            if (root != null)
                                root.CompletePendingSpace(dc, operation.SpaceDelta);
                        }

                        // The commit covers the database removal and the space paydown. The
                        // in-memory list change has already happened and is not part of the
                        // transaction.
                        dt.Commit();
                    }
                    catch (Exception e)
                    {
                        dt.Rollback();
                        Reporter.Report(ReportEvent.FromException(_cache.Credentials, "WorkQueue.Complete", e, true), false);
                        return false;
                    }
                }
            }

            //
            // Remove the changes
            //
            RemoveChanges(operation.UniqueID);

            // Signal the processing complete, and also report queue cleared
            _processingCompleteEvent.Set();
            // Quiesced is raised after the commit, once the changes are removed, with no lock
            // held.
            if (cleanCompleted)
                OnQuiesced();

            return true;
        }

        /// <summary>
        /// Does nothing while any operation is running, so it only ever drops queued work.
        /// Otherwise, in one transaction, it clears the queued list, deletes every persisted
        /// Operation and clears mappings and change indexes, then updates State. It pays down no
        /// pending space and does not raise Quiesced.
        /// </summary>
        public void AbortAll()
        {
            lock (_syncRoot)
            {
                if (_processing.Count > 0)
                    return;
            }

            // The running check above and the clear below are separate _syncRoot holds.
            using (DataConnection dc = DataConnection.FromThreadContext(_cache.DataCache))
            {
                using (IDbTransaction dt = dc.BeginTransaction())
                {
                    try
                    {
                        //
                        // Destroy the queue
                        //
                        lock (_syncRoot)
                            _operations.Clear();

                        //
                        // Forcibly destroy the queue database
                        //
                        _cache.DataCache.RemoveAll<Operation>(dc);

                        //
                        // Clear mappings
                        //
                        ClearAllMappings(dc);

                        //
                        // Clear local changes
                        //
                        RemoveAllChanges();

                        dt.Commit();
                    }
                    catch (Exception e)
                    {
                        // After a rollback, the queued list and any caches already cleared in
                        // memory stay cleared; only the database side is restored.
                        dt.Rollback();
                        Reporter.Report(ReportEvent.FromException(_cache.Credentials, "WorkQueue.AbortAll", e, true), false);
                        return;
                    }
                }
            }

            UpdateState();
        }

        /// <summary>
        /// These four raisers invoke their handlers synchronously on the calling thread. A handler
        /// that throws passes the exception to whoever raised the event.
        /// </summary>
        private void OnEnqueued(Operation operation)
        {
            if (Enqueued != null)
                Enqueued(this, new WorkQueueEventArgs(operation));
        }

        private void OnRunningOne(Operation operation)
        {
            if (RunningOne != null)
                RunningOne(this, new WorkQueueEventArgs(operation));
        }

        private void OnRanOne(Operation operation, OperationResult result)
        {
            if (RanOne != null)
                RanOne(this, new WorkQueueEventArgs(operation, result));
        }


        private void OnQuiesced()
        {
            if (Quiesced != null)
                Quiesced(this, EventArgs.Empty);
        }

        /// <summary>
        /// Finds an AddImages operation, running or queued, whose ImageIDs contain imageId. It
        /// stores the image, the optional EXIF data and the renditions in that operation's
        /// parameter lookups, then commits the operation. It returns false when no such operation
        /// exists, and otherwise returns the commit's result. The second loop runs even after the
        /// first finds a match, so a queued match replaces a running one.
        /// </summary>
        public bool UpdateAddImagesImpl(DataConnection dc, long imageId, LocalImage image, LocalImageRendition[] renditions,
                                        LocalImageExif exif)
        {
            //
            // Look for any Operation-AddImage operations that contain this imageId
            // and alter its internal list of images and renditions
            //
            Operation operation = null;
            lock (_syncRoot)
            {
                foreach (Operation current in _processing)
                {
                    // An operation matches either by its resolved SystemType or by its stored Type
                    // string equal to the implementation's full type name, so operations without a
                    // resolved SystemType are still found.
                    if ((current.SystemType != null) && (current.SystemType == typeof(AddImagesImpl)) ||
                        (current.Type == typeof(AddImagesImpl).ToString()))
                    {
                        foreach (long item in current.ImageIDs)
                            if (item == imageId)
                            {
                                operation = current;
                                break;
                            }

                        if (operation != null)
                            break;
                    }
                }

                foreach (Operation current in _operations)
                {
                    if ((current.SystemType != null) && (current.SystemType == typeof(AddImagesImpl)) ||
                        (current.Type == typeof(AddImagesImpl).ToString()))
                    {
                        foreach (long item in current.ImageIDs)
                            if (item == imageId)
                            {
                                operation = current;
                                break;
                            }

                        if (operation != null)
                            break;
                    }
                }
            }

            //
            // Alter the found operation to include our new local image
            //
            if (operation == null)
                return false;
            else
            {
                // The operation is edited in place inside an UpdateContext and written with
                // Commit. This happens outside _syncRoot, and the operation may already be
                // running.
                using (UpdateContext context = new UpdateContext(operation))
                {
                    // The cast uses as, so the operation's parameters must be AddImagesParameters
                    // for the lookups below to be reached.
                    AddImagesParameters parameters = (operation.Parameters as AddImagesParameters);
                 
                    Dictionary<long, LocalImage> imageLookup = parameters.ImageLookup;
                    AddToDictionary(imageLookup, imageId, image);

                    if (exif != null)
                    {
                        Dictionary<long, LocalImageExif> exifLookup = parameters.ExifLookup;
                        AddToDictionary(exifLookup, imageId, exif);
                    }

                    Dictionary<long, LocalImageRendition[]> renditionLookup = parameters.RenditionLookup;
                    AddToDictionary(renditionLookup, imageId, renditions);

                    // The updated parameter object is set back on the operation before the commit,
                    // so the change is saved with it.
                    operation.AddParameters(parameters);

                    return context.Commit<Operation>(dc);
                }
            }
        }

        /// <summary>
        /// Replaces any existing value for the key while holding a lock on the dictionary itself,
        /// and always returns true.
        /// </summary>
        private bool AddToDictionary<T,V>(Dictionary<T,V> dictionary, T key, V newValue)
        {
            //
            // Add the object
            //
            lock (dictionary)
                dictionary[key] = newValue;
            return true;
        }

        /// <summary>
        /// Passes null for all three id arrays and no comparer.
        /// </summary>
        public bool IsOperationPending(Type type)
        {
            return IsOperationPending(type, (long[])null, (long[])null, (long[])null);
        }

        public bool IsOperationPending(Type type, long? albumId)
        {
            return IsOperationPending(type, albumId, null, null);
        }

        /// <summary>
        /// Each non-null id becomes a one-element array, and a null id stays null.
        /// </summary>
        public bool IsOperationPending(Type type, long? albumId, long? sectionId, long? imageId)
        {
            return IsOperationPending(type,
                                      albumId != null ? new long[] {albumId.Value} : null,
                                      sectionId != null ? new long[] {sectionId.Value} : null,
                                      imageId != null ? new long[] {imageId.Value} : null);
        }

        public bool IsOperationPending(Type type, long[] albumIds, long[] sectionIds, long[] imageIds)
        {
            return IsOperationPending(type, albumIds, sectionIds, imageIds, null);
        }

        /// <summary>
        /// True if any running or queued operation passes IsOperationSimilar. The whole scan holds
        /// _syncRoot, so the comparer delegate runs while Enqueue and Dequeue are blocked.
        /// </summary>
        public bool IsOperationPending(Type type, long[] albumIds, long[] sectionIds, long[] imageIds,
                                       OperationComparer comparer, params object[] comparerArguments)
        {
            lock (_syncRoot)
            {
                foreach (Operation current in _processing)
                    if (IsOperationSimilar(current, type, albumIds, sectionIds, imageIds, comparer, comparerArguments))
                        return true;

                foreach (Operation current in _operations)
                    if (IsOperationSimilar(current, type, albumIds, sectionIds, imageIds, comparer, comparerArguments))
                        return true;
            }
            return false;
        }

        /// <summary>
        /// The implementation type must match exactly. The three id arrays are then compared with
        /// BaseObject.CompareArrays, and only if all pass is the optional comparer called with
        /// comparerArguments.
        /// </summary>
        private bool IsOperationSimilar(Operation operation, Type type, long[] albumIds, long[] sectionIds, long[] imageIds, 
                                        OperationComparer comparer, object[] comparerArguments)
        {
            //
            // Basic checks
            //
            if (OperationImpl.GetOperationType(operation) != type)
                return false;
            if (!BaseObject.CompareArrays(operation.AlbumIDs, albumIds, true))
                return false;
            if (!BaseObject.CompareArrays(operation.SectionIDs, sectionIds, true))
                return false;
            if (!BaseObject.CompareArrays(operation.ImageIDs, imageIds, true))
                return false;

            //
            // Extended checks
            //
            if ((comparer != null) && !comparer(operation, comparerArguments))
                return false;

            return true;
        }

        //
        // Work queue thread entrypoint
        //
        private void WorkQueueWorker()
        {
            // Each pass of the loop below waits, in order, for: Resume, an active cache, a
            // non-empty queue, any open dialog and enough free disk space. Only then does it run
            // one operation.
            Thread thread = Thread.CurrentThread;
            thread.Name = "Work Queue Worker";
            // A background thread does not keep the process alive. The flag is cleared only around
            // RunOne, so shutting the process down waits for an operation that is running.
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.BelowNormal;

            bool idle = false;
            // _isDisposed is checked once per pass. A worker blocked further down leaves only
            // after one of Dispose's wake-ups or interrupts reaches it.
            while (!_isDisposed)
            {
                try
                {
                    //
                    // Block until allowed to run
                    //
                    if (!_isRunning)
                    {
                        idle = true;

                        try
                        {
                            // Monitor.Wait releases _runningEvent and returns after a pulse from
                            // Resume or Dispose, or after an interrupt. The loop then restarts and
                            // checks the disposed and running flags again.
                            lock (_runningEvent)
                                Monitor.Wait(_runningEvent);
                        }
                        catch (ThreadInterruptedException)
                        {
                        }

                        continue;
                    }
                    try
                    {
                        // If WaitUntilActive returns false, or the thread is interrupted while
                        // inside it, the loop restarts from the pause check.
                        if (!_cache.WaitUntilActive())
                            continue;
                    }
                    catch (ThreadInterruptedException)
                    {
                        continue;
                    }

                    //
                    // Block until there is work queued
                    //
                    bool queueSizeNonZero;
                    // Only the queued count matters here; work running on the other worker is not
                    // waited for.
                    lock (_syncRoot)
                    {
                        queueSizeNonZero = (_operations.Count > 0);
                    }

                    if (!queueSizeNonZero)
                    {
                        try
                        {
                            // Set by Enqueue, ReEnqueue and Dispose. An AutoResetEvent set while
                            // no worker waits stays signalled, so one later wait returns at once
                            // and the loop simply checks again.
                            _processingRequest.WaitOne();
                        }
                        catch (ThreadInterruptedException)
                        {
                        }

                        continue;
                    }

                    // The flag is read while holding _dialogEvent, and the dialog methods clear it
                    // and pulse under the same lock, so a worker cannot miss a dialog closing
                    // between its check and its wait.
                    lock (_dialogEvent)
                    {
                        if (_isDialogUp)
                        {
                            try
                            {
                                Monitor.Wait(_dialogEvent);
                            }
                            catch (ThreadInterruptedException)
                            {
                            }

                            continue;
                        }
                    }

                    // When the file cache reports no free space, this worker takes the dialog
                    // slot, marks a dialog as open and posts the disk-full dialog, then loops.
                    // This worker and the other one then wait on _dialogEvent until
                    // ShowDiskFullDialog clears the flag.
                    if (!_cache.FileCache.HasFreeSpace)
                    {
                        _dialogSemaphore.WaitOne();
                        _isDialogUp = true;

                        BeginShowDiskFullDialog();

                        continue;
                    }

                    //
                    // Run an operation
                    //
                    thread.IsBackground = false;

                    // RunOne returns false only when Dequeue found nothing runnable, because the
                    // queue was empty or its head conflicts. The worker then waits on _waiterEvent
                    // until RunOne completes some operation and pulses, or until Dispose
                    // interrupts. Example: worker A runs an album write while worker B finds the
                    // next head conflicting; B sleeps until A's completion pulses it.
                    if (!RunOne())
                    {
                        thread.IsBackground = true;
                        lock (_waiterEvent)
                        {
                            // The counter is changed only while holding _waiterEvent. The
                            // decrement sits in finally, so an interrupted wait still lowers the
                            // count.
                            _waitingThreads++;
                            try
                            {
                                Monitor.Wait(_waiterEvent);
                            }
                            catch (ThreadInterruptedException)
                            {
                            }
                            finally
                            {
                                _waitingThreads--;
                            }
                        }
                    }

                    //
                    // Send a status changed event. We do this after finishing each operation.
                    // This isn't exactly correct when no files are being transfered, because
                    // the operation might not be file based. However, there's minimal harm
                    // on events we don't need.
                    //
                    _cache.RequestStatusUpdate();
                }
                catch (ThreadAbortException)
                {
                    //
                    // Just return from the function - don't bother getting
                    // back into the loop.
                    //
                }
                catch (ThreadInterruptedException)
                {
                    //
                    // Ignore and keep going
                    //
                }
                catch (Exception e)
                {
                    // Any other exception is reported and the loop goes on to its next pass.
                    Reporter.Report(ReportEvent.FromException(_cache.Credentials, "WorkQueue.WorkQueueWorker", e, true), false);
                }
                finally
                {
                    // Whatever happened in this pass, the thread becomes a background thread again
                    // before the next one.
                    thread.IsBackground = true;
                }

                //
                // Sync up the queue state, and re-save to database. Dispose may interrupt the
                // worker here too.
                //
                try
                {
                    UpdateState();
                }
                catch (ThreadInterruptedException)
                {
                }
            }
        }

        /// <summary>
        /// string.Format is applied to message with args, so a literal brace in message must be
        /// doubled.
        /// </summary>
        internal void WorkQueueLog(string function, string message, params object[] args)
        {
            Meldatec.Log.Write("WorkQueue::" + function + ": " + string.Format(message, args));
        }

        /// <summary>
        /// Runs at most one operation. It dequeues the head, creates its implementation by
        /// reflection, executes it, and then either re-queues it at the head or completes it.
        /// Validate requests raised by the implementation are applied afterward. Any result other
        /// than Success, NetworkFailure or SuccessError takes the dialog slot and posts a result
        /// dialog. It returns false only when Dequeue gave null; other paths return true or throw.
        /// </summary>
        internal bool RunOne()
        {
            //
            // Pop the next operation off the queue to run
            //
            Operation operation = Dequeue();
            if (operation == null)
                return false;

            //
            // Run the operation if it's ready
            //
            WorkQueueLog("RunOne", "running {0}", operation);
            OnRunningOne(operation);
            // State is updated as soon as the operation is in _processing, before its
            // implementation is created.
            UpdateState();
            Type implementation = OperationImpl.GetOperationType(operation);
            // Each implementation type needs a constructor taking the cache and the operation, in
            // that order; Activator picks it by the runtime argument types.
            OperationImpl impl = (OperationImpl)Activator.CreateInstance(implementation, _cache, operation);
            // Without a service, and unless its type has NoServiceRequiredAttribute, the operation
            // goes back to the head untouched. The next Dequeue picks it again, so this repeats on
            // every pass until a service is available.
            if ((impl.Service == null) && (!implementation.IsDefined(typeof(NoServiceRequiredAttribute), true)))
            {
                WorkQueueLog("RunOne", "service null, reenqueuing {0}", operation);
                ReEnqueue(operation);
                return true;
            }

            //
            // Execute the implementation block
            //
            OperationResult result;
            try
            {
                result = impl.Execute();
                WorkQueueLog("RunOne", "impl.Execute completed with {0}", result);
            }
            catch (ThreadAbortException)
            {
                // An abort or interrupt during Execute returns true at once, without completing or
                // re-queuing the operation, so none of the steps below run for it.
                WorkQueueLog("RunOne", "early exit due to ThreadAbortException");
                return true;
            }
            catch (ThreadInterruptedException)
            {
                WorkQueueLog("RunOne", "early exit due to ThreadInterruptedException");
                return true;
            }
            catch (Exception e)
            {
                // Any other exception from Execute is treated as GeneralFailure. It is reported
                // here, then the operation is completed and a dialog is posted, as for a returned
                // failure.
                result = OperationResult.GeneralFailure;
                WorkQueueLog("RunOne", "impl.Execute failed with exception: {0}", e);
                Reporter.Report(ReportEvent.FromException(_cache.Credentials, "WorkQueue.RunOne", e, true), false);
            }

            //
            // Re-enqueue the operation for later if we were deferred for any reason.
            //
            bool retry = false;
            // Only NetworkFailure and TransientFailure lead to a retry. Every other result
            // completes the operation, including results not listed here.
            switch (result)
            {
                case OperationResult.NetworkFailure:
                case OperationResult.TransientFailure:
                    retry = true;
                    break;

                case OperationResult.GeneralFailure:
                case OperationResult.ServiceFailure:
                case OperationResult.ParameterError:
                case OperationResult.SuccessError:
                    break;
            }

            //
            // Handle any pending validation requests
            //
            if (impl.ValidateRequests != null)
            {
                // Validate requests are handled whatever the result, before the operation is
                // re-queued or completed, on a connection taken from the thread context. Each
                // request zeroes stored versions through ProcessValidateRequest. One
                // EnqueueValidate follows the loop, even when the list is empty.
                WorkQueueLog("RunOne", "{0} pending validate requests on {1}", impl.ValidateRequests.Count, operation);
                using (DataConnection dc = DataConnection.FromThreadContext(_cache.DataCache))
                {
                    foreach (ValidateRequest request in impl.ValidateRequests)
                    {
                        WorkQueueLog("RunOne", "processing validate request {0}", request);
                        ProcessValidateRequest(dc, request);
                    }
                    //
                    // Force the validate to happen asap
                    //
                    EnqueueValidate(dc);
                }
            }

            //
            // Client network failure means we need to be in offline mode
            //
            if (result == OperationResult.NetworkFailure)
                Connectivity.ForceOffline();

            //
            // Check what we should do with this operation...
            //
            if (retry)
            {
                // The retried operation goes back to the head, so it is the first one tried on the
                // next pass.
                WorkQueueLog("RunOne", "retrying {0}", operation);
                ReEnqueue(operation);
            }
            else
            {
                //
                // Operation completed, so remove it from our local queue
                //
                Complete(operation);
                // Completion comes before OnComplete, so when the implementation's handler runs,
                // the operation is already off the queue and its changes are removed.
                WorkQueueLog("RunOne", "Completed {0}", operation);

                //
                // Allow impl to handle success
                //
                impl.OnComplete(result);

                //
                // Wake up threads so we know to shut down, or to wake up
                // so we can continue with all the pending operations being
                // postponed till this one completed.
                //
                lock (_waiterEvent)
                {
                    // The pulse is sent only when some worker waits. It wakes workers idled by a
                    // conflicting head, so they try Dequeue again now that this operation has left
                    // _processing.
                    if (_waitingThreads > 0)
                    {
                        Monitor.PulseAll(_waiterEvent);
                    }
                }
            }

            //
            // Dispatch any pending results
            //
            UpdateState();
            // RanOne fires, with the result, after State is updated, for retried and completed
            // operations alike.
            OnRanOne(operation, result);

            // Results that get a dialog include GeneralFailure, ServiceFailure, ParameterError,
            // TransientFailure and any other value that is not excluded here, so a
            // TransientFailure is both retried and shown. The worker blocks in WaitOne while
            // another dialog holds the slot, and only then posts its own.
            if ((result != OperationResult.Success) &&
                (result != OperationResult.NetworkFailure) &&
                (result != OperationResult.SuccessError))
            {
                //
                // Show a modal dialog if we didn't szucceed and we have hit an error we cannot recover from
                // NetworkFailure and SuccessError errors do not show a dialog (NetworkFailure results in the RemoteStatus popup)
                //
                _dialogSemaphore.WaitOne();
                _isDialogUp = true;

                BeginShowResultDialog(operation, impl, result);
            }

            return true;
        }

        // The dialogs are posted to the WPF dispatcher from their own methods, so that the worker
        // loop and RunOne do not name WPF types themselves.
        private void BeginShowResultDialog(Operation operation, OperationImpl impl, OperationResult result)
        {
            // Posts ShowResultDialog to the application's dispatcher at ApplicationIdle priority
            // and returns without waiting. With no current Application, nothing is posted.
            Application app = Application.Current;
            if (app != null)
                app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new ShowDialogDelegate(ShowResultDialog), operation, impl, result);
        }

        private void BeginShowDiskFullDialog()
        {
            // Posts ShowDiskFullDialog in the same way, and posts nothing when there is no current
            // Application.
            Application app = Application.Current;
            if (app != null)
                app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new ShowDiskFullDialogDelegate(ShowDiskFullDialog));
        }

        /// <summary>
        /// Applies one validate request by zeroing stored versions. For audio clips it zeroes the
        /// root's audio version. For the root it zeroes the root's own versions and those of its
        /// sub-objects. For an album or image it zeroes that object's version, and for groups every
        /// group's version. Nothing happens without a local root, and other request types are
        /// ignored.
        /// </summary>
        private void ProcessValidateRequest(DataConnection dc, ValidateRequest request)
        {
            LocalRoot localRoot = _cache.GetLocalRoot();
            if (localRoot == null)
                return;

            if (request.Type == typeof(LocalAudioClip))
            {
                WorkQueueLog("ProcessValidateRequest", "setting audio version to 0");
                using (UpdateContext update = new UpdateContext(localRoot))
                {
                    localRoot.AudioVersion = 0;
                    update.Commit<LocalRoot>(dc);
                }
            }
            else if (request.Type == typeof(LocalRoot))
            {
                WorkQueueLog("ProcessValidateRequest", "invalidating local root (kinda)");
                using (UpdateContext update = new UpdateContext(localRoot))
                {
                    localRoot.AudioVersion = 0;
                    localRoot.InvitationVersion = 0;
                    localRoot.SettingsVersion = 0;
                    // The root's sub-objects are dereferenced directly, so each must be non-null
                    // when a root request arrives.
                    localRoot.AccountInfo.Version = 0;
                    localRoot.BillingInfo.Version = 0;
                    localRoot.PublicProfile.Version = 0;
                    localRoot.UserGlobal.Version = 0;
                    localRoot.WebsiteInfo.Version = 0;
                    update.Commit<LocalRoot>(dc);
                }
            }
            else if (request.Type == typeof(LocalAlbum))
            {
                // UniqueID is read with .Value, so album and image requests must carry an id. A
                // missing object is logged and skipped, and UpdateVersions then decides which
                // stores actually change.
                LocalAlbum album = _cache.DataCache.GetObject<LocalAlbum>(dc, request.UniqueID.Value, 0);
                if (album != null)
                {
                    WorkQueueLog("ProcessValidateRequest", "invalidating album {0}", request.UniqueID);
                    UpdateVersions<LocalAlbum>(dc, new long[] { request.UniqueID.Value }, new int[] { 0 });
                }
                else
                    WorkQueueLog("ProcessValidateRequest", "unable to find album {0} to invalidate", request.UniqueID);
            }
            else if (request.Type == typeof(LocalImage))
            {
                LocalImage image = _cache.DataCache.GetObject<LocalImage>(dc, request.UniqueID.Value, 0);
                if (image != null)
                {
                    WorkQueueLog("ProcessValidateRequest", "invalidating image {0}", request.UniqueID);
                    UpdateVersions<LocalImage>(dc, new long[] { request.UniqueID.Value }, new int[] { 0 });
                }
                else
                    WorkQueueLog("ProcessValidateRequest", "unable to find image {0} to invalidate", request.UniqueID);
            }
            else if (request.Type == typeof(ServiceGroup))
            {
                WorkQueueLog("ProcessValidateRequest", "invalidating all groups...");

                List<long> ids = new List<long>();
                List<int> vers = new List<int>();
                // Each group's ServiceID is passed as the primary key to
                // UpdateVersions<ServiceGroup>, which also sends each to ServiceGroup's own table
                // by its primary key column.
                foreach (ServiceGroup group in localRoot.Groups)
                {
                    ids.Add(group.ServiceID);
                    vers.Add(0);
                }

                UpdateVersions<ServiceGroup>(dc, ids.ToArray(), vers.ToArray());
            }
        }

        /// <summary>
        /// Anything running gives Enqueued. Queued work with nothing running gives Enqueued while
        /// running and Idle while paused, and both lists empty gives Done. Example: after Pause,
        /// with three operations queued and none running, the next call gives Idle.
        /// </summary>
        private void UpdateState()
        {
            QueueState queueState;
            lock (_syncRoot)
            {
                if (_processing.Count > 0)
                    queueState = QueueState.Enqueued;
                else if (_operations.Count > 0)
                    queueState = (_isRunning ? QueueState.Enqueued : QueueState.Idle);
                else
                    queueState = QueueState.Done;
            }

            //
            // The setter protects against updating when the state is the same, and as such
            // how often or frequently we call it isn't as critical as it looks.
            //
            State = queueState;
        }

        /// <summary>
        /// Delegate type used to post ShowDiskFullDialog, which takes no arguments.
        /// </summary>
        private delegate void ShowDiskFullDialogDelegate();
        /// <summary>
        /// Runs on the dispatcher thread. EnsureMinimumFreeSpace is given the main window. When it
        /// returns false, the queue is paused and the application is asked to shut down. In both
        /// cases the method then clears _isDialogUp, pulses the workers waiting on _dialogEvent and
        /// releases the slot taken by the posting worker. Exceptions are swallowed.
        /// </summary>
        private void ShowDiskFullDialog()
        {
            try
            {
                Application app = Application.Current;

                MainWindow window = MainWindow.FindMainWindow();

                //
                // ShowDiskFullDialog - actually blocks waiting until there is sufficient space OR we decide to
                // shut down meldatec.
                //
                if (_cache.EnsureMinimumFreeSpace(window) == false)
                {
                    Pause();

                    if (app != null)
                        app.Shutdown();
                }

                //
                // Release anyone who is waiting for a dialog
                //
                lock (_dialogEvent)
                {
                    _isDialogUp = false;
                    Monitor.PulseAll(_dialogEvent);
                }

                // Semaphore.Release returns the count from before the release. With the one slot
                // held by the posting worker, that count is 0, so _ignoreFailures is reset here.
                if (_dialogSemaphore.Release() <= 1)
                    _ignoreFailures = false;
            }
            catch
            {
            }
        }

        //
        // Display a modal error dialog if necessary
        // Depending on the operation being run and the operation result, 
        // this may not do anything or may launch a dialog
        //
        private delegate void ShowDialogDelegate(Operation operation, OperationImpl impl, OperationResult result);
        /// <summary>
        /// Runs on the dispatcher thread with the failed operation, its implementation and its
        /// result. The implementation gets the first chance through ShowCustomFailureDialog. If
        /// that shows nothing and failures are not being ignored, a task dialog is chosen by
        /// result, and the button picked decides whether to pause, go offline, test connectivity
        /// again or shut down. Then the dialog flag and slot are released.
        /// </summary>
        private void ShowResultDialog(Operation operation, OperationImpl impl, OperationResult result)
        {
            //
            // Show our special taskdialog
            // 
            try
            {
                TaskDialogResult taskResult = null;

                MainWindow window = MainWindow.FindMainWindow();
                // A true return means the implementation showed its own dialog. No generic dialog
                // is shown, and _ignoreFailures is not set.
                if (!impl.ShowCustomFailureDialog(window))
                {
                    if (!_ignoreFailures)
                    {
                        switch (result)
                        {
                            //
                            // All the "extreme" errors that we have no idea what went wrong - but something is clearly bussed
                            // This replaces the previous WriteFailure, ServiceFailure and ReadFailure
                            //       that are now merged into one.
                            //
                            case OperationResult.GeneralFailure:
                            // These results share one dialog whose wording depends on whether the
                            // operation type is a write; both versions offer Ignore as the default
                            // and Close. Unlike the property scans, attr is used without a null
                            // check, so the type must carry OperationOpcodeAttribute.
                            case OperationResult.ServiceFailure:
                            case OperationResult.ParameterError:
                                {
                                    Type type = OperationImpl.GetOperationType(operation);
                                    OperationOpcodeAttribute attr = (Attribute.GetCustomAttribute(type, typeof(OperationOpcodeAttribute)) as OperationOpcodeAttribute);

                                    if (attr.IsWrite)
                                    {
                                        // The detail text is the result name, a blank line made by
                                        // two NewLines, then the operation's string form.
                                        string details = String.Format("Returned {0}{1}{1}{2}", result, Environment.NewLine, operation.ToString());
                                        taskResult = TaskDialog.Show(window, "Unable to Publish Changes", "A general error occured while trying to publish your changes. Subsequent changes may fail." + Environment.NewLine + details,
                                                                     "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Error, true,
                                                                     new TaskDialogButtonData(IgnoreButton, "Ignore", "Continue working in Meldatec.", true),
                                                                     new TaskDialogButtonData(CloseButton, "Close Meldatec"));
                                    }
                                    else
                                    {
                                        string details = String.Format("Returned {0}{1}{1}{2}", result, Environment.NewLine, operation.ToString());
                                        taskResult = TaskDialog.Show(window, "Unable to Retrieve Items", "A general error occured while trying to retrieve your requested items. Subsequent retrievals and changes may fail." + Environment.NewLine + details,
                                                 "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Error, true,
                                                 new TaskDialogButtonData(IgnoreButton, "Ignore", "Continue working in Meldatec.", true),
                                                 new TaskDialogButtonData(CloseButton, "Close Meldatec"));
                                    }
                                }
                                break;

                            //
                            // Exclusively network related failures
                            // We may want to force Offline work mode depending on the user's choice at their discretion...
                            //
                            case OperationResult.NetworkFailure:
                                {
                                    taskResult = TaskDialog.Show(window, "Unable to Publish Changes", "Your computer was unable to contact the Meldatec service. Please ensure you are connected to the internet.", "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Error, true,
                                                          new TaskDialogButtonData(OfflineButton, "Continue Working Offline", "Changes will not appear on the web until you are online.", true),
                                                          new TaskDialogButtonData(RetryButton, "Retry", "Try to connect to the Meldatec service again."),
                                                          new TaskDialogButtonData(CloseButton, "Close Meldatec")
                                                          );
                                }
                                break;

                            // For TransientFailure, RunOne has already put the operation back at
                            // the head before this dialog appears.
                            case OperationResult.TransientFailure:
                                {
                                    taskResult = TaskDialog.Show(window, "Unable to Publish Changes", "The Meldatec service is temporarily unable to process your request. Please try again later.", "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Error, true,
                                                                  new TaskDialogButtonData(OfflineButton, "Continue Working Offline",
                                                                                           "Changes will not appear on the web until you are online.", true),
                                                                  new TaskDialogButtonData(RetryButton, "Retry", "Try to publish the changes again immediately." ),
                                                                  new TaskDialogButtonData(CloseButton, "Close Meldatec")
                                                          );
                                }
                                break;
                        }

                        // A result with no case above, or a dialog closed without choosing a
                        // button, leaves taskResult or its ButtonData null. That is handled like
                        // Continue Working Offline: pause, force offline, allow retries.
                        if ((taskResult == null) || (taskResult.ButtonData == null))
                        {
                            Pause();
                            Connectivity.ForceOffline();
                            Connectivity.AllowRetries = true;
                        }
                        else
                        {
                            // Ignore leaves the queue running. Offline pauses and forces offline
                            // with retries allowed. Retry pauses and starts a connectivity test.
                            // Close pauses and shuts the application down.
                            switch (taskResult.ButtonData.Value)
                            {
                                case IgnoreButton:
                                    break;
                                case OfflineButton:
                                    Pause();
                                    Connectivity.ForceOffline();
                                    Connectivity.AllowRetries = true;
                                    break;
                                case RetryButton:
                                    Pause();
                                    Connectivity.BeginTestNow();
                                    //
                                    // Resume called when this test has completed.
                                    //
                                    break;
                                case CloseButton:
                                    Pause();

                                    Application app = Application.Current;
                                    if (app != null)
                                        app.Shutdown();
                                    break;
                            }
                        }

                        // Set after any generic dialog, whichever button was chosen.
                        _ignoreFailures = true;
                    }
                }

                // The flag is cleared while holding _dialogEvent, so workers waiting at the dialog
                // check see it false when the pulse wakes them.
                lock (_dialogEvent)
                {
                    _isDialogUp = false;
                    Monitor.PulseAll(_dialogEvent);
                }

                // As in ShowDiskFullDialog, Release returns 0 when the posting worker held the
                // only slot, so this branch runs and resets _ignoreFailures.
                if (_dialogSemaphore.Release() <= 1)
                {
                    _ignoreFailures = false;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Public read, private write. The setter compares with the stored value and raises
        /// StateChanged with the old and new values only when they differ, so calling UpdateState
        /// often costs little. It takes no lock.
        /// </summary>
        public QueueState State
        {
            get { return _state; }
            private set
            {
                QueueState oldState = _state;
                if (oldState == value)
                    return;

                _state = value;

                if (StateChanged != null)
                    StateChanged(this, new QueueEventArgs(oldState, value));
            }
        }

        /// <summary>
        /// ConflictTableEntry - used only to make the container for the conflict table more readable
        /// </summary>
        private class ConflictTableEntry
        {
            /// <summary>
            /// Opcode is the key this entry is stored under. SubTable maps the opcode of the other
            /// operation, running or queued ahead, to the rule that applies.
            /// </summary>
            public readonly OperationOpcode Opcode;
            public readonly Dictionary<OperationOpcode, Conflict> SubTable;

            public ConflictTableEntry(OperationOpcode opcode)
            {
                Opcode = opcode;
                // Capacity 20 only presizes the dictionary.
                SubTable = new Dictionary<OperationOpcode, Conflict>(20);
            }
        }

        /// <summary>
        /// Enumeration of the categories of conflict between two operations Current:Old that might need checking.
        /// </summary>
        private enum Conflict
        {
            None = 0,               // No conflict
            Always = 0x01,          // Never mix this type of operation with the other. Must serialize them.
            Album = 0x02,           // Could conflict on albums
            Image = 0x04,           // Could conflict on images
            Assert = 0x08,
            /// <summary>
            /// The composite values are bitwise ORs of category bits. AssertAlbum 0x0A is Assert
            /// 0x08 with Album 0x02, and AssertImage 0x0C is Assert with Image 0x04. CoalesceAlbum
            /// 0x0102 and CoalesceImage 0x0104 add Album or Image to Coalesce 0x0100. FindConflict
            /// still matches whole values in a switch, not single bits.
            /// </summary>
            AssertAlbum = 0x0A,
            AssertImage = 0x0C,     // Normally not, but need to assert the ordering is correct
            Coalesce = 0x0100,      // Always coalesce these, no matter what the detail is.
            CoalesceAlbum = 0x0102, // Only coalesce if albumIDs equal
            CoalesceImage = 0x0104, // Only coalesce if imageIDs equal

            /// <summary>
            /// In queue placement and against queued operations, where isProcessing is false,
            /// FindConflict turns this into None.
            /// </summary>
            AllowThroughValidate = 0x0200,  // Only conflicts with a validate that is already running
        }

        /// <summary>
        /// True when current is already running, conflicts with any running operation (checked with
        /// isProcessing true), or conflicts with any operation queued ahead of it. The walk ends
        /// with false when it reaches current itself. If current is not in the list at all, every
        /// queued operation is compared.
        /// </summary>
        private bool HasConflicts(Operation current)
        {
            lock (_syncRoot)
            {
                //
                // Never run the same operation twice
                //
                if (_processing.Contains(current))
                    return true;

                //
                // Check against everything currently running
                //
                foreach (Operation operation in _processing)
                    if (InConflict(current, operation, true))
                        return true;

                //
                // Check against everything queued ahead of this operation
                //
                for (LinkedListEntry<Operation> entry = _operations.HeadEntry; entry != null; entry = entry.Next)
                {
                    // Entries after current are never looked at, so a conflict with later work
                    // does not hold it back.
                    if (entry.Value == current)
                        return false;
                    if (InConflict(current, entry.Value, false))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only None and Coalesce let two operations run independently. Always, Assert and every
        /// other result count as a conflict.
        /// </summary>
        private bool InConflict(Operation current, Operation old, bool isProcessing)
        {
            switch (FindConflict(current, old, isProcessing))
            {
                case Conflict.None:
                case Conflict.Coalesce:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// True if the arrays share at least one id, and also when either one is null. Examples:
        /// {1,2} against {2,3} gives true, {1} against null gives true, and an empty array against
        /// {5} gives false.
        /// </summary>
        private bool AnySame(long[] list1, long[] list2)
        {
            if ((list1 == null) || (list2 == null))
                return true;

            return Array.Exists(list1, item1 => Array.Exists(list2, item2 => item1 == item2));
        }

        /// <summary>
        /// Null matches only null. Otherwise the lengths must be equal and every id of the first
        /// array must appear in the second. Order and repeats are not counted, so {1,2} matches
        /// {2,1}, and {1,1,2} matches {1,2,2}.
        /// </summary>
        private bool AllSame(long[] list1, long[] list2)
        {
            if (list1 == null)
                return (list2 == null);
            if (list2 == null)
                return false;
            if (list1.Length != list2.Length)
                return false;
            if (list1.Length == 1)
                return (list1[0] == list2[0]);

            return Array.TrueForAll(list1, item1 => Array.Exists(list2, item2 => item1 == item2));
        }

        /// <summary>
        /// Looks up current's opcode row, then the column for old's opcode. An opcode with no row
        /// never conflicts. A row without a column for old's opcode gives Always. Rules that depend
        /// on ids compare album or image arrays to resolve to Always, Assert, Coalesce or None. The
        /// table is asymmetric: SetAlbumDetails against a CreateAlbum gives None, while CreateAlbum
        /// against a SetAlbumDetails gives Always.
        /// </summary>
        private Conflict FindConflict(Operation current, Operation old, bool isProcessing)
        {
            ConflictTableEntry entry;
            if (!_conflictTable.TryGetValue(current.Opcode, out entry) || (entry == null))
                return Conflict.None;

            Conflict conflict;
            if (!entry.SubTable.TryGetValue(old.Opcode, out conflict))
                return Conflict.Always;

            switch (conflict)
            {
                case Conflict.None:
                    return Conflict.None;

                case Conflict.Always:
                    return Conflict.Always;

                case Conflict.Album:
                    return AnySame(current.AlbumIDs, old.AlbumIDs) ? Conflict.Always : Conflict.None;

                case Conflict.Image:
                    return AnySame(current.ImageIDs, old.ImageIDs) ? Conflict.Always : Conflict.None;

                case Conflict.AssertAlbum:
                    return AnySame(current.AlbumIDs, old.AlbumIDs) ? Conflict.Assert : Conflict.None;

                case Conflict.AssertImage:
                    return AnySame(current.ImageIDs, old.ImageIDs) ? Conflict.Assert : Conflict.None;

                case Conflict.Coalesce:
                    return Conflict.Coalesce;

                case Conflict.CoalesceAlbum:
                    return AllSame(current.AlbumIDs, old.AlbumIDs) ? Conflict.Coalesce : Conflict.None;

                case Conflict.CoalesceImage:
                    return AllSame(current.ImageIDs, old.ImageIDs) ? Conflict.Coalesce : Conflict.None;

                case Conflict.AllowThroughValidate:
                    // Type is the stored type-name string, so this is a substring test, and the
                    // rule blocks only while the matching operation is running.
                    if (old.Type.Contains("Validate") && isProcessing)
                        return Conflict.Always;
                    return Conflict.None;

                default:
                    return Conflict.None;
            }
        }

        /// <summary>
        /// Conflict table that lets us implement a uniform, succinct conflict solving mechanism
        /// </summary>
        private void AddConflictEntry(OperationOpcode opcode, OperationOpcode target, Conflict conflict)
        {
            // The row is created on first use. Adding the same opcode pair twice throws from
            // Dictionary.Add, so each pair may appear only once in SetupConflictTable.
            ConflictTableEntry entry;
            if (!_conflictTable.TryGetValue(opcode, out entry))
            {
                entry = new ConflictTableEntry(opcode);
                _conflictTable.Add(opcode, entry);
            }
            entry.SubTable.Add(target, conflict);
        }

        /// <summary>
        /// Rows are the operation being checked (current), and columns the one already running or
        /// queued ahead (old). Each direction needs its own entry. A missing column in an existing
        /// row means Always, and an opcode with no row never conflicts with anything. Placement and
        /// Dequeue both read this table.
        /// </summary>
        private void SetupConflictTable()
        {
            _conflictTable = new Dictionary<OperationOpcode, ConflictTableEntry>();

            // HideAlbum against HideAlbum compares ImageIDs, not AlbumIDs, so two hides conflict
            // if their image lists share an id or either list is null. HideAlbum's row has no
            // SetImageDetails or AddAudioFile column, so against those it is Always.
            AddConflictEntry(OperationOpcode.HideAlbum, OperationOpcode.HideAlbum, Conflict.Image);
            AddConflictEntry(OperationOpcode.HideAlbum, OperationOpcode.UnhideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.HideAlbum, OperationOpcode.CreateAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.HideAlbum, OperationOpcode.SetAlbumDetails, Conflict.Album);
            AddConflictEntry(OperationOpcode.HideAlbum, OperationOpcode.SetAlbumLayout, Conflict.AssertImage);
            AddConflictEntry(OperationOpcode.HideAlbum, OperationOpcode.AddImages, Conflict.Album);
            AddConflictEntry(OperationOpcode.HideAlbum, OperationOpcode.CreateImageRenditions, Conflict.AssertImage);
            AddConflictEntry(OperationOpcode.HideAlbum, OperationOpcode.CreateSections, Conflict.Album);
            AddConflictEntry(OperationOpcode.HideAlbum, OperationOpcode.CreateImageFaces, Conflict.AssertImage);
            AddConflictEntry(OperationOpcode.HideAlbum, OperationOpcode.CreateImageNotes, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.HideAlbum, OperationOpcode.GetAlbums, Conflict.Always);

            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.HideAlbum, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.UnhideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.CreateAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.SetAlbumDetails, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.SetAlbumLayout, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.AddImages, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.SetImageDetails, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.CreateImageRenditions, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.CreateSections, Conflict.Album);
            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.CreateImageFaces, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.CreateImageNotes, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.GetAlbums, Conflict.Always);
            AddConflictEntry(OperationOpcode.UnhideAlbum, OperationOpcode.AddAudioFile, Conflict.Always);

            AddConflictEntry(OperationOpcode.CreateAlbum, OperationOpcode.HideAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateAlbum, OperationOpcode.UnhideAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateAlbum, OperationOpcode.CreateAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateAlbum, OperationOpcode.SetAlbumDetails, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateAlbum, OperationOpcode.SetAlbumLayout, Conflict.None);
            AddConflictEntry(OperationOpcode.CreateAlbum, OperationOpcode.AddImages, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateAlbum, OperationOpcode.SetImageDetails, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateAlbum, OperationOpcode.CreateImageRenditions, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateAlbum, OperationOpcode.CreateSections, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateAlbum, OperationOpcode.CreateImageFaces, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateAlbum, OperationOpcode.CreateImageNotes, Conflict.Always);
            // Coalesce resolves to no conflict, so CreateAlbum may start while a GetAlbums is
            // running. GetAlbums against a running CreateAlbum is Always, as its own row shows.
            AddConflictEntry(OperationOpcode.CreateAlbum, OperationOpcode.GetAlbums, Conflict.Coalesce);

            AddConflictEntry(OperationOpcode.SetAlbumDetails, OperationOpcode.HideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetAlbumDetails, OperationOpcode.UnhideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetAlbumDetails, OperationOpcode.CreateAlbum, Conflict.None);
            // When both operations have the same album set, this gives Coalesce, and otherwise
            // None. Either way InConflict returns false, so two SetAlbumDetails never hold each
            // other back.
            AddConflictEntry(OperationOpcode.SetAlbumDetails, OperationOpcode.SetAlbumDetails, Conflict.CoalesceAlbum);
            AddConflictEntry(OperationOpcode.SetAlbumDetails, OperationOpcode.SetAlbumLayout, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetAlbumDetails, OperationOpcode.AddImages, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetAlbumDetails, OperationOpcode.SetImageDetails, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetAlbumDetails, OperationOpcode.CreateImageRenditions, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetAlbumDetails, OperationOpcode.CreateSections, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetAlbumDetails, OperationOpcode.CreateImageFaces, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetAlbumDetails, OperationOpcode.CreateImageNotes, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.SetAlbumDetails, OperationOpcode.GetAlbums, Conflict.Always);

            AddConflictEntry(OperationOpcode.SetAlbumLayout, OperationOpcode.HideAlbum, Conflict.Image);
            AddConflictEntry(OperationOpcode.SetAlbumLayout, OperationOpcode.UnhideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetAlbumLayout, OperationOpcode.CreateAlbum, Conflict.None);
            AddConflictEntry(OperationOpcode.SetAlbumLayout, OperationOpcode.SetAlbumDetails, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetAlbumLayout, OperationOpcode.SetAlbumLayout, Conflict.CoalesceImage);
            AddConflictEntry(OperationOpcode.SetAlbumLayout, OperationOpcode.AddImages, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetAlbumLayout, OperationOpcode.SetImageDetails, Conflict.None);
            AddConflictEntry(OperationOpcode.SetAlbumLayout, OperationOpcode.CreateImageRenditions, Conflict.Image);
            AddConflictEntry(OperationOpcode.SetAlbumLayout, OperationOpcode.CreateSections, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetAlbumLayout, OperationOpcode.CreateImageFaces, Conflict.Image);
            AddConflictEntry(OperationOpcode.SetAlbumLayout, OperationOpcode.CreateImageNotes, Conflict.Album);
            // SetAlbumLayout is held back by a GetAlbums only while that GetAlbums is running and
            // its Type string contains "Validate".
            AddConflictEntry(OperationOpcode.SetAlbumLayout, OperationOpcode.GetAlbums, Conflict.AllowThroughValidate);
   
            //
            // Images
            //
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.HideAlbum, Conflict.Album);
            // AddImages rows mostly use Album, so image additions to different albums run side by
            // side, while CreateAlbum, GetAlbums and AddAudioFile always block them.
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.UnhideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.CreateAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.SetAlbumDetails, Conflict.Album);
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.SetAlbumLayout, Conflict.Album);
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.AddImages, Conflict.Album);
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.SetImageDetails, Conflict.Album);
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.CreateImageRenditions, Conflict.Album);
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.CreateSections, Conflict.Album);
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.CreateImageFaces, Conflict.Album);
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.CreateImageNotes, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.GetAlbums, Conflict.Always);
            AddConflictEntry(OperationOpcode.AddImages, OperationOpcode.AddAudioFile, Conflict.Always);

            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.HideAlbum, Conflict.None);
            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.UnhideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.CreateAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.SetAlbumDetails, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.SetAlbumLayout, Conflict.None);
            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.AddImages, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.SetImageDetails, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.CreateImageRenditions, Conflict.None);
            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.CreateSections, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.CreateImageFaces, Conflict.None);
            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.CreateImageNotes, Conflict.Album);
            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.GetAlbums, Conflict.Always);
            AddConflictEntry(OperationOpcode.SetImageDetails, OperationOpcode.AddAudioFile, Conflict.Always);

            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.HideAlbum, Conflict.Image);
            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.UnhideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.CreateAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.SetAlbumDetails, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.SetAlbumLayout, Conflict.Image);
            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.AddImages, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.SetImageDetails, Conflict.None);
            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.CreateImageRenditions, Conflict.Image);
            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.CreateSections, Conflict.Image);
            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.CreateImageFaces, Conflict.Image);
            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.CreateImageNotes, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.AddAudioFile, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateImageRenditions, OperationOpcode.GetAlbums, Conflict.Always);

            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.HideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.UnhideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.CreateAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.SetAlbumDetails, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.SetAlbumLayout, Conflict.Image);
            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.AddImages, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.SetImageDetails, Conflict.None);
            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.CreateSections, Conflict.Image);
            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.CreateImageRenditions, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.CreateImageFaces, Conflict.Image);
            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.CreateImageNotes, Conflict.AssertAlbum);
            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.AddAudioFile, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateSections, OperationOpcode.GetAlbums, Conflict.Always);
            
            AddConflictEntry(OperationOpcode.CreateImageFaces, OperationOpcode.HideAlbum, Conflict.Image);
            AddConflictEntry(OperationOpcode.CreateImageFaces, OperationOpcode.UnhideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageFaces, OperationOpcode.CreateAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateImageFaces, OperationOpcode.SetAlbumDetails, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageFaces, OperationOpcode.SetAlbumLayout, Conflict.Image);
            AddConflictEntry(OperationOpcode.CreateImageFaces, OperationOpcode.AddImages, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageFaces, OperationOpcode.SetImageDetails, Conflict.None);
            AddConflictEntry(OperationOpcode.CreateImageFaces, OperationOpcode.CreateImageRenditions, Conflict.Image);
            AddConflictEntry(OperationOpcode.CreateImageFaces, OperationOpcode.CreateSections, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageFaces, OperationOpcode.CreateImageFaces, Conflict.Image);
            AddConflictEntry(OperationOpcode.CreateImageFaces, OperationOpcode.CreateImageNotes, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageFaces, OperationOpcode.GetAlbums, Conflict.Always);

            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.HideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.UnhideAlbum, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.CreateAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.SetAlbumDetails, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.SetAlbumLayout, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.AddImages, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.SetImageDetails, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.CreateImageRenditions, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.CreateSections, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.CreateImageFaces, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.CreateImageNotes, Conflict.Album);
            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.AddAudioFile, Conflict.Always);
            AddConflictEntry(OperationOpcode.CreateImageNotes, OperationOpcode.GetAlbums, Conflict.Always);

            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.HideAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.UnhideAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.CreateAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.SetAlbumDetails, Conflict.Always);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.SetAlbumLayout, Conflict.Always);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.AddImages, Conflict.Always);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.SetImageDetails, Conflict.Always);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.CreateImageRenditions, Conflict.Always);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.CreateSections, Conflict.Album);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.CreateImageFaces, Conflict.Always);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.CreateImageNotes, Conflict.Always);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.SetAlbumOptions, Conflict.Always);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.AddAudioFile, Conflict.Always);
            AddConflictEntry(OperationOpcode.GetAlbums, OperationOpcode.GetAlbums, Conflict.Always);

            // MoveSection has only these two columns, so it is Always against every other opcode
            // and free only next to another MoveSection.
            AddConflictEntry(OperationOpcode.MoveSection, OperationOpcode.MoveSection, Conflict.Coalesce);
            AddConflictEntry(OperationOpcode.MoveSection, OperationOpcode.SetAlbumOptions, Conflict.Always);
            AddConflictEntry(OperationOpcode.SetAlbumOptions, OperationOpcode.MoveSection, Conflict.Always);
            AddConflictEntry(OperationOpcode.SetAlbumOptions, OperationOpcode.SetAlbumOptions, Conflict.Always);

            // A section removal waits for the creation of its album (a restored section's new
            // album loses its default section at once); against any other opcode it is Always.
            AddConflictEntry(OperationOpcode.RemoveSection, OperationOpcode.CreateAlbum, Conflict.Album);

            // AudioTrack only coalesces with AudioTrack; every other opcode, including
            // AddAudioFile, blocks it.
            AddConflictEntry(OperationOpcode.AudioTrack, OperationOpcode.AudioTrack, Conflict.Coalesce);
            AddConflictEntry(OperationOpcode.AudioTrack, OperationOpcode.AddAudioFile, Conflict.Always);

            // Every listed column for AddAudioFile is Always, and missing columns also give
            // Always, so AddAudioFile conflicts with every opcode.
            AddConflictEntry(OperationOpcode.AddAudioFile, OperationOpcode.UnhideAlbum, Conflict.Always);
            AddConflictEntry(OperationOpcode.AddAudioFile, OperationOpcode.AddImages, Conflict.Always);
            AddConflictEntry(OperationOpcode.AddAudioFile, OperationOpcode.SetImageDetails, Conflict.Always);
            AddConflictEntry(OperationOpcode.AddAudioFile, OperationOpcode.CreateImageNotes, Conflict.Always);
            AddConflictEntry(OperationOpcode.AddAudioFile, OperationOpcode.CreateImageRenditions, Conflict.Always);
            AddConflictEntry(OperationOpcode.AddAudioFile, OperationOpcode.AddAudioFile, Conflict.Always);
        }

        /// <summary>
        /// For each queued operation whose SectionIDs contain sectionId, it replaces the first
        /// oldAlbumId in the AlbumIDs array in place and commits an AlbumIDs change. Running
        /// operations are not touched. Matching operations must have a non-null AlbumIDs. A mapping
        /// for the new album is ensured afterward, outside _syncRoot.
        /// </summary>
        public void FixupSectionParent(DataConnection dc, long sectionId, long oldAlbumId, long newAlbumId)
        {
            //
            // When a section moves to a new parent, we may have pending operations
            // that reference it. Because we have no abilitity to undo or tear down a running
            // operation, we need to simply change their parent album ids after the fact.
            //
            lock (_syncRoot)
            {
                //
                // Look at queued operations first... the operation may not have started
                //
                foreach (Operation operation in _operations)
                {
                    long[] sectionIds = operation.SectionIDs;
                    if ((sectionIds != null) && (sectionIds.Length > 0) &&
                        (Array.IndexOf(sectionIds, sectionId) >= 0))
                    {
                        using (UpdateContext context = new UpdateContext(operation))
                        {
                            long[] albumIds = operation.AlbumIDs;
                            for (int i = 0; i < albumIds.Length; ++i)
                            {
                                if (albumIds[i] == oldAlbumId)
                                {
                                    // Only the first occurrence is replaced. For example, AlbumIDs
                                    // {5, 9, 5} with old 5 and new 7 becomes {7, 9, 5}.
                                    albumIds[i] = newAlbumId;
                                    break;
                                }
                            }
                            context.Changes.Add(new ObjectChange("AlbumIDs", operation.AlbumIDs, false));
                            context.Commit<Operation>(dc);
                        }
                    }
                }
            }

            EnsureMappingsPresent<LocalAlbum>(dc, newAlbumId);
        }

        /// <summary>
        /// Same approach as FixupSectionParent, but a queued operation must list both oldSectionId
        /// and imageId. In each such operation, the first oldAlbumId and the first oldSectionId are
        /// replaced in place, and both arrays are committed. Mappings for the new album and section
        /// are ensured afterward.
        /// </summary>
        public void FixupImageParent(DataConnection dc, long imageId, long oldAlbumId, long oldSectionId, long newAlbumId, long newSectionId)
        {
            //
            // This code is almost identical to the FixupSectionParent, but it operates on an image/section/album
            // so its stronger. Basically anything that referenced this image and its current position (via an operation),
            // has its references fixed to new ones. this is used for intelligent drag in album editor.
            //
            lock (_syncRoot)
            {
                //
                // Look at queued operations first... the operation may not have started
                //
                foreach (Operation operation in _operations)
                {
                    long[] sectionIds = operation.SectionIDs;
                    if ((sectionIds != null) && (sectionIds.Length > 0) &&
                        (Array.IndexOf(sectionIds, oldSectionId) >= 0))
                    {
                        long[] imageIds = operation.ImageIDs;
                        if ((imageIds != null) && (imageIds.Length > 0) &&
                            (Array.IndexOf(imageIds, imageId) >= 0))
                        {
                            using (UpdateContext context = new UpdateContext(operation))
                            {
                                long[] albumIds = operation.AlbumIDs;
                                for (int i = 0; i < albumIds.Length; ++i)
                                {
                                    if (albumIds[i] == oldAlbumId)
                                    {
                                        albumIds[i] = newAlbumId;
                                        break;
                                    }
                                }
                                for (int i = 0; i < sectionIds.Length; ++i)
                                {
                                    if (sectionIds[i] == oldSectionId)
                                    {
                                        sectionIds[i] = newSectionId;
                                        break;
                                    }
                                }
                                context.Changes.Add(new ObjectChange("AlbumIDs", operation.AlbumIDs, false));
                                context.Changes.Add(new ObjectChange("SectionIDs", operation.SectionIDs, false));
                                context.Commit<Operation>(dc);
                            }
                        }
                    }
                }
            }

            EnsureMappingsPresent<LocalAlbum>(dc, newAlbumId);
            EnsureMappingsPresent<LocalSection>(dc, newSectionId);
        }

        #region Database Mapping

        /// <summary>
        /// Table of operation opcode to unmanaged object type
        /// </summary>
        static Dictionary<int, Type> _typeLookup = new Dictionary<int, Type>();

        /// <summary>
        /// Table identifying versioned operations (those with an internal .Version value)
        /// </summary>
        static Dictionary<Type, bool> _typeIsVersioned = new Dictionary<Type, bool>();

        /// <summary>
        /// Queuing database updates isn't a hupermegajunlikely scenario, so we add caching
        /// here to avoid all possibility of performance issues from oft-opened transactions
        /// on the work queue thread.
        /// </summary>
        [ThreadStatic]
        static IDbCommand _insertMappingCommand;
        /// <summary>
        /// ThreadStatic gives every thread its own copy of these fields, so each worker builds its
        /// own prepared commands on first use. The fields start null on every thread, and the
        /// getters below create them lazily.
        /// </summary>
        [ThreadStatic]
        static TypeLookup<IDbCommand> _getServiceIdCommands;
        [ThreadStatic]
        static TypeLookup<IDbCommand> _getVersionCommands;
        [ThreadStatic]
        static IDbCommand _updateServiceIdCommand;
        [ThreadStatic]
        static TypeLookup<IDbCommand> _updateTypeServiceIdCommands;
        [ThreadStatic]
        static IDbCommand _updateVersionCommand;
        [ThreadStatic]
        static TypeLookup<IDbCommand> _updateTypeVersionCommands;

        /// <summary>
        /// Cached ServiceID and Version for one object, stored in _mappings under its type and
        /// PrimaryKey. Null means the value was unknown or NULL in the database. UpdateServiceIDs
        /// and UpdateVersions change the two values in place.
        /// </summary>
        private class OperationMapping
        {
            public readonly long PrimaryKey;
            public readonly Type Type;
            public long? ServiceID;
            public int? Version;

            public OperationMapping(Type type, long primaryKey)
            {
                Type = type;
                PrimaryKey = primaryKey;
            }
        }

        /// <summary>
        /// Initializes the type lookup table once
        /// </summary>
        static WorkQueue()
        {
            //
            // Initialize type lookup table by name.
            //
            AddTypeLookup(typeof(LocalAlbum));
            AddTypeLookup(typeof(LocalAudioClip));
            AddTypeLookup(typeof(LocalImage));
            AddTypeLookup(typeof(LocalImageExif));
            AddTypeLookup(typeof(LocalImageRendition));
            AddTypeLookup(typeof(LocalSection));
            AddTypeLookup(typeof(ServiceGroup));
            AddTypeLookup(typeof(ServicePublicProfile));
            AddTypeLookup(typeof(ServiceStyle));
            AddTypeLookup(typeof(ServiceUserAccountInfo));
            AddTypeLookup(typeof(ServiceUserBillingInfo));
            AddTypeLookup(typeof(ServiceUserGlobal));
            AddTypeLookup(typeof(ServiceUserWebsiteInfo));
        }

        /// <summary>
        /// Registers a type under the hash code of its short Name. InsertMapping writes the same
        /// hash into the Type column, and LoadCaches resolves it back through this table.
        /// Dictionary.Add throws if two registered names share a hash code.
        /// </summary>
        private static void AddTypeLookup(Type type)
        {
            _typeLookup.Add(type.Name.GetHashCode(), type);
            // A type counts as versioned when GetProperty finds a Version property. UpsertMapping
            // reads the Version column from the database only for these types, and indexing with
            // an unregistered type throws.
            _typeIsVersioned[type] = (type.GetProperty("Version") != null);
        }

        //
        // Create the database caching system commands
        //
        static IDbCommand GetInsertMappingCommand(DataConnection dc)
        {
            // Builds the insert once per thread and binds it to the caller's connection on each
            // call. The parameter order (type, primaryKey, serviceId, version) is what
            // InsertMapping indexes by position.
            IDbCommand command = _insertMappingCommand;
            if (command == null)
            {
                command = dc.Connection.CreateCommand();
                command.CommandText = string.Format("INSERT INTO OperationMappings (Type,PrimaryKey,ServiceID,Version) VALUES (@type,@primaryKey,@serviceId,@version);");

                IDbDataParameter parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@type";
                parameter.DbType = DbType.Int32;
                command.Parameters.Add(parameter);

                parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@primaryKey";
                parameter.DbType = DbType.Int64;
                command.Parameters.Add(parameter);

                parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@serviceId";
                parameter.DbType = DbType.Int64;
                command.Parameters.Add(parameter);

                parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@version";
                parameter.DbType = DbType.Int32;
                command.Parameters.Add(parameter);

                _insertMappingCommand = command;
            }
            command.Connection = dc.Connection;
            return command;
        }

        /// <summary>
        /// Per thread and per T, a SELECT of ServiceID by UniqueID from the table TableAttribute
        /// names for T.
        /// </summary>
        static IDbCommand GetGetServiceIDCommand<T>(DataConnection dc) where T : BaseObject
        {
            if (_getServiceIdCommands == null)
                _getServiceIdCommands = new TypeLookup<IDbCommand>();
            IDbCommand command = _getServiceIdCommands[typeof(T)];
            if (command == null)
            {
                string table = TableAttribute.GetName(typeof(T));
                command = dc.CreateCommand();
                command.CommandText = string.Format("SELECT ServiceID FROM {0} WHERE UniqueID=@uniqueId;", table);

                IDbDataParameter parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@uniqueId";
                parameter.DbType = DbType.Int64;
                command.Parameters.Add(parameter);

                _getServiceIdCommands.AddIfNeeded(typeof(T), command);
            }
            command.Connection = dc.Connection;
            return command;
        }

        /// <summary>
        /// Like the ServiceID query, but it filters on the column named by T's PrimaryKeyAttribute
        /// rather than UniqueID.
        /// </summary>
        static IDbCommand GetGetVersionCommand<T>(DataConnection dc) where T : BaseObject
        {
            if (_getVersionCommands == null)
                _getVersionCommands = new TypeLookup<IDbCommand>();
            IDbCommand command = _getVersionCommands[typeof(T)];
            if (command == null)
            {
                string table = TableAttribute.GetName(typeof(T));
                string key = PrimaryKeyAttribute.GetName(typeof(T));
                command = dc.CreateCommand();
                command.CommandText = string.Format("SELECT Version FROM {0} WHERE {1}=@primaryKey;", table, key);

                IDbDataParameter parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@primaryKey";
                parameter.DbType = DbType.Int64;
                command.Parameters.Add(parameter);

                _getVersionCommands.AddIfNeeded(typeof(T), command);
            }
            command.Connection = dc.Connection;
            return command;
        }

        /// <summary>
        /// The WHERE clause matches PrimaryKey alone, without the Type column. Parameter 0 is the
        /// key and parameter 1 the new ServiceID, the order UpdateServiceIDs relies on.
        /// </summary>
        static IDbCommand GetUpdateServiceIDCommand(DataConnection dc)
        {
            IDbCommand command = _updateServiceIdCommand;
            if (command == null)
            {
                command = dc.Connection.CreateCommand();
                command.CommandText = string.Format("UPDATE OperationMappings SET ServiceID=@newServiceId WHERE PrimaryKey=@primaryKey;");

                IDbDataParameter parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@primaryKey";
                parameter.DbType = DbType.Int64;
                command.Parameters.Add(parameter);

                parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@newServiceId";
                parameter.DbType = DbType.Int64;
                command.Parameters.Add(parameter);

                _updateServiceIdCommand = command;
            }
            command.Connection = dc.Connection;
            return command;
        }

        /// <summary>
        /// Per-T update of ServiceID in the object's own table, keyed by UniqueID; the constraint
        /// limits T to LocalObject types.
        /// </summary>
        static IDbCommand GetUpdateTypeServiceIDCommand<T>(DataConnection dc) where T : LocalObject
        {
            IDbCommand command = null;
            if (_updateTypeServiceIdCommands == null)
                _updateTypeServiceIdCommands = new TypeLookup<IDbCommand>();
            else
                command = _updateTypeServiceIdCommands[typeof(T)];

            if (command == null)
            {
                command = dc.Connection.CreateCommand();
                string table = TableAttribute.GetName(typeof(T));
                command.CommandText = string.Format("UPDATE {0} SET ServiceID=@newServiceId WHERE UniqueID=@primaryKey;", table);

                IDbDataParameter parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@primaryKey";
                parameter.DbType = DbType.Int64;
                command.Parameters.Add(parameter);

                parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@newServiceId";
                parameter.DbType = DbType.Int64;
                command.Parameters.Add(parameter);

                _updateTypeServiceIdCommands[typeof(T)] = command;
            }
            command.Connection = dc.Connection;
            return command;
        }

        /// <summary>
        /// Same shape as the ServiceID update: parameter 0 is the key and 1 the new version,
        /// matched on PrimaryKey alone.
        /// </summary>
        static IDbCommand GetUpdateVersionCommand(DataConnection dc)
        {
            IDbCommand command = _updateVersionCommand;
            if (command == null)
            {
                command = dc.Connection.CreateCommand();
                command.CommandText = string.Format("UPDATE OperationMappings SET Version=@newVersion WHERE PrimaryKey=@primaryKey;");

                IDbDataParameter parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@primaryKey";
                parameter.DbType = DbType.Int64;
                command.Parameters.Add(parameter);

                parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@newVersion";
                parameter.DbType = DbType.Int32;
                command.Parameters.Add(parameter);

                _updateVersionCommand = command;
            }
            command.Connection = dc.Connection;
            return command;
        }

        /// <summary>
        /// Per-T version update keyed by the column named by T's PrimaryKeyAttribute, matching
        /// GetGetVersionCommand.
        /// </summary>
        static IDbCommand GetUpdateTypeVersionCommand<T>(DataConnection dc) where T : BaseObject
        {
            IDbCommand command = null;
            if (_updateTypeVersionCommands == null)
                _updateTypeVersionCommands = new TypeLookup<IDbCommand>();
            else
                command = _updateTypeVersionCommands[typeof(T)];
            if (command == null)
            {
                command = dc.Connection.CreateCommand();
                string table = TableAttribute.GetName(typeof(T));
                string key = PrimaryKeyAttribute.GetName(typeof(T));
                command.CommandText = string.Format("UPDATE {0} SET Version=@newVersion WHERE {1}=@primaryKey;", table, key);

                IDbDataParameter parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@primaryKey";
                parameter.DbType = DbType.Int64;
                command.Parameters.Add(parameter);

                parameter = command.CreateParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@newVersion";
                parameter.DbType = DbType.Int32;
                command.Parameters.Add(parameter);

                _updateTypeVersionCommands[typeof(T)] = command;
            }
            command.Connection = dc.Connection;
            return command;
        }

        /// <summary>
        /// Rebuilds _mappings from scratch: an empty dictionary for each registered type, then one
        /// OperationMapping for each OperationMappings row, with NULL columns read as null.
        /// </summary>
        private void LoadCaches(DataConnection dc)
        {
            _mappings.Clear();

            //
            // Create entries for all types we care about
            //
            foreach (Type type in _typeLookup.Values)
            {
                _mappings.Add(type, new Dictionary<long, OperationMapping>());
            }

            //
            // Update from database
            //
            using (IDbCommand query = dc.CreateCommand())
            {
                //
                // Select trivially from there and fill up a lookup
                // table for each type
                //
                query.CommandText = "SELECT Type,PrimaryKey,ServiceID,Version FROM OperationMappings;";
                using (IDataReader reader = query.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        //
                        // Select out our type from the literal value there
                        //
                        int typeHashCode = reader.GetInt32(0);
                        // An unregistered Type hash makes this indexer throw, and so does a
                        // repeated key for one type at the Add below; either aborts Load.
                        Type type = _typeLookup[typeHashCode];

                        //
                        // Create a mapping
                        //
                        long primaryKey = reader.GetInt64(1);
                        OperationMapping mapping = new OperationMapping(type, primaryKey);
                        mapping.ServiceID = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2);
                        mapping.Version = reader.IsDBNull(3) ? (int?)null : reader.GetInt32(3);

                        //
                        // Add Entry
                        //
                        _mappings[type].Add(mapping.PrimaryKey, mapping);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a mapping, read from the object's table, for each key not yet cached; keys already
        /// cached keep their values. Null or empty key lists do nothing.
        /// </summary>
        public void EnsureMappingsPresent<T>(DataConnection dc, params long[] primaryKeys) where T : BaseObject
        {
            if ((primaryKeys == null) || (primaryKeys.Length == 0))
                return;

            Dictionary<long, OperationMapping> mappings = _mappings.AddIfNeeded(typeof(T), new Dictionary<long, OperationMapping>());

            foreach (long primaryKey in primaryKeys)
            {
                bool found;
                lock (mappings)
                    found = mappings.ContainsKey(primaryKey);

                if (!found)
                    UpsertMapping<T>(dc, primaryKey, null, null, false, false);
            }
        }

        /// <summary>
        /// Stores the mapping in memory first, replacing any entry for that key, then inserts a
        /// database row. A failing insert is ignored.
        /// </summary>
        private void InsertMapping(DataConnection dc, OperationMapping mapping)
        {
            Dictionary<long, OperationMapping> mappings = _mappings.AddIfNeeded(mapping.Type, new Dictionary<long, OperationMapping>());
            lock (mappings)
                mappings[mapping.PrimaryKey] = mapping;

            IDbCommand command = GetInsertMappingCommand(dc);
            IDbDataParameter param0 = (IDbDataParameter)command.Parameters[0];
            IDbDataParameter param1 = (IDbDataParameter)command.Parameters[1];
            IDbDataParameter param2 = (IDbDataParameter)command.Parameters[2];
            IDbDataParameter param3 = (IDbDataParameter)command.Parameters[3];

            param0.Value = mapping.Type.Name.GetHashCode();
            param1.Value = mapping.PrimaryKey;
            param2.Value = mapping.ServiceID != null ? (object)mapping.ServiceID.Value : DBNull.Value;
            param3.Value = mapping.Version != null ? (object)mapping.Version.Value : DBNull.Value;

            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
            finally
            {
                // The connection is detached from the cached command after each use; the getter
                // attaches the caller's connection again on the next call.
                command.Connection = null;
            }
        }

        /// <summary>
        /// Builds a mapping for T and primaryKey, then stores it through InsertMapping. ServiceID
        /// comes from the argument when useServiceId is true. Otherwise it is read from T's table
        /// if T is a LocalObject, and left null if not. Version works the same way with useVersion
        /// and the versioned flag.
        /// </summary>
        private OperationMapping UpsertMapping<T>(DataConnection dc, long primaryKey, long? serviceId, int? version, bool useServiceId, bool useVersion) where T : BaseObject
        {
            OperationMapping mapping = new OperationMapping(typeof(T), primaryKey);
            //
            // Query database version if required
            //
            if (!useServiceId && typeof(LocalObject).IsAssignableFrom(typeof(T)))
            {
                // The cast (long)result unboxes, so the provider must return Int64. Any other
                // type, or a query error, throws inside the try and leaves ServiceID null.
                IDbCommand command = GetGetServiceIDCommand<T>(dc);
                ((IDbDataParameter)command.Parameters[0]).Value = primaryKey;
                try
                {
                    object result = command.ExecuteScalar();
                    if ((result != null) && !(result is DBNull))
                        mapping.ServiceID = (long)result;
                }
                catch
                {
                }
                finally
                {
                    command.Connection = null;
                }
            }
            else
            {
                mapping.ServiceID = serviceId;
            }

            // When the version must be read, T has to be a registered type, or the
            // _typeIsVersioned indexer throws. The (int) unbox needs an Int32 from the provider,
            // or the version stays null.
            if (!useVersion && _typeIsVersioned[typeof(T)])
            {
                IDbCommand command = GetGetVersionCommand<T>(dc);
                ((IDbDataParameter)command.Parameters[0]).Value = primaryKey;
                try
                {
                    object result = command.ExecuteScalar();
                    if ((result != null) && !(result is DBNull))
                        mapping.Version = (int)result;
                }
                catch
                {
                }
                finally
                {
                    command.Connection = null;
                }
            }
            else
            {
                mapping.Version = version;
            }

            //
            // Add to database
            //
            InsertMapping(dc, mapping);

            return mapping;
        }
        
        /// <summary>
        /// These overloads choose which value the caller supplies: none, ServiceID or Version; the
        /// other is read from the database. An int argument picks the int? version overload over
        /// the long? one, so a service id must be passed as a long.
        /// </summary>
        private OperationMapping UpsertMapping<T>(DataConnection dc, long primaryKey) where T : BaseObject
        {
            return UpsertMapping<T>(dc, primaryKey, null, null, false, false);
        }

        private OperationMapping UpsertMapping<T>(DataConnection dc, long primaryKey, long? serviceId) where T : BaseObject
        {
            return UpsertMapping<T>(dc, primaryKey, serviceId, null, true, false);
        }

        private OperationMapping UpsertMapping<T>(DataConnection dc, long primaryKey, int? version) where T : BaseObject
        {
            return UpsertMapping<T>(dc, primaryKey, null, version, false, true);
        }

        /// <summary>
        /// Empties the in-memory cache, then deletes every OperationMappings row through the
        /// connection's shared Command, replacing whatever text it held. A failing delete is
        /// ignored.
        /// </summary>
        public void ClearAllMappings(DataConnection dc)
        {
            _mappings.Clear();

            try
            {
                IDbCommand command = dc.Command;
                command.CommandText = "DELETE FROM OperationMappings;";
                command.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up the single key 0 through GetServiceIDs and returns that entry.
        /// </summary>
        public long? GetServiceID<T>(DataConnection dc) where T : LocalObject
        {
            long[] uniqueIds = { 0 };
            long?[] ids = GetServiceIDs<T>(dc, uniqueIds);
            if (ids.Length < 0)
                return null;
            else
                return ids[0];
        }

        /// <summary>
        /// Returns one entry per input key, in the same order. The value comes from the cached
        /// mapping if there is one. Otherwise it comes from an object in the memory cache, and a
        /// mapping is recorded with its ServiceID. Otherwise a new mapping is read from T's table.
        /// Example: keys {10, 11}, with 10 cached as 500 and 11 only in memory with a null
        /// ServiceID, give {500, null}. Null input gives null, and empty input gives an empty
        /// array.
        /// </summary>
        public long?[] GetServiceIDs<T>(DataConnection dc, params long[] uniqueIds)  where T : LocalObject
        {
            if (uniqueIds == null)
                return null;
            if (uniqueIds.Length == 0)
                return new long?[0];

            //
            // Create a return result array
            //
            long?[] serviceIds = new long?[uniqueIds.Length];

            Dictionary<long, OperationMapping> mappings = _mappings.AddIfNeeded(typeof(T), new Dictionary<long, OperationMapping>());
            for (int i = 0; i < uniqueIds.Length; ++i)
            {
                OperationMapping mapping;
                bool found;
                lock (mappings)
                    found = mappings.TryGetValue(uniqueIds[i], out mapping);

                if (found)
                {
                    serviceIds[i] = mapping.ServiceID;
                }                
                else
                {
                    T obj;
                    if (_dataCache.GetFromMemoryCache<T>(uniqueIds[i], out obj))
                    {
                        long? serviceID = obj.ServiceID;
                        UpsertMapping<T>(dc, uniqueIds[i], serviceID);
                        serviceIds[i] = serviceID;
                    }
                    else
                    {
                        mapping = UpsertMapping<T>(dc, uniqueIds[i]);
                        if (mapping != null)
                            serviceIds[i] = mapping.ServiceID;
                    }
                }
            }
            return serviceIds;
        }

        /// <summary>
        /// Sets the service id for the single key 0.
        /// </summary>
        public bool UpdateServiceID<T>(DataConnection dc, long newServiceId) where T : LocalObject
        {
            long[] uniqueIds = { 0 };
            return UpdateServiceIDs<T>(dc, uniqueIds, new long[] { newServiceId });
        }

        /// <summary>
        /// Sets new service ids for T while holding TableLock. Cached mappings and memory-cache
        /// objects are updated in place under the mapping lock. Then the OperationMappings row and
        /// T's own row are updated for each key. Keys without a cached mapping get no new mapping.
        /// The two arrays must match by index, and newServiceIds must be at least as long as
        /// uniqueIds.
        /// </summary>
        public bool UpdateServiceIDs<T>(DataConnection dc, long[] uniqueIds, long[] newServiceIds) where T : LocalObject
        {
            if (uniqueIds.Length == 0)
                return true;

            using (TableLock<T> tableLock = new TableLock<T>())
            {
                BitArray missingEntryIndices = new BitArray(uniqueIds.Length, false);
                List<int> missingEntryUpserts = new List<int>();

                Dictionary<long, OperationMapping> mappings = _mappings.AddIfNeeded(typeof(T), new Dictionary<long, OperationMapping>());
                lock (mappings)
                {
                    for (int i = 0; i < uniqueIds.Length; ++i)
                    {
                        OperationMapping mapping;
                        if (mappings.TryGetValue(uniqueIds[i], out mapping))
                        {
                            mapping.ServiceID = newServiceIds[i];
                        }                        
                        else
                        {
                            // When a pending operation gets updated (HideAlbum for example), and the object caused to be created
                            // (CreateAlbum) finishes first, then this section would write a new operation mapping with the original id
                            // of the record, and not the new id. Then, when the now-redundant create album operation finishes sometime later,
                            // it breaks the mapping.
                        }

                        T obj;
                        if (_dataCache.GetFromMemoryCache<T>(uniqueIds[i], out obj))
                        {
                            obj.ServiceID = newServiceIds[i];
                        }
                    }
                }

                //
                // If there were any missing entries, because for instance this is a NewAlbum operation creating 
                // an album not in the oplog, then we need to ensure that one exists or the insert will fail for
                // missing foreign key. We don't actually know whether all the items in the table need it or not, so 
                // just attempt to add an entry to the database. Note we do it this way because the doataCache.GetMemory() call above
                // while locked overall may or may not call UpsertMapping.
                //
                foreach (int i in missingEntryUpserts)
                    UpsertMapping<T>(dc, uniqueIds[i], newServiceIds[i]);

                IDbCommand command = GetUpdateServiceIDCommand(dc);
                IDbCommand typeCommand = GetUpdateTypeServiceIDCommand<T>(dc);
                IDbDataParameter param0 = (IDbDataParameter)command.Parameters[0];
                IDbDataParameter param1 = (IDbDataParameter)command.Parameters[1];
                IDbDataParameter param2 = (IDbDataParameter)typeCommand.Parameters[0];
                IDbDataParameter param3 = (IDbDataParameter)typeCommand.Parameters[1];
                // Both updates run for every index. An error for one index is ignored, and the
                // loop continues with the next.
                for (int i = 0; i < uniqueIds.Length; ++i)
                {
                    // Always update type
                    // Only update operation mapping if not updated
                    if (!missingEntryIndices[i])
                    {
                        param0.Value = uniqueIds[i];
                        param1.Value = newServiceIds[i];
                        param2.Value = uniqueIds[i];
                        param3.Value = newServiceIds[i];
                        try
                        {
                            command.ExecuteNonQuery();
                            typeCommand.ExecuteNonQuery();
                        }
                        catch
                        {
                        }
                    }
                }
                // Both cached commands are detached after the loop. An exception before this point
                // leaves them bound until the getters rebind them.
                command.Connection = null;
                typeCommand.Connection = null;
            }
            return true;
        }

        /// <summary>
        /// Reverse lookup from service ids to local keys. It scans every cached mapping of T,
        /// because the cache is keyed by local key. Each slot receives the key of a mapping whose
        /// ServiceID equals the input at that position, or stays null. The database is not
        /// consulted, and a type with no cache gives all nulls.
        /// </summary>
        public long?[] GetUniqueIDs<T>(DataConnection dc, params long[] serviceIds) where T : LocalObject
        {
            //
            // Create a return result array
            //
            long?[] uniqueIds = new long?[serviceIds.Length];

            // This uses the plain indexer, so a lookup never creates a dictionary for T.
            Dictionary<long, OperationMapping> mappings = _mappings[typeof(T)];
            if (mappings == null)
                return uniqueIds;

            //
            // fast way to check if service id is part of the ones in question. sadly list.indexof is slow.
            //
            FastLookupList<long> dict = new FastLookupList<long>(serviceIds);
            int length = serviceIds.Length;

            lock (mappings)
            {
                foreach (OperationMapping mapping in mappings.Values)
                {
                    if (mapping.ServiceID != null && dict.Contains(mapping.ServiceID.Value))
                    {
                        int index = dict.IndexOf(mapping.ServiceID.Value);
                        uniqueIds[index] = mapping.PrimaryKey;
                        // The scan stops after as many matches as there are inputs; for example,
                        // two service ids stop it after the second hit.
                        if (--length == 0)
                            break;
                    }
                }
            }
            return uniqueIds;
        }


        /// <summary>
        /// The key is the current user id when T is a ServiceUserInfo type, and 0 otherwise.
        /// </summary>
        public int? GetVersion<T>(DataConnection dc) where T : BaseObject
        {
            long uniqueId = 0;
            if (typeof(Meldatec.ObjectModel.ServiceUserInfo).IsAssignableFrom(typeof(T)))
                uniqueId = _cache.UserID;

            long[] uniqueIds = { uniqueId };
            int?[] vers = GetVersions<T>(dc, uniqueIds);
            if (vers.Length < 0)
                return null;
            else
                return vers[0];
        }

        /// <summary>
        /// Same lookup order as GetServiceIDs, returning Version and, for memory-cache objects,
        /// their InternalVersion. An empty array gives an empty result, and a null array throws at
        /// Length.
        /// </summary>
        public int?[] GetVersions<T>(DataConnection dc, params long[] primaryKeys) where T : BaseObject
        {
            //
            // Create a return result array
            //
            if (primaryKeys.Length == 0)
                return new int?[0];
            int?[] serviceIds = new int?[primaryKeys.Length];

            Dictionary<long, OperationMapping> mappings = _mappings.AddIfNeeded(typeof(T), new Dictionary<long, OperationMapping>());
            for (int i = 0; i < primaryKeys.Length; ++i)
            {
                OperationMapping mapping;
                bool found;
                lock (mappings)
                    found = mappings.TryGetValue(primaryKeys[i], out mapping);

                if (found)
                {
                    serviceIds[i] = mapping.Version;
                }
                else
                {
                    T obj;
                    if (_dataCache.GetFromMemoryCache<T>(primaryKeys[i], out obj))
                    {
                        int version = obj.InternalVersion;
                        UpsertMapping<T>(dc, primaryKeys[i], version);
                        serviceIds[i] = version;
                    }
                    else
                    {
                        mapping = UpsertMapping<T>(dc, primaryKeys[i]);
                        if (mapping != null)
                            serviceIds[i] = mapping.Version;
                    }
                }
            }
            return serviceIds;
        }

        /// <summary>
        /// Chooses the key as GetVersion does, then updates that single version.
        /// </summary>
        public bool UpdateVersion<T>(DataConnection dc, int newVersion) where T : BaseObject
        {
            long uniqueId = 0;
            if (typeof(Meldatec.ObjectModel.ServiceUserInfo).IsAssignableFrom(typeof(T)))
                uniqueId = _cache.UserID;

            long[] primaryKeys = { uniqueId };
            return UpdateVersions<T>(dc, primaryKeys, new int[] { newVersion });
        }

        /// <summary>
        /// Never lowers a cached version. A key whose cached Version is at or above the new value
        /// skips the cache, the memory object and the OperationMappings row, but T's own row is
        /// still written. Keys with no cached mapping update the memory object and T's row, not
        /// OperationMappings. Examples: cached 7 and new 0 sets only T's row to 0; cached 3 and new
        /// 5 sets all four to 5. It returns false only on a length mismatch.
        /// </summary>
        public bool UpdateVersions<T>(DataConnection dc, long[] primaryKeys, int[] newVersions) where T : BaseObject
        {
            if (primaryKeys.Length != newVersions.Length)
                return false;

            if (primaryKeys.Length == 0)
                return true;

            // attempt to prevent the defunct album exception trace from writing to db when the service is writing to same table.

            using (TableLock<T> tableLock = new TableLock<T>())
            {
                BitArray missingEntryIndices = new BitArray(primaryKeys.Length, false);
                List<int> missingEntryUpserts = new List<int>();

                Dictionary<long, OperationMapping> mappings = _mappings.AddIfNeeded(typeof(T), new Dictionary<long, OperationMapping>());
                lock (mappings)
                {
                    for (int i = 0; i < primaryKeys.Length; ++i)
                    {
                        OperationMapping mapping;
                        if (mappings.TryGetValue(primaryKeys[i], out mapping))
                        {
                            // don't update a value if its actually later!
                            if (mapping.Version != null && mapping.Version >= newVersions[i])
                            {
                                // continue also skips the memory-cache update below for this key.
                                missingEntryIndices[i] = true;
                                continue;
                            }

                            mapping.Version = newVersions[i];
                        }                        
                        else
                        {
                            missingEntryIndices[i] = true;
                            
                            // When a pending operation gets updated (HideAlbum for example), and the object caused to be created
                            // (CreateAlbum) finishes first, then this section would write a new operation mapping with the original id
                            // of the record, and not the new id. Then, when the now-redundant create album operation finishes sometime later,
                            // it breaks the mapping.
                        }

                        T obj;
                        if (_dataCache.GetFromMemoryCache<T>(primaryKeys[i], out obj))
                        {
                            obj.InternalVersion = newVersions[i];
                        }
                    }
                }

                //
                // If there were any missing entries, because for instance this is a NewAlbum operation creating 
                // an album not in the oplog, then we need to ensure that one exists or the insert will fail for
                // missing foreign key. We don't actually know whether all the items in the table need it or not, so 
                // just attempt to add an entry to the database. Note we do it this way because the doataCache.GetMemory() call above
                // while locked overall may or may not call UpsertMapping.
                //
                foreach (int i in missingEntryUpserts)
                {
                    try
                    {
                        UpsertMapping<T>(dc, primaryKeys[i], newVersions[i]);
                    }
                    catch (Exception)
                    {
                    }
                }

                //
                // Finally do database updates
                //
                IDbCommand command = GetUpdateVersionCommand(dc);
                IDbCommand typeCommand = GetUpdateTypeVersionCommand<T>(dc);
                IDbDataParameter param0 = (IDbDataParameter)command.Parameters[0];
                IDbDataParameter param1 = (IDbDataParameter)command.Parameters[1];
                IDbDataParameter param2 = (IDbDataParameter)typeCommand.Parameters[0];
                IDbDataParameter param3 = (IDbDataParameter)typeCommand.Parameters[1];
                for (int i = 0; i < primaryKeys.Length; ++i)
                {
                    param0.Value = primaryKeys[i];
                    param1.Value = newVersions[i];
                    param2.Value = primaryKeys[i];
                    param3.Value = newVersions[i];
                    try
                    {
                        // Marked indices skip only the OperationMappings update; T's own table is
                        // updated for every key.
                        if (!missingEntryIndices[i])
                            command.ExecuteNonQuery();

                        typeCommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                }
                command.Connection = null;
                typeCommand.Connection = null;
            }

            return true;
        }

        #endregion // Database Mapping
    }
}
