/*
 * Loads one user's local cache and runs it for the session. Load checks the database file and its
 * schema, then builds the file caches, import and work queues, the transfer and image components
 * and the read-only thumbnail store, and hooks connectivity and acquisition events; it returns
 * early with a CacheLoadResult if any check fails. Connectivity events then pause or resume the
 * work queue and the two-minute validation timer. The write-through operations change in-memory
 * objects at once and defer the transactional database write and work-queue enqueue to a
 * background task. Dispose unhooks the events and releases the components Load created.
 */
using System;
using System.Collections.Generic;
using MeldatecUtilities;
using Collections = System.Collections;
using System.IO;
using System.Threading;
using System.Web.Services.Protocols;
using System.Windows.Threading;
using Meldatec.BinaryDB;
using Meldatec.Collections;
using Meldatec.Credentials;
using Meldatec.Diagnostics;
using Meldatec.Operations;
using Meldatec.UI;
using Meldatec.Utilities;
using System.Windows;
using Meldatec.Backend;
using System.Data;
using Meldatec.ObjectModel;
using Meldatec.Backend.Queues;
using Meldatec.MediaService;
using Meldatec.Imaging;


namespace Meldatec
{
	public partial class Cache : IDisposable, ISink
	{
		/// <summary>
		/// Number of attempts allowed for service calls that use this constant.
		/// </summary>
		public const int ServiceRetries = 3;
		/// <summary>
		/// In milliseconds: 240 * 1000 = 240000 ms.
		/// </summary>
		public const int ServiceTimeout = 240 * 1000; // four minutes

		/// <summary>
		/// Converted to milliseconds when the validation timer is built in Load, giving 120000 ms.
		/// </summary>
		private const double ValidateInterval = 120.0; // seconds
		/// <summary>
		/// These three counts are passed to the BinaryDBConnection constructor in Load along with
		/// the block-size array.
		/// </summary>
		private const int BdbFreeCount = 16384;
		private const int BdbAlbumCount = 1024;
		private const int BdbImageCount = 5120;

		#region Fields

		/// <summary>
		/// Set once in the constructor; UserID and every per-user path used in Load come from these
		/// credentials.
		/// </summary>
		readonly UserCredentials _credentials;
		FastLinkedList<RetrievalWaiter> _retrievalWaiters = new FastLinkedList<RetrievalWaiter>();
		DataCache _dataCache;
		FileCache _fileCache;
		MiscCache _miscCache;
		WorkQueue _workQueue;
		Importer _importer;
		Validator _validator;
		DataTransfer _dataTransfer;
		FullSizeQueue _fullSizeQueue;
        ImageCache _imageCache;
        Prefetcher _prefetcher;
		Exporter _exporter;
		SearchEngine _searchEngine;
        DiagnosticsUpload _diagnosticsUpload;
		BinaryDBConnection _bdb;
		System.Timers.Timer _validateTimer;
		bool _isDisposed;
		bool _isActive;
		MeldatecNode _homeNode;
		MeldatecNode _mediaNode;
		// background tasks (Cache.LoginAndTasks.cs)
		object _syncRoot;
		Queue<BackgroundTask> _pendingTasks;
		AutoResetEvent _taskRequest;
		// handlers behind the retrieval events (Cache.ServiceAndRetrieval.cs) and CredentialsChanged (Cache.LoginAndTasks.cs)
		EventHandler<ItemRetrievedEventArgs<LocalAlbum>> _albumRetrieved;
		EventHandler<RenditionRetrievedEventArgs> _renditionRetrieved;
		EventHandler<AlbumRenditionsRetrievedEventArgs> _albumRenditionsRetrieved;
		EventHandler<ItemRetrievedEventArgs<LocalImageExif>> _exifRetrieved;
		EventHandler<ItemRetrievedEventArgs<ServiceStyle>> _styleRetrieved;
		EventHandler _credentialsChanged;

		#endregion

		#region Added for v0.66

		/// <summary>
		/// Starts unsignalled; Dispose sets it so that any thread waiting on it is released at
		/// shutdown.
		/// </summary>
		ManualResetEvent _activeEvent = new ManualResetEvent(false);

