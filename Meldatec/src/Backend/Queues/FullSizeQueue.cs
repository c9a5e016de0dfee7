/*
 * Keeps a persisted, ordered list of full-size upload entries and hands the head entry to the
 * cache's work queue as a FullSizeUploadImpl operation, but only when the app is online, the cache
 * is active and the work queue is idle. Entries are loaded from the data cache at start, added
 * with High entries placed ahead of Low ones, and removed on completion or abort. Work-queue
 * events drive the pumping: a finished full-size upload, or a validation that leaves the work
 * queue empty, pumps again. A quiesce starts an idle timer, and any newly enqueued work stops it.
 * A separate path scans albums on thread-pool threads for images whose originals never reached the
 * service, copies the original files into the import store and enqueues reupload entries for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MeldatecUtilities;
using Meldatec.Collections;
using Meldatec.Diagnostics;
using Meldatec.ObjectModel;
using Meldatec.Operations;
using Meldatec.Utilities;

namespace Meldatec.Backend.Queues
{
    public class FullSizeQueue : IQueue, ISink
    {
        private const int MinutesAfterQuiesce = 0;
        /// <summary>
        /// Seconds the work queue must stay quiet before the timer pumps this queue.
        /// </summary>
        private const int SecondsAfterQuiesce = 15;

        public readonly Cache Cache;
        /// <summary>
        /// Lock object for the list operations on _queue; the data-cache calls around them run
        /// outside it.
        /// </summary>
        private object _syncRoot;
        private FastLinkedList<FullSizeEntry> _queue;
        /// <summary>
        /// Set true once PumpOnce gets past the connectivity and idle checks, and cleared when it
        /// stops early or finds the list empty.
        /// </summary>
        private bool _isWorking;
        /// <summary>
        /// Null when no WPF Application exists, such as outside the UI process, so each timer use
        /// is null-checked.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Counts PumpOnce calls, including recursive ones, so that an empty list on the very first
        /// call does not start the prefetcher.
        /// </summary>
        private int _runCount;

        /// <summary>
        /// Subscribes to three work-queue events that drive pumping; Unhook detaches the same three
        /// handlers.
        /// </summary>
        public FullSizeQueue(Cache cache)
        {
            Cache = cache;
            _syncRoot = new object();
            _queue = new FastLinkedList<FullSizeEntry>();
            Cache.WorkQueue.Enqueued += WorkQueue_Enqueued;
            Cache.WorkQueue.RanOne += WorkQueue_RanOne;
            Cache.WorkQueue.Quiesced += WorkQueue_Quiesced;
            Application a = Application.Current;
            if (a != null)
            {
                // This DispatcherTimer constructor starts the timer at once, so it is stopped
                // straight away and only runs after WorkQueue_Quiesced starts it. It fires on the
                // application dispatcher at idle priority.
                _timer = new DispatcherTimer(new TimeSpan(0, 0, 0, SecondsAfterQuiesce, 0),
                    DispatcherPriority.ApplicationIdle, TimerElapsed, a.Dispatcher);
                _timer.Stop();
            }
        }

        public void Unhook()
        {
            Cache.WorkQueue.Enqueued -= WorkQueue_Enqueued;
            Cache.WorkQueue.RanOne -= WorkQueue_RanOne;
            Cache.WorkQueue.Quiesced -= WorkQueue_Quiesced;
        }

        public bool IsWorking
        {
            get { return _isWorking; }
        }

        public int Count
        {
            get
            {
                int count;
                // Count is copied under the lock so callers never read the list while another
                // thread changes it.
                lock (_syncRoot)
                {
                    count = _queue.Count;
                }

                return count;
            }
        }

        /// <summary>
        /// Rebuilds the in-memory list from every stored entry, sorted by Priority and then
        /// UniqueID, so the persisted order survives a restart. State becomes Pending or Inactive
        /// from the resulting count. The method always returns true.
        /// </summary>
        public bool Load()
        {
            using (DataConnection c = DataConnection.FromThreadContext(Cache.DataCache))
            {
                List<FullSizeEntry> entries =
                    Cache.DataCache.GetObjects<FullSizeEntry>(c, (string)null, 0, "Priority ASC, UniqueID ASC");
                lock (_syncRoot)
                {
                    _queue.Clear();
                    foreach (FullSizeEntry entry in entries)
                    {
                        _queue.Enqueue(entry);
                    }
                }

                if (_queue.Count == 0)
                    State = QueueState.Inactive;
                else
                    State = QueueState.Pending;
            }

            return true;
        }

        /// <summary>
        /// Sums the bytes still to send for each entry as Size minus Position. For example, one
        /// entry of 10,000 bytes at position 4,000 and one of 2,000 bytes at position 0 give 8,000.
        /// </summary>
        public long EstimateSize()
        {
            lock (_syncRoot)
            {
                long bytes = 0;
                foreach (FullSizeEntry entry in _queue)
                {
                    bytes += entry.Size - entry.Position;
                }

                return bytes;
            }
        }

        /// <summary>
        /// Reports the head entry, which is the one PumpOnce dispatches. The entry's fields are
        /// read after the lock is released. Returns false with all three outputs set to zero when
        /// the list is empty.
        /// </summary>
        public bool GetCurrentInfo(out long imageId, out long bytesUploaded, out long bytesTotal)
        {
            imageId = 0;
            bytesUploaded = 0;
            bytesTotal = 0;
            FullSizeEntry entry;
            lock (_syncRoot)
            {
                entry = _queue.Head;
            }

            if (entry == null)
                return false;

            imageId = entry.ImageID;
            bytesUploaded = entry.Position;
            bytesTotal = entry.Size;
            return true;
        }
        
        public bool HasPendingVideo()
        {
            lock ( _syncRoot )
            {
                // Linear scan under the lock for any entry flagged as video.
                LinkedListEntry<FullSizeEntry> current = _queue.FindWhere(entry => entry.IsVideo);
                return ( current != null );
            }
        }
        
        public bool IsPending( long imageId )
        {
            lock ( _syncRoot )
            {
                LinkedListEntry<FullSizeEntry> current = _queue.FindWhere(entry => entry.ImageID == imageId);
                return ( current != null );
            }
        }

        /// <summary>
        /// The entry is written to the data cache first. If that write fails, nothing is queued and
        /// false is returned, so the list never holds an unstored entry.
        /// </summary>
        public bool Enqueue(FullSizeEntry entry)
        {
            using (DataConnection c = DataConnection.FromThreadContext(Cache.DataCache))
            {
                bool added = Cache.DataCache.AddObject(c, entry);
                if (added == false)
                    return false;
            }

            bool newPending;
            lock (_syncRoot)
            {
                switch (entry.Priority)
                {
                    // A High entry is inserted before the first Low entry, behind any High entries
                    // already present, so High entries keep arrival order among themselves. For
                    // example, H1, L1, L2 plus H2 becomes H1, H2, L1, L2, and with no Low entry it
                    // is simply appended.
                    case FullSizePriority.High:
                        {
                            LinkedListEntry<FullSizeEntry> current = _queue.HeadEntry;
                            while (current != null)
                            {
                                if (current.Value.Priority == FullSizePriority.Low)
                                    break;

                                current = current.Next;
                            }

                            if (current == null)
                                _queue.Enqueue(entry);
                            else
                                _queue.InsertBefore(entry, current);
                        }

                        break;
                    case FullSizePriority.Low:
                        _queue.Enqueue(entry);
                        break;
                }

                newPending = _queue.Count > 0;
            }

            if (newPending)
                State = QueueState.Pending;

            return true;
        }

        /// <summary>
        /// Unlinks the first entry for the image under the lock, then drops it from the memory
        /// cache and deletes its stored record outside the lock. Returns false without touching
        /// storage when no entry matches.
        /// </summary>
        private bool RemoveCore(long imageId)
        {
            FullSizeEntry entry;
            lock (_syncRoot)
            {
                LinkedListEntry<FullSizeEntry> current = _queue.FindWhere(candidate => candidate.ImageID == imageId);
                if (current == null)
                    return false;

                _queue.Remove(current);
                entry = current.Value;
            }

            using (DataConnection c = DataConnection.FromThreadContext(Cache.DataCache))
            {
                entry.RemoveFromMemoryCache();
                return Cache.DataCache.RemoveObject<FullSizeEntry>(c, entry.UniqueID);
            }
        }

        /// <summary>
        /// Removes the entry and also deletes the image's present import rendition: its file, its
        /// place in the image's renditions and its stored record, so a later reupload starts from a
        /// fresh copy. The return value reflects only the list removal.
        /// </summary>
        public bool Abort(long imageId)
        {
            bool result = RemoveCore(imageId);
            using (DataConnection c = DataConnection.FromThreadContext(Cache.DataCache))
            {
                LocalImage image = Cache.DataCache.GetObject<LocalImage>(c, imageId, 1);
                if (image != null)
                {
                    LocalImageRendition rendition = image.FullImportRendition;
                    if (rendition != null && rendition.IsPresent)
                    {
                        Cache.FileCache.Imports.Delete(rendition);

                        image.Renditions.Remove(rendition);
                        rendition.RemoveFromMemoryCache();
                        Cache.DataCache.RemoveObject<LocalImageRendition>(c, rendition.UniqueID);
                    }
                }
            }

            // Only Pending is moved to Inactive here; a Running state is left for the next
            // PumpOnce to settle.
            if (State == QueueState.Pending)
            {
                bool isEmpty;
                lock (_syncRoot)
                {
                    isEmpty = _queue.Count == 0;
                }

                if (isEmpty)
                    State = QueueState.Inactive;
            }

            return result;
        }
              
        /// <summary>
        /// Unlike Abort, completion leaves the image's import rendition in place.
        /// </summary>
        public bool Complete( long imageId )
        {
            return RemoveCore( imageId );
        }

        /// <summary>
        /// Dispatches the head entry: it makes sure the entry has an import rendition, records that
        /// rendition's ID on the entry and enqueues an upload operation. The next call comes from
        /// WorkQueue_RanOne when that operation finishes. Entries that cannot be uploaded are
        /// aborted, and the method calls itself to try the new head.
        /// </summary>
        private void PumpOnce()
        {
            _runCount++;

            // When offline, when the cache is inactive or when the work queue is busy, the method
            // only sets State from the list count and stops, without dispatching.
            if (CanContinue == false)
            {
                bool isEmpty;
                lock (_syncRoot)
                {
                    isEmpty = _queue.Count == 0;
                }

                if (isEmpty)
                    State = QueueState.Inactive;
                else
                    State = QueueState.Pending;

                _isWorking = false;
                return;
            }

            // Stops the idle countdown so the timer does not pump again while this call
            // dispatches.
            if (_timer != null)
                _timer.Stop();

            _isWorking = true;

            try
            {
                FullSizeEntry entry = null;
                bool isEmpty = false;
                lock (_syncRoot)
                {
                    if (_queue.Count == 0)
                        isEmpty = true;
                    else
                        entry = _queue.Head;
                }

                if (isEmpty)
                {
                    _isWorking = false;
                    State = QueueState.Inactive;

                    // The prefetcher runs only when the list drains after at least one earlier
                    // pump. A first call that finds the list empty has _runCount equal to 1 and
                    // skips it.
                    if (_runCount > 1)
                        Cache.Prefetcher.PumpOnce();

                    return;
                }

                State = QueueState.Running;
                // A null RenditionID means the entry has not been bound to a file yet. Entries
                // already bound go straight to building the operation.
                if (entry.RenditionID == null)
                {
                    using (DataConnection c = DataConnection.FromThreadContext(Cache.DataCache))
                    {
                        LocalImage image = Cache.DataCache.GetObject<LocalImage>(c, entry.ImageID, 1);
                        // A missing image, or one whose OriginalNotUploaded is false, has nothing
                        // to send, so its entry is aborted and the next one tried.
                        if (image == null)
                        {
                            Abort(entry.ImageID);
                            PumpOnce();
                            return;
                        }

                        if (image.OriginalNotUploaded == false)
                        {
                            Abort(entry.ImageID);
                            PumpOnce();
                            return;
                        }

                        LocalImageRendition rendition = null;
                        // Videos reuse the existing import rendition or fall back to the full
                        // rendition. Stills get an import rendition created from the full
                        // rendition inside an UpdateContext when none exists.
                        if (image.IsVideo)
                        {
                            rendition = image.FullImportRendition;
                            if (rendition == null)
                                rendition = image.FullRendition;
                        }
                        else
                        {
                            using ( UpdateContext fullSizeEntryUpdateContext = new UpdateContext( image ) ) 
                            {
                                rendition = image.FullImportRendition;
                                if (rendition == null)
                                    rendition = image.CreateImportRendition(c, Cache.DataCache, Cache.FileCache,
                                        image.FullRendition, Cache.FileCache.Imports);
                            }
                        }

                        // With no usable file, a forced reupload check for the album is queued so
                        // the original can be copied again, and this entry is then dropped.
                        if (rendition == null || rendition.IsPresent == false)
                        {
                            LocalAlbum album = Cache.DataCache.GetObject<LocalAlbum>(c, image.AlbumID, 3);
                            if (album != null)
                            {
                                EnqueueReuploadCheck(album, true);
                            }

                            Abort(entry.ImageID);
                            PumpOnce();
                            return;
                        }

                        // The chosen rendition ID is committed to the stored entry so later pumps
                        // skip the binding step.
                        using ( UpdateContext fullSizeEntryUpdateContext = new UpdateContext( entry ) )
                        {
                            entry.RenditionID = rendition.UniqueID;
                            fullSizeEntryUpdateContext.Commit<FullSizeEntry>( c );
                        }
                    }
                }

                // Once this operation is on the work queue, that queue is no longer Inactive, so
                // CanContinue blocks further pumps until it runs.
                Operation operation = FullSizeUploadImpl.Create(Cache.DataCache, entry);
                using (DataConnection c = DataConnection.FromThreadContext(Cache.DataCache))
                {
                    Cache.WorkQueue.Enqueue(c, operation);
                }

                Cache.RequestStatusUpdate();
            }
            catch (ThreadAbortException)
            {
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (Exception ex)
            {
                // Thread abort and interrupt are swallowed silently; any other failure is reported
                // and leaves the entry at the head for a later pump.
                Reporter.Report(ReportEvent.FromException(Cache.Credentials, "FullSizeQueue.PumpOnce", ex, true),
                    false);
            }
        }
        
        private bool CanContinue
        {
            get
            {
                // All three conditions must hold for a pump to dispatch: fast online check, active
                // cache and an idle work queue.
                return Connectivity.IsOnlineFast && Cache.IsActive && Cache.WorkQueue.State == QueueState.Inactive;
            }
        }
               
        /// <summary>
        /// Stopping first makes each quiesce give at most one timer-driven pump.
        /// </summary>
        private void TimerElapsed(object sender, EventArgs e)
        {
            if (_timer != null)
                _timer.Stop();

            PumpOnce();
        }
        
        /// <summary>
        /// New work on the work queue cancels any pending idle pump, since CanContinue would fail
        /// while that work runs.
        /// </summary>
        private void WorkQueue_Enqueued(object sender, WorkQueueEventArgs e)
        {
            if (_timer != null)
                _timer.Stop();
        }

        private void WorkQueue_RanOne(object sender, WorkQueueEventArgs e)
        {
            // Operation types are compared by type-name string. A finished full-size upload always
            // pumps again, while a finished validation pumps only when the work queue has nothing
            // left.
            if (e.Operation.Type == typeof(FullSizeUploadImpl).ToString())
            {
                PumpOnce();
                return;
            }

            if (e.Operation.Type == typeof(ValidateImpl).ToString() && Cache.WorkQueue.Count == 0)
            {
                PumpOnce();
            }
        }

        private void WorkQueue_Quiesced(object sender, EventArgs e)
        {
            // Starts the countdown only when it is not already running, so repeated quiesce events
            // leave a running countdown alone.
            if (_timer != null && _timer.IsEnabled == false)
                _timer.Start();
        }

        /// <summary>
        /// Pumps immediately, cancelling any pending idle countdown.
        /// </summary>
        public void RunNow()
        {
            if (_timer != null && _timer.IsEnabled)
                _timer.Stop();

            PumpOnce();
        }

        public event EventHandler<QueueEventArgs> StateChanged;
        private QueueState _state;

        public QueueState State
        {
            get => _state;

            // The event is raised only on an actual change and carries both the old and the new
            // state.
            private set
            {
                QueueState old = _state;
                if (old == value)
                    return;

                _state = value;
                StateChanged?.Invoke(this, new QueueEventArgs(old, value));
            }
        }
        
        /// <summary>
        /// Per-thread buffer for reading copied files; being ThreadStatic, each thread-pool worker
        /// gets its own and never shares one.
        /// </summary>
        [ThreadStatic] private static ThreadBuffer _threadBuffer;
        /// <summary>
        /// Album IDs already scheduled for a check. This class never removes IDs, so non-forced
        /// checks run at most once per album for this instance.
        /// </summary>
        private FastLookupList<long> _reuploadAlbumList = new FastLookupList<long>();
        
        public void EnqueueReuploadCheck(LocalAlbum album)
        {
            EnqueueReuploadCheck(album, false);
        }

        /// <summary>
        /// A null album is ignored. Without force, an album already in the list is skipped; with
        /// force, the check always runs and the ID is recorded if absent. The scan itself runs on a
        /// thread-pool thread.
        /// </summary>
        public void EnqueueReuploadCheck(LocalAlbum album, bool force)
        {
            if (album == null)
                return;
            
            lock (_reuploadAlbumList)
            {
                if (force == false)
                {
                    if (_reuploadAlbumList.Contains(album.UniqueID))
                        return;

                    _reuploadAlbumList.Add(album.UniqueID);
                }
                else
                {
                    _reuploadAlbumList.AddIfNeeded(album.UniqueID);
                }
            }

            ThreadPool.QueueUserWorkItem(ReuploadWorker, album);
        }

        private void ReuploadWorker(object state)
        {
            ReuploadIfNeeded(state as LocalAlbum);
        }

        /// <summary>
        /// Works in two passes: it first collects candidate images from every section, then copies
        /// and enqueues them one by one, re-checking that the album still exists. It always returns
        /// true.
        /// </summary>
        private bool ReuploadIfNeeded(LocalAlbum album)
        {
            List<LocalImage> images = new List<LocalImage>();
            foreach (LocalSection section in album.Sections)
            {
                foreach (LocalImage image in section.Images)
                {
                    // A candidate has a service ID, has neither a full nor a full-import rendition
                    // with a service ID, has an original filename and ErrorFlag of zero or less,
                    // and is not already queued.
                    if (image.ServiceID == null)
                        continue;

                    LocalImageRendition full = image.FullRendition;
                    if (full != null && full.ServiceID != null)
                        continue;

                    LocalImageRendition fullImport = image.FullImportRendition;
                    if (fullImport != null && fullImport.ServiceID != null)
                        continue;

                    if (image.OriginalFilename != null && image.ErrorFlag <= 0 && IsPending(image.UniqueID) == false)
                        images.Add(image);
                }
            }

            // Holds section IDs found missing, so later images in those sections are skipped
            // without another lookup.
            FastLookupList<long> sections = new FastLookupList<long>();
            foreach (LocalImage image in images)
            {
                if (sections.Contains(image.SectionID) == true)
                    continue;

                if (Cache.DataCache.GetObject<LocalAlbum>(album.UniqueID, 0) == null) // Album went away
                    break;

                LocalSection section = Cache.DataCache.GetObject<LocalSection>(image.SectionID, 0);
                if (section == null)
                {
                    sections.Add(image.SectionID);
                    continue;
                }

                try
                {
                    string path = image.OriginalFilename;
                    // The original must still exist at its recorded path with exactly the recorded
                    // size; otherwise the image is skipped.
                    if (File.Exists(path) == false)
                        continue;

                    FileInfo info = new FileInfo(path);
                    if (info.Length != image.OriginalFileSize)
                        continue;

                    // The copy is stored under the image ID and a newly allocated rendition ID,
                    // which becomes the new rendition's UniqueID if one is created.
                    long renditionID = Cache.AllocateID();
                    bool result = Cache.FileCache.Imports.CopyFrom(image.UniqueID, renditionID, path);
                    if (result == false)
                        continue;

                    string hash = null;
                    // Stills are read into the per-thread buffer only to get their metadata; any
                    // decode failure leaves metadata null, which is treated as no rotation.
                    if (image.IsVideo == false)
                    {
                        if (_threadBuffer == null)
                            _threadBuffer = new ThreadBuffer();

                        _threadBuffer.EnsureCapacity((int) info.Length);
                        ThreadBuffer buffer = _threadBuffer;

                        BitmapMetadata metadata = null;
                        try
                        {
                            Cache.FileCache.Imports.Read(image.UniqueID, renditionID, buffer.Buffer);
                            MemoryStream stream = new MemoryStream(buffer.Buffer, false);
                            BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation,
                                BitmapCacheOption.None);
                            metadata = frame.Metadata as BitmapMetadata;
                        }
                        catch
                        {
                        }

                        Rotation rotation = Rotation.Rotate0;
                        string originalHash = null;
                        if (metadata != null)
                            Cache.Importer.ReadMetadata(metadata, path, out _, out rotation, out originalHash,
                                out _, out _, out _);

                        // A rotated still is rotated losslessly in the import store. The file info
                        // is refreshed for the new size, and the rotated bytes are hashed; that
                        // hash is kept only when it differs from the recorded OriginalHash.
                        if (rotation != Rotation.Rotate0)
                        {
                            int newCount = Importer.LosslessRotate(Cache, image, renditionID, rotation, buffer, out _);
                            info = new FileInfo(Cache.FileCache.Imports.GetFilePath(image.UniqueID, renditionID));
                            string newHash = Convert.ToBase64String(Hash.HashByteArray(buffer.Buffer, 0, newCount));
                            if (newHash != image.OriginalHash)
                                hash = newHash;
                        }
                    }

                    LocalImageRendition rendition = image.FullImportRendition;
                    if (rendition != null && rendition.IsPresent == false)
                    {
                        // A record whose file is gone is replaced by one for the fresh copy.
                        image.Renditions.Remove(rendition);
                        rendition.RemoveFromMemoryCache();
                        using (DataConnection c = DataConnection.FromThreadContext(Cache.DataCache))
                        {
                            Cache.DataCache.RemoveObject<LocalImageRendition>(c, rendition.UniqueID);
                        }

                        rendition = null;
                    }

                    // The new rendition has zero width and height and the copy's file size. If
                    // storing it fails, the image is skipped without an entry.
                    if (rendition == null)
                    {
                        rendition = Factory.Create<LocalImageRendition>(Cache.DataCache);
                        rendition.UniqueID = renditionID;
                        rendition.ImageID = image.UniqueID;
                        rendition.RenditionType = Meldatec.MediaService.ImageRenditionType.FullImport;
                        rendition.IsImport = true;
                        rendition.Width = 0;
                        rendition.Height = 0;
                        rendition.FileSize = info.Length;
                        rendition.IsPresent = true;

                        using (DataConnection c = DataConnection.FromThreadContext(Cache.DataCache))
                        {
                            bool added = c.DataCache.AddObject(c, rendition);
                            if (added == false)
                                continue;
                        }

                        image.Renditions.Add(rendition);
                    }

                    // A changed hash is committed through an UpdateContext and its changes are
                    // passed on to Cache.UpdateImage.
                    if (hash != null)
                    {
                        ObjectChange[] changes;
                        using (UpdateContext context = new UpdateContext(image))
                        {
                            image.OriginalHash = hash;
                            changes = context.Changes.ToArray();
                        }

                        Cache.UpdateImage(image, changes);
                    }

                    // Reupload entries give videos High priority and stills Low, sized from the
                    // rendition, and go through Enqueue so they are stored and ordered like any
                    // other entry.
                    FullSizeEntry entry = Factory.Create<FullSizeEntry>(Cache.DataCache);
                    entry.UniqueID = Cache.AllocateID();
                    entry.ImageID = rendition.ImageID;
                    entry.IsReupload = true;
                    entry.IsVideo = image.IsVideo;
                    if (image.IsVideo)
                        entry.Priority = FullSizePriority.High;
                    else
                        entry.Priority = FullSizePriority.Low;

                    entry.Size = rendition.FileSize;
                    Enqueue(entry);
                }
                catch (Exception ex)
                {
                    // A failure on one image is reported and the loop moves on to the next image.
                    Reporter.Report(ReportEvent.FromException(Cache.Credentials, "Fullsize Reupload", ex, true), true);
                }
            }

            return true;
        }
    }
}