		#endregion

		#region Cache

		/// <summary>
		/// Only stores the credentials. No database or cache work happens until Load is called.
		/// </summary>
		public Cache(UserCredentials credentials)
		{
			_credentials = credentials;
			ClipboardHelpers.Reset();
		}

		/// <summary>
		/// ClipboardHelpers.Reset runs on every call, even a repeated one. The rest of the teardown
		/// runs only once, because _isDisposed is set before any component is released.
		/// </summary>
		public void Dispose()
		{
            ClipboardHelpers.Reset();

			if (_isDisposed)
				return;

			_isDisposed = true;

			// The timer is disabled before it is disposed so that no further Elapsed callback
			// starts validation against components that are about to go away.
			_validateTimer.Enabled = false;
			_validateTimer.Dispose();
			_validateTimer = null;

			// The static and component event handlers are removed before their targets are
			// disposed, so an event raised during teardown cannot reach a disposed object.
			Unhook();

			_workQueue.Dispose();
			_importer.Dispose();
			_imageCache.Dispose();
			// _bdb is null when the thumbnail store failed to open in Load.
			if (_bdb != null)
				_bdb.Dispose();

			// Signalling both events wakes any thread blocked on them, so it can see the disposed
			// state instead of waiting forever.
			_taskRequest.Set();
			_activeEvent.Set();
		}

		/// <summary>
		/// Detaches everything Load attached to static events (Acquisition, Connectivity,
		/// MultiImage) plus the handlers owned by the full-size queue and the image cache. The
		/// static subscriptions would otherwise keep this instance reachable after Dispose.
		/// </summary>
		public void Unhook()
		{
			Acquisition.ImportRequested -= Acquisition_ImportRequested;
			Acquisition.ImportWaiting -= Acquisition_ImportWaiting;
			Connectivity.Connected -= Connectivity_Connected;
			Connectivity.Disconnected -= Connectivity_Disconnected;
			Connectivity.PeriodicStillConnected -= Connectivity_PeriodicStillConnected;
			Meldatec.Imaging.MultiImage.UnhookStatic();
			_fullSizeQueue.Unhook();
			_imageCache.Unhook();
		}

		#region Accessors

		public long UserID { get { return _credentials.UserID; } }

		public UserCredentials Credentials
		{
			get { return _credentials; }
		}

		public DataCache DataCache
		{
			get { return _dataCache; }
		}

		public FileCache FileCache
		{
			get { return _fileCache; }
		}

		public MiscCache MiscCache
		{
			get { return _miscCache; }
		}

		public WorkQueue WorkQueue
		{
			get { return _workQueue; }
		}

		public Importer Importer
		{
			get { return _importer; }
		}

		public Validator Validator
		{
			get { return _validator; }
		}

		public DataTransfer DataTransfer
		{
			get { return _dataTransfer; }
		}

		public FullSizeQueue FullSizeQueue
		{
			get { return _fullSizeQueue; }
		}

		public ImageCache ImageCache
		{
			get { return _imageCache; }
		}

        public Prefetcher Prefetcher
        {
			get { return _prefetcher; }
        }

        public Exporter Exporter
		{
			get { return _exporter; }
		}

        public SearchEngine SearchEngine
        {
			get { return _searchEngine; }
        }

        public DiagnosticsUpload DiagnosticsUpload
        {
			get { return _diagnosticsUpload; }
        }

        /// <summary>
        /// Null when Thumbnails.phandb could not be opened, so callers must check before use.
        /// </summary>
        public BinaryDBConnection ThumbnailDB
        {
            get { return _bdb; }
        }

		/// <summary>
		/// Crazy, but apparently necessary in order to avoid 
		/// generating two ID keys in succession for a new 
		/// object set.
		/// </summary>
		public long AllocateID()
		{
			return _dataCache.AllocateID();
		}

		#endregion

		#region Status updates

		public event EventHandler StatusUpdate;

        /// <summary>
        /// Returns early when StatusUpdate has no subscribers, so no dispatcher work is done unless
        /// something is listening.
        /// </summary>
        public void RequestStatusUpdate()
        {
            if (StatusUpdate == null)
                return;

            RaiseStatusUpdateOnDispatcher();
        }

        // Only reached when someone listens, so RequestStatusUpdate itself names no WPF type.
        void RaiseStatusUpdateOnDispatcher()
        {
            var app = System.Windows.Application.Current;
            // With no WPF application or dispatcher, such as during shutdown, the event is not
            // raised at all.
            if (app == null || app.Dispatcher == null)
                return;

            var dispatcher = app.Dispatcher;
            // A call from another thread is marshalled to the UI thread at DataBind priority and
            // blocks until handlers finish. A call already on the UI thread raises the event
            // directly, which avoids a self-Invoke.
            if (dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                try
                {
                    // StatusUpdate is tested again inside the delegate because subscribers may
                    // have detached before the dispatcher runs it. Any exception from the invoke
                    // or the handlers is swallowed.
                    dispatcher.Invoke(DispatcherPriority.DataBind, new DummyDelegate(() => { if (StatusUpdate != null) StatusUpdate(this, EventArgs.Empty); }));
                }
                catch
                {
                }
            }
            else
            {
                if (StatusUpdate != null) StatusUpdate(this, EventArgs.Empty);
            }
        }

		#endregion

		#endregion Caching core

		#region Startup/shutdown

		/// <summary>
		/// Returns NotFound, Corrupt, TryAgain, NewerSchema or LowFreeSpace at the first failing
		/// check, and Ok only after every component is built. On an early return, the later fields
		/// stay null and no event handlers are attached.
		/// </summary>
		public CacheLoadResult Load()
		{
			var dbStatus = DataManagement.QueryDatabaseFileStatus(UserID);
			// A corrupt file is deleted so that the caller sees NotFound and can rebuild the
			// cache. Corrupt is returned only when the delete itself throws.
			if (dbStatus == DatabaseFileStatus.Corrupt)
			{
				string path = Paths.GetDatabasePath(UserID);
				try
				{
					File.Delete(path);
					return CacheLoadResult.NotFound;
				}
				catch (Exception)
				{
				}
				return CacheLoadResult.Corrupt;
			}
            if (dbStatus == DatabaseFileStatus.Missing)
            {
                return CacheLoadResult.NotFound;
            }

			_dataCache = new DataCache(UserID);
			_dataCache.SessionCookie = SessionCookie; // constant reference

			using (var dc = DataConnection.OneUse(_dataCache))
			{
				// The system-info record supplies the schema version. If it cannot be read, the
				// file is treated as corrupt.
				var sysInfo = _dataCache.GetObject<DataSystemInfo>(dc, null, 0);
				if (sysInfo == null)
					return CacheLoadResult.Corrupt;

                // Schema 13 is the version this code reads. Older files are migrated, but even a
                // successful migration returns TryAgain after dropping the connection and the
                // DataCache, so the caller must call Load again to start from the migrated file.
                if (sysInfo.SchemaVersion < 13)
                {
                    if (!DataManagement.MigrateSchema(UserID, sysInfo.SchemaVersion))
                    {
                        dc.Connection.Dispose();
                        _dataCache = null;
                        return CacheLoadResult.Corrupt;
                    }
                    else
                    {
                        // HACK: need to reload the database to return to a coherent state
                        // instead of fixing buggy non-coherent migrated aliases... (bugs 849 & 850)
                        dc.Connection.Dispose();
                        _dataCache = null;
                        return CacheLoadResult.TryAgain;
                    }
                }
                else if (sysInfo.SchemaVersion > 13)
                {
                    MessageBox.Show("Local user information is from a newer version of the " +
                                    "software. Please run that version.",
                                    "Meldatec Cache Error",
                                    MessageBoxButton.OK, MessageBoxImage.Hand);
                    _dataCache = null;
                    return CacheLoadResult.NewerSchema;
                }
			}

			// Settings are read only after the schema check passes, in a separate one-use
			// connection.
			using (var dc = DataConnection.OneUse(_dataCache))
			{
				// Read local settings activated by DB load
				ApplicationSettings.FromDatabase(dc);
			}

			// fail to accept the cache entirely if the file cache isn't there
			// or has no space on a non-read-only volume
			_fileCache = new FileCache(UserID);
			_miscCache = new MiscCache(UserID);
            bool hasFreeSpace = _fileCache.HasFreeSpace;
            if (!hasFreeSpace)
                return CacheLoadResult.LowFreeSpace;

			// The importer and work queue must exist before SetupTasks and before their persisted
			// queues are loaded. The validator, transfer and full-size queue are built only after
			// those loads succeed.
			_importer = new Importer(this);
			_workQueue = new WorkQueue(this);
			SetupTasks();

			_importer.LoadQueue();
            try
            {
                _workQueue.Load();
            }
            catch (ArgumentNullException ex)
            {
                Reporter.Report(ReportEvent.FromException(Credentials, "_workQueue.Load", ex, true), true);
                return CacheLoadResult.Corrupt;
            }
			_validator = new Validator(this);

			_dataTransfer = new DataTransfer(this);
			_fullSizeQueue = new FullSizeQueue(this);
			_fullSizeQueue.Load();

            try
            {
                // Loading and sorting the root album list checks that the database contents are
                // usable. Any exception here is reported and the load is treated as corrupt.
                var localRoot = GetLocalRoot();
                localRoot.SortAlbums();
            }
            catch (Exception ex)
            {
                Reporter.Report(ReportEvent.FromException(Credentials, "Cache.GetLocalRoot", ex, true), true);
                return CacheLoadResult.Corrupt;
            }

			// Connectivity handlers are attached only after every check that can fail has passed,
			// so a failed load never receives Connected or Disconnected.
			Connectivity.Connected += Connectivity_Connected;
			Connectivity.Disconnected += Connectivity_Disconnected;
			Connectivity.PeriodicStillConnected += Connectivity_PeriodicStillConnected;

            var thumbdb = new BinaryDBConnection(new[] { 8 * 1024, BdbFreeCount, 32 * 1024 }, BdbFreeCount, BdbAlbumCount, BdbImageCount, true);
			// The store is opened read-only. On any result other than Success, _bdb stays null and
			// ThumbnailDB returns null.
			var result = thumbdb.Open(Path.Combine(Paths.GetFileCachePath(UserID), "Thumbnails.phandb"), true); // read-only
			if (result != OpenResult.Success)
				_bdb = null;
			else
				_bdb = thumbdb;

            _imageCache = new ImageCache(this);
            _prefetcher = new Prefetcher(this);
			_exporter = new Exporter(this);
            _searchEngine = new SearchEngine(this);
            _diagnosticsUpload = new DiagnosticsUpload(this);

			// AutoReset makes the timer fire every 120 s. It is created disabled;
			// Connectivity_Connected enables it and Connectivity_Disconnected disables it.
			_validateTimer = new System.Timers.Timer(ValidateInterval * 1000.0);
			_validateTimer.AutoReset = true;
			_validateTimer.Elapsed += new System.Timers.ElapsedEventHandler(_validateTimer_Elapsed);

			_fileCache.FileRemoved += new FileRemovedEventHandler(_fileCache_FileRemoved);
            // Default quotas when the user has set none: 209715200 bytes (200 MB) for
            // thumbnails, 500 MB for normal files and 1000 MB for large files.
            _fileCache.Thumbnails.MaximumCapacity = UserSettings.Instance.Local.ThumbnailsSizeQuota ?? FileCache.ThumbnailBinCapacity;
            _fileCache.NormalFiles.MaximumCapacity = UserSettings.Instance.Local.NormalFilesSizeQuota ?? FileCache.NormalFileBinCapacity;
            _fileCache.LargeFiles.MaximumCapacity = UserSettings.Instance.Local.LargeFilesSizeQuota ?? FileCache.LargeFileBinCapacity;

			Acquisition.ImportRequested += new EventHandler<AcquisitionEventArgs>(Acquisition_ImportRequested);
			Acquisition.ImportWaiting += new EventHandler(Acquisition_ImportWaiting);

            // The diagnostics callback compresses the log and gives up silently if compression
            // throws. It queues the upload only when a session cookie exists. Shutdown clears this
            // callback again.
            Meldatec.Diagnostics.Reporter.SendDiagnosticsCallback = () =>
                {
                    // compress and upload the log
                    try
                    {
                        Log.Compress();
                    }
                    catch
                    {
                        return;
                    }
                    if (SessionCookie != null)
                        DiagnosticsUpload.QueueUpload(Log.CompressedFileName, true);
                };

			return CacheLoadResult.Ok;
		}

		/// <summary>
		/// Tells the data transfer that shutdown has begun and detaches the diagnostics callback,
		/// so the reporter no longer calls back into this cache.
		/// </summary>
		public void Shutdown()
		{
			_dataTransfer.ShutdownStarted();
			Meldatec.Diagnostics.Reporter.SendDiagnosticsCallback = null;
		}

        public string VanityUrl
        {
            // Null when the local root is null; otherwise the vanity URL from the root's global
            // user record.
            get
            {
                var root = GetLocalRoot();
                return (root != null) ? root.UserGlobal.VanityUrl : null;
            }
        }

		#endregion

        #region Accessors

        public LocalRoot GetLocalRoot()
        {
            return DataCache.GetLocalRoot();
        }

        #endregion

		/// <summary>
		/// System.Timers.Timer raises Elapsed on a thread-pool thread, so the connection comes from
		/// that thread's context. A validate operation is queued only while the cache is active.
		/// </summary>
		void _validateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (IsActive)
			{
				using (DataConnection dc = DataConnection.FromThreadContext(DataCache))
				{
					WorkQueue.EnqueueValidate(dc, OperationPriority.Normal, true);
				}
			}
		}

		/// <summary>
		/// The null check covers a Connected event that arrives before Load has created the
		/// DataCache.
		/// </summary>
		void Connectivity_Connected(bool forced)
		{
			if (_dataCache == null)
				return; // we crash on startup if we don't do this

			// Repeated Connected events while already active are ignored, so the set-active
			// operation is queued once per connection.
			if (_isActive) // from OldCache::_isConnected && !forced
				return;
			IsActive = true;

			// Just to avoid a race: after this "flag" has been flipped, no worker 
			// thread or background thread can start new Soap ops.

			using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
			{
				// The set-active operation is queued before the work queue resumes, so it is in
				// the queue when processing restarts.
				WorkQueue.EnqueueSetActive(dc);
			}

			WorkQueue.Resume();
			if (_validateTimer != null)
				_validateTimer.Enabled = true;
		}

		/// <summary>
		/// Teardown runs in reverse of Connectivity_Connected: the timer stops, the queue pauses,
		/// then the active flag is cleared. The home and media nodes are reset to null while
		/// disconnected.
		/// </summary>
		void Connectivity_Disconnected(bool forced)
		{
			if (_validateTimer != null)
				_validateTimer.Enabled = false;
			WorkQueue.Pause();
			IsActive = false; // from OldCache::_isConnected && !forced
			_homeNode = null;
			_mediaNode = null;
		}

		void Connectivity_PeriodicStillConnected(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// An import-waiting signal just flushes imports that Acquisition is holding.
		/// </summary>
		void Acquisition_ImportWaiting(object sender, EventArgs e)
		{
			Acquisition.FlushPendingImports();
		}

		/// <summary>
		/// Synchronized locks this instance for the whole call, and Dispatcher.Invoke blocks until
		/// the import has run on the UI thread. Concurrent import requests are therefore handled
		/// one at a time.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		void Acquisition_ImportRequested(object sender, AcquisitionEventArgs e)
		{
			var app = System.Windows.Application.Current;
			if (app != null)
                app.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new AcquireOnMainThreadDelegate(AcquireOnMainThread), e.Type, e.Path);
		}

		delegate void AcquireOnMainThreadDelegate(ImportType type, string path);
		/// <summary>
		/// Runs on the UI thread. When the application's real main window is null, the request is
		/// dropped without importing.
		/// </summary>
		void AcquireOnMainThread(ImportType type, string path)
		{
			var app = System.Windows.Application.Current;
			if (app != null)
			{
				var main = ((App)app).RealMainWindow;
				if (main == null)
					return;
				CommonCommands.Import(main, type, path);
			}
		}

		#region Utility methods

		/// <summary>
		/// Returns true when the file cache has free space. Otherwise it shows a warning and exits
		/// the process. False is returned only if the dialog or the exit throws, because those
		/// exceptions are swallowed.
		/// </summary>
		public bool EnsureMinimumFreeSpace(System.Windows.Window mainWindow)
		{
			bool hasFreeSpace = FileCache.HasFreeSpace;
			if (!hasFreeSpace)
			{
				try
				{
					string drive = Paths.GetRootCachePath();
					// When no root cache path is known, the message names the C: drive. Otherwise
					// it names the path's root, for example a cache under D:\Data gives D:\.
					if (drive == null)
						drive = "C:\\";
					else
						drive = Path.GetPathRoot(drive); // HACK: dependent on machine root
					TaskDialog.Show(mainWindow, "Low Free Space", "Meldatec requires at least 200MB of free disk space on your " + drive + " drive in order to operate properly. You are currently running low on space. Please delete some files and try again.", "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Warning);
					Environment.Exit(0);
				}
				catch // don't let a call for better help interrupt the work
				{
				}
			}

			return hasFreeSpace;
		}

		/// <summary>
		/// Runs when the file cache evicts a file. The matching rendition record is marked as not
		/// present so the database stops claiming a local copy exists. Nothing is written when the
		/// rendition is unknown or already marked absent.
		/// </summary>
		void _fileCache_FileRemoved(FileCache fileCache, FileBin bin, long imageId, long renditionId)
		{
			using (DataConnection dc = DataConnection.FromThreadContext(DataCache))
			{
				LocalImageRendition rendition = DataCache.GetObject<LocalImageRendition>(dc, renditionId, 1);
				if (rendition != null && rendition.IsPresent)
				{
				ObjectChange[] changes;
					// The change is made inside an UpdateContext, and the recorded changes are
					// copied out before the context ends. UpdateObject then persists exactly that
					// change list.
					using (UpdateContext uc = new UpdateContext(rendition))
					{
						rendition.IsPresent = false;
						changes = uc.Changes.ToArray();
					}
					DataCache.UpdateObject(dc, rendition, changes);
				}
			}
		}

        /// <summary>
        /// Clears the image from the in-memory image cache. Nothing is deleted from the file cache
        /// or the database.
        /// </summary>
        public void RequestImageInvalidate(long imageId)
        {
            ImageCache.ClearImage(imageId);
        }

		#endregion

		#region Importing

		public static bool MigrateCache(string targetPath)
		{
            return false;
		}

		#endregion

		#region Write-through caching support

        /// <summary>
        /// Makes the new album visible at once: it gets IDs, is inserted into the memory cache and
        /// is added to the root's sorted album list. The database insert and service operation
        /// happen later in AddAlbumBackgroundTask. Success here means only that the in-memory steps
        /// are done.
        /// </summary>
        public CacheResult AddAlbum(LocalAlbum newAlbum)
        {
            newAlbum.UniqueID = AllocateID();
            newAlbum.ChildFillDepth = 3;
            newAlbum.IsPresent = true;
            List<LocalSection> newSections = new List<LocalSection>(newAlbum.Sections.Count);
            foreach (LocalSection newSection in newAlbum.Sections)
            {
                // Each section gets its own fresh ID and is linked to the album's ID, which is why
                // the album ID is allocated first.
                newSection.UniqueID = AllocateID();
                newSection.AlbumID = newAlbum.UniqueID;
                newSection.ChildFillDepth = 2;
                newSections.Add(newSection);
            }
            // The album's local order is built from the section IDs in their list order. For
            // example, sections allocated IDs 101 and 102 give an order of 101 then 102.
            newAlbum.LocalOrder = StringOrdinal.FromArray(
                                        StringOrdinal.ExtractOrder(newSections, MemberType.Immutable, "UniqueID")
                                        );

            LocalRoot root = GetLocalRoot();
            // IDs are already allocated at this point, but without a root nothing is inserted into
            // the cache or queued.
            if (root == null)
                return CacheResult.CoherenceViolation; // special case: no root occurs when we're not logged in

            DataCache.InsertIntoMemoryCache(newAlbum.UniqueID, newAlbum);
            foreach (var section in newSections)
                DataCache.InsertIntoMemoryCache(section.UniqueID, section);

            root.Albums.Add(newAlbum);
            root.SortAlbums();

            // Work happens in the background, so we need to grab album
            EnqueueBackgroundTask(AddAlbumBackgroundTask, newAlbum, newSections.ToArray());

            return CacheResult.Success; // we say that this synchronous activity has 'succeeded'
        }

        /// <summary>
        /// The parameter order must match the EnqueueBackgroundTask call in AddAlbum: the album
        /// first, then the section array.
        /// </summary>
        CacheResult AddAlbumBackgroundTask(object[] parameters)
        {
            LocalAlbum album = (LocalAlbum)parameters[0];
            LocalSection[] newSections = (LocalSection[])parameters[1];

            // Insert into database is subject to transactions
            using (DataConnection dc = DataConnection.FromThreadContext(DataCache))
            using (IDbTransaction dt = dc.BeginTransaction())
            {
                try
                {
                    // The album rows, section rows and the queued AddAlbum operation are committed
                    // in one transaction. If the enqueue fails, the throw rolls back the inserted
                    // rows, and the exception is rethrown after the rollback.
                    DataCache.AddObject(dc, album);
                    foreach (var section in newSections)
                        DataCache.AddObject(dc, section);

                    Operation op = AddAlbumImpl.Create(DataCache, album, newSections);
                    if (!WorkQueue.Enqueue(dc, op))
                        throw new ApplicationException("Unable to enqueue operation " + op);

                    dt.Commit();
                }
                catch
                {
                    dt.Rollback();
                    throw;
                }
            }

            return CacheResult.Success;
        }
                
		#endregion

        /// <summary>
        /// Picks one rendition per image on the calling thread, then hands the list to a background
        /// task that queues the export. Images that have neither a full nor a normal rendition are
        /// left out of both imageIDs and the export items.
        /// </summary>
        public CacheResult ExportSection(LocalSection section, ExportEntry entry)
        {
            // Calculate export targets
            FastDictionaryList<ImageRenditionType, ExportSectionItem> exportItems = new FastDictionaryList<ImageRenditionType, ExportSectionItem>();
            List<long> imageIDs = new List<long>(section.Images.Count); // local image IDs we should fill
            foreach (var image in section.Images)
            {
                // Full is the default. It stays Full for a mode that neither switch names.
                ImageRenditionType destType = ImageRenditionType.Full;

                // Determine rendition type from image
                if (image.IsVideo)
                {
                    switch (entry.VideoMode)
                    {
                        case ExportVideoMode.Still:
                            destType = ImageRenditionType.Normal;
                            break;
                        case ExportVideoMode.Video:
                            destType = ImageRenditionType.Full;
                            break;
                    }
                }
                else
                {
                    switch (entry.ImageMode)
                    {
                        case ExportImageMode.Web:
                            destType = ImageRenditionType.Normal;
                            break;
                        case ExportImageMode.Full:
                            destType = ImageRenditionType.Full;
                            break;
                    }
                }

                // Work out rendition from image and type
                LocalImageRendition originalRendition;
                if (destType == ImageRenditionType.Full)
                    originalRendition = image.FullRendition;
                else
                    originalRendition = image.NormalRendition;

                // If we don't have a "full" rendition, use the best "web" rendition we can get
                if (originalRendition == null)
                {
                    originalRendition = image.NormalRendition;
                    destType = ImageRenditionType.Normal;
                }

                // Add the export item
                if (originalRendition != null)
                {
                    ExportSectionItem item = new ExportSectionItem();
                    string extension = FileUtils.MediaTypeToExtension(originalRendition.MediaType, true);
                    // Without an original filename, the name is built from the image and rendition
                    // IDs. With an extension of jpg, image 42 and rendition 7 give 42.7.jpg.
                    // Otherwise the original file name keeps its base, so beach.png becomes
                    // beach.jpg.
                    if (string.IsNullOrEmpty(image.OriginalFilename))
                    {
                        item.Filename = string.Format("{0}.{1}.{2}", image.UniqueID, originalRendition.UniqueID, extension);
                    }
                    else
                    {
                        item.Filename = Path.ChangeExtension(Path.GetFileName(image.OriginalFilename), extension);
                    }
                    // TargetFile is used as the target folder: every item's name is combined under
                    // it.
                    item.Filename = Path.Combine(entry.TargetFile, item.Filename);
                    item.ImageID = image.UniqueID;
                    item.RenditionID = originalRendition.UniqueID;
                    item.RenditionType = destType;
                    item.Size = originalRendition.FileSize;
                    // Items are grouped by rendition type; imageIDs records, in order, every image
                    // that produced an item.
                    exportItems.Add(destType, item);

                    imageIDs.Add(image.UniqueID);
                }
            }

            // Queue export
            EnqueueBackgroundTask(ExportSectionBackgroundTask, section, entry, imageIDs.ToArray(), exportItems);

            return CacheResult.Success;
        }

        /// <summary>
        /// The parameters are decoded in the order ExportSection passed them: section, entry, image
        /// IDs, export items.
        /// </summary>
        CacheResult ExportSectionBackgroundTask(object[] parameters)
        {
            // Decode background parameters
            LocalSection section = (LocalSection)parameters[0];
            ExportEntry exportEntry = (ExportEntry)parameters[1];
            long[] imageIDs = (long[])parameters[2];
            var exportItems = (FastDictionaryList<ImageRenditionType, ExportSectionItem>)parameters[3];

            // Insert into database is subject to transactions
            using (DataConnection dc = DataConnection.FromThreadContext(DataCache))
            using (IDbTransaction dt = dc.BeginTransaction())
            {
                try
                {
                    // Queue export
                    var op = ExportSectionImpl.Create(DataCache, section.AlbumID, section.UniqueID, imageIDs, exportItems, exportEntry);
                    // A failed enqueue throws, which rolls back the transaction and rethrows, so
                    // no partial export operation is committed.
                    bool success = WorkQueue.Enqueue(dc, op);
                    if (!success)
                        throw new ApplicationException("Unable to enqueue operation " + op);

                    dt.Commit();
                }
                catch
                {
                    dt.Rollback();
                    throw;
                }
            }

            return CacheResult.Success;
        }

		#region Other write-through operations

		#region Image export

		/// <summary>
		/// No synchronous work is done. The export is queued as a background task, and Success only
		/// means it was queued.
		/// </summary>
		public CacheResult ExportImage(LocalImage image, ExportEntry entry)
		{
            EnqueueBackgroundTask(ExportImageBackgroundTask, image, entry);

			return CacheResult.Success;
		}

		CacheResult ExportImageBackgroundTask(object[] parameters)
		{
			// Decode background parameters
			LocalImage image = (LocalImage)parameters[0];
            ExportEntry entry = (ExportEntry)parameters[1];

			// Insert into database is subject to transactions
			using (DataConnection dc = DataConnection.FromThreadContext(DataCache))
			using (IDbTransaction dt = dc.BeginTransaction())
			{
				try
				{
					// Queue export
					var op = ExportImageImpl.Create(DataCache, image.AlbumID, image.SectionID, image.UniqueID, entry);
                    bool success = WorkQueue.Enqueue(dc, op);
                    if (!success)
                        throw new ApplicationException("Unable to enqueue operation " + op);

                    dt.Commit();
				}
				catch
				{
					dt.Rollback();
					throw;
				}
			}

			return CacheResult.Success;
		}

		#endregion

		#endregion
	}
}
