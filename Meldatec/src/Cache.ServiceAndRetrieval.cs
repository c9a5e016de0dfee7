/*
 * Implements the cache's server-facing side: building and authenticating media-service clients,
 * logging in and out, and queueing retrieval work for albums, renditions, EXIF data and styles.
 * Public request methods only hand parameters to EnqueueBackgroundTask and return Success at once.
 * The matching background task checks for an already pending operation and then enqueues an
 * Operation on the work queue inside a database transaction. Completion callbacks (the
 * On...Retrieved methods) wake any RetrievalWaiter registered for the same type and ID, and then
 * raise the matching event. IsActive and HomeNode gate whether GetService hands out a client at
 * all.
 */
using System;
using System.IO;
using System.Net;
using System.Data;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Meldatec;
using Meldatec.Utilities;
using MeldatecUtilities;
using Meldatec.MediaService;
using Meldatec.Backend;
using Meldatec.ObjectModel;
using Meldatec.Backend.Queues;
using Meldatec.Collections;
using Meldatec.Properties;
using Meldatec.Credentials;
using Meldatec.Diagnostics;
using Meldatec.Operations;

namespace Meldatec
{
	public partial class Cache : IDisposable, ISink
	{
		/// <summary>
		/// The Synchronized attribute makes each add and remove lock the Cache instance, so
		/// concurrent subscribers cannot lose each other's handlers; the same pattern repeats for
		/// every event below.
		/// </summary>
		public event EventHandler<ItemRetrievedEventArgs<LocalAlbum>> AlbumRetrieved
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _albumRetrieved += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _albumRetrieved -= value; }
		}
		public event EventHandler<RenditionRetrievedEventArgs> RenditionRetrieved
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _renditionRetrieved += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _renditionRetrieved -= value; }
		}
		public event EventHandler<AlbumRenditionsRetrievedEventArgs> AlbumRenditionsRetrieved
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _albumRenditionsRetrieved += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _albumRenditionsRetrieved -= value; }
		}
		public event EventHandler<ItemRetrievedEventArgs<LocalImageExif>> ExifRetrieved
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _exifRetrieved += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _exifRetrieved -= value; }
		}
		public event EventHandler<ItemRetrievedEventArgs<ServiceStyle>> StyleRetrieved
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _styleRetrieved += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _styleRetrieved -= value; }
		}

		/// <summary>
		/// Appends a copy of sourceImage to the first section of the profile album, updates memory
		/// at once and defers the database writes, file copies and server operation to
		/// SetProfileImageBackgroundTask. Returns CoherenceViolation when there is no local root
		/// and Failure when there is no profile album.
		/// </summary>
		public CacheResult SetProfileImage(long sourceAlbumId, LocalSection sourceSection, LocalImage sourceImage)
		{
			LocalRoot localRoot = GetLocalRoot();
			if (localRoot == null)
				return CacheResult.CoherenceViolation;
			
			LocalAlbum profileAlbum = localRoot.ProfileAlbum;
			if (profileAlbum == null)
				return CacheResult.Failure;

			LocalSection targetSection = profileAlbum.Sections[0];
			// Taken before the add, so it is the position the new image lands at: with 4 images
			// already present, nextImageIndex is 4 and the new ID is inserted at index 4 of
			// LocalOrder, making it the last image.
			int nextImageIndex = targetSection.Images.Count;

			ObjectChange[] changes;

			LocalImage newImage;
			List<LocalImageRendition> renditionsToCommit = new List<LocalImageRendition>(sourceImage.Renditions.Count);
			Dictionary<LocalImageRendition, LocalImageRendition> renditionsToCopy = new Dictionary<LocalImageRendition, LocalImageRendition>(sourceImage.Renditions.Count);
			lock (targetSection.Images.SyncRoot)
			{
				// Built by converting the source to its data form and back, then given fresh IDs
				// and the target album and section. ServiceID is null because the server has not
				// yet assigned one.
				newImage = (LocalImage)DataCache.ConvertFrom<LocalImage, ImageInfo>(sourceImage.ConvertTo(DataCache));
				newImage.UniqueID = AllocateID();
				newImage.AlbumID = profileAlbum.UniqueID;
				newImage.SectionID = targetSection.UniqueID;
				newImage.ServiceID = null;
				newImage.ChildFillDepth = 1;

				foreach (LocalImageRendition sourceRendition in sourceImage.Renditions)
				{
					LocalImageRendition newRendition = (LocalImageRendition)
						DataCache.ConvertFrom<LocalImageRendition, ImageRendition>(sourceRendition.ConvertTo(DataCache));
					newRendition.UniqueID = AllocateID();
					newRendition.ImageID = newImage.UniqueID;
					// New renditions start as not present with no serialized data; only those
					// whose source file exists locally go into renditionsToCopy, keyed by the new
					// rendition, and are marked present later once their file is copied.
					newRendition.IsPresent = false;
					newRendition.ServiceID = null;
					newRendition.SerializedImage = null;
					renditionsToCommit.Add(newRendition);

					newImage.Renditions.Add(newRendition);
					if (sourceRendition.IsPresent)
						renditionsToCopy[newRendition] = sourceRendition;
				}
				targetSection.Images.Add(newImage);
			}

			// Changes to the section made inside this context are recorded, so the same edits can
			// be replayed against the database in the background task through UpdateObject.
			using (UpdateContext context = new UpdateContext(targetSection))
			{
				targetSection.LocalOrder = StringOrdinal.InsertAt(targetSection.LocalOrder, nextImageIndex, new long[] { newImage.UniqueID });
				targetSection.LocalSize += sourceImage.OriginalFileSize;

				changes = context.Changes.ToArray();
			}

			Operation operation = SetProfileImageImpl.Create(_dataCache, sourceAlbumId, sourceSection.UniqueID, sourceImage.UniqueID, profileAlbum.UniqueID, targetSection.UniqueID, newImage.UniqueID, nextImageIndex);
			// Argument order here must match the indexes read back in
			// SetProfileImageBackgroundTask.
			EnqueueBackgroundTask(SetProfileImageBackgroundTask, new object[] { operation, targetSection.UniqueID, changes, newImage, renditionsToCommit, renditionsToCopy });

			return CacheResult.Success;
		}

		/// <summary>
		/// Persists the new image, its renditions and the section changes, copies rendition files,
		/// and enqueues the server operation, all within one transaction so that a failed enqueue
		/// rolls back the database rows.
		/// </summary>
		CacheResult SetProfileImageBackgroundTask(object[] parameters)
		{
			Operation operation = (Operation)parameters[0];
			long targetSectionId = (long)parameters[1];
			ObjectChange[] changes = (ObjectChange[])parameters[2];
			LocalImage newImage = (LocalImage)parameters[3];
			List<LocalImageRendition> renditionsToCommit = (List<LocalImageRendition>)parameters[4];
			Dictionary<LocalImageRendition, LocalImageRendition> renditionsToCopy = (Dictionary<LocalImageRendition, LocalImageRendition>)parameters[5];

			using (DataConnection connection = DataConnection.FromThreadContext(_dataCache))
			using (IDbTransaction transaction = connection.BeginTransaction())
			{
				try
				{
					bool result = DataCache.AddObject<LocalImage>(connection, newImage);
					if (!result)
						return CacheResult.Failure;
					foreach (LocalImageRendition rendition in renditionsToCommit)
						result = DataCache.AddObject<LocalImageRendition>(connection, rendition);
					DataCache.UpdateObject<LocalSection>(connection, targetSectionId, changes);

					foreach (KeyValuePair<LocalImageRendition, LocalImageRendition> renditionPair in renditionsToCopy)
					{
						result = false;

						// The source bin is looked up by the source rendition itself and the
						// target bin by the rendition type. With no source bin, the new rendition
						// simply stays marked as not present.
						FileBin sourceBin = FileCache[renditionPair.Value];
						if (sourceBin == null)
						{
							result = true; // non-fatal error: we added the rendition with ispresent to false
							continue;
						}

						FileBin targetBin = FileCache[renditionPair.Key.RenditionType];
						// Within one bin the file is copied in place under the new IDs; across
						// bins it is copied into the target bin. In both cases a true return from
						// the copy ends with IsPresent set to true and committed for that
						// rendition.
						if (sourceBin == targetBin)
							result = !sourceBin.Copy(renditionPair.Value.ImageID, renditionPair.Value.UniqueID, renditionPair.Key.ImageID, renditionPair.Key.UniqueID);
						else
							result = !sourceBin.CopyTo(renditionPair.Value.ImageID, renditionPair.Value.UniqueID, targetBin,
								renditionPair.Key.ImageID, renditionPair.Key.UniqueID);

						if (!result)
						{
							using (UpdateContext context = new UpdateContext(renditionPair.Key))
							{
								renditionPair.Key.IsPresent = true;
								context.Commit<LocalImageRendition>(connection);
							}
						}
					}
					
					// Invalidating after the renditions are settled lets readers of the in-memory
					// image pick up the updated presence flags.
					newImage.Invalidate();

					// The operation is enqueued on the same connection as the other writes;
					// throwing here sends control to the catch block, which rolls everything back
					// and rethrows.
					bool success = _workQueue.Enqueue(connection, operation);
					if (!success)
						throw new ApplicationException("Unable to enqueue operation " + operation.ToString());
					transaction.Commit();

				}
				catch
				{
					transaction.Rollback();
					throw;
				}
			}
			return CacheResult.Success;
		}
		
		public bool IsActive
		{
			get { return _isActive; }
			internal set
			{
				// The assignment happens inside the condition: the flag is stored first, then the
				// event is set for true or reset for false, which releases or blocks callers of
				// WaitUntilActive.
				if ((_isActive = value))
					_activeEvent.Set();
				else
					_activeEvent.Reset();
			}
		}

		public string SessionCookie
		{
			get { return _credentials.SessionCookie; }
		}

		public MeldatecNode HomeNode
		{
			get { return _homeNode; }
		}

		public MeldatecNode MediaNode
		{
			get { return _mediaNode; }
		}

		/// <summary>
		/// Parsed from the application's product version string; the Version constructor throws if
		/// that string is not in a version format.
		/// </summary>
		public static Version AppVersion
		{
			get
			{
				return new Version(Application.ProductVersion);
			}
		}
		public static string ClientVersion
		{
			// Produces "WindowsClient" followed by the application version and, in parentheses,
			// the OS version string and the runtime version.
			get { return string.Format("WindowsClient {0} ({1}, {2})", AppVersion, Environment.OSVersion.VersionString, Environment.Version.ToString()); }
		}

		/// <summary>
		/// Stores the nodes used afterwards: HomeNode supplies the host for GetService and, while
		/// it is null, no service is handed out.
		/// </summary>
		internal bool SetupService(MeldatecNode homeNode, MeldatecNode mediaNode)
		{
			_homeNode = homeNode;
			_mediaNode = mediaNode;
			return true;
		}

		/// <summary>
		/// Returns true when the cache was already active and no wait happened, false when it had
		/// to block at least once. The flag is re-checked after every wake, so a set followed
		/// quickly by a reset keeps the caller waiting.
		/// </summary>
		public bool WaitUntilActive()
		{
			int signalCount = 0;
			while (!_isActive)
			{
				_activeEvent.WaitOne();
				++signalCount;
			}
			return 0 == signalCount;
		}

		public MediaService.MediaService GetService(bool secure)
		{
			return GetService(secure, false);
		}

		/// <summary>
		/// Returns null before activation unless force is true, and always null before login has
		/// set HomeNode. Each call builds a new client with its own empty cookie container.
		/// </summary>
		public MediaService.MediaService GetService(bool secure, bool force)
		{
			if (!IsActive && !force) // don't send requests to server before everything is setup
				return null;
			if (HomeNode == null) // no service until after login
				return null;

			NetworkSettings network = UserSettings.Instance.NetworkSettings;

			string portSuffix = string.Empty;
			IWebProxy proxy = null;
			if (network != null)
			{
				// ForceHttps overrides the caller's choice; the custom port is applied only to
				// plain HTTP, and the proxy is chosen to match the final scheme.
				if (network.ForceHttps)
					secure = true;

				if (!secure && network.CustomPort != null)
					portSuffix = ":" + network.CustomPort.Value;
				if (secure && network.HttpsProxy != null)
					proxy = new WebProxy(network.HttpsProxy);
				if (!secure && network.HttpProxy != null)
					proxy = new WebProxy(network.HttpProxy);

				// AllowKeepAlive is static, so this setting affects every MediaService client, not
				// only the one being built.
				MediaService.MediaService.AllowKeepAlive = !network.UseSmallData;
			}

			string prefix = secure ? "https://" : "http://";
			string serviceURL = string.Format("{0}{1}{2}/mediaservice/Service.asmx", prefix, HomeNode.hostname, portSuffix);

			MediaService.MediaService mediaService = new MediaService.MediaService
			{
				CookieContainer = new CookieContainer(),
				EnableDecompression = true,
				Proxy = proxy,
				Timeout = ServiceTimeout,
				Url = serviceURL,
				Credentials = CredentialCache.DefaultNetworkCredentials
			};

			return mediaService;
		}

		/// <summary>
		/// Static, and independent of IsActive and HomeNode, so it works before login and during
		/// logout. Only the HTTPS proxy setting is consulted, since the URL is always switched to
		/// HTTPS.
		/// </summary>
		public static MediaService.MediaService GetLoginService()
		{
			NetworkSettings network = UserSettings.Instance.NetworkSettings;
			IWebProxy proxy = null;
			if (network != null)
			{
				if (network.HttpsProxy != null)
					proxy = new WebProxy(network.HttpsProxy);
			}

			string serviceURL = Settings.Default.MediaServiceURL; // use only HTTPs for login scenario
			serviceURL = serviceURL.Replace("http://", "https://");

			MediaService.MediaService mediaService = new MediaService.MediaService
			{
				CookieContainer = new CookieContainer(),
				EnableDecompression = true,
				Proxy = proxy,
				Timeout = ServiceTimeout,
				Url = serviceURL,
				Credentials = CredentialCache.DefaultNetworkCredentials
			};
			return mediaService;
		}

		/// <summary>
		/// Authenticates against the login service, records the user in settings and credentials,
		/// builds a new Cache and returns the result of its PostLoginLoad. When targetUid is given,
		/// the session is used to act as that user, whose home node is fetched separately.
		/// </summary>
		public static LoginResult Login(UserCredentials credentials, string password, long? targetUid, bool rememberUser)
		{
			MediaService.MediaService mediaService = GetLoginService();
			long? authenticatedUserId = null;
			long userId;
			bool isFirstLogin = false;
			bool needsMigrateWizard = false;
			

			// results from authenticate
			MeldatecNode homeNode = null, mediaNode = null;
			Session session = null;

			// The first LoginResult argument is false only for these local or transport failures
			// (offline, an exception while waiting for update detection, or retries exhausted);
			// answers from the server pass true.
			bool isOnline = Connectivity.TestIsOnline();
			if (!isOnline)
				return new LoginResult(false, ReturnCode.PFNetworkError, null, false, CacheLoadResult.Ok, null, null);

			// Wait while updater might be updating
			if (!Program.UpdateDetectionCompleted)
			{
				try
				{
					Program.UpdateDetectionEvent.WaitOne();
				}
				catch
				{
					return new LoginResult(false, ReturnCode.PFNetworkError, null, false, CacheLoadResult.Ok, null, null);
				}
			}

			ReturnCode returnCode = ReturnCode.PFNetworkError; // anything but success default to network error
			// Runs at most four attempts (i = 0 to 3). Only exceptions cause a retry; any returned
			// code, including a failure code, ends the loop at once.
			for (int i = 0; i <= 3; ++i)
			{
				try
				{
					returnCode = mediaService.Authenticate(credentials.EmailAddress, password, true, targetUid, out session, out authenticatedUserId, out isFirstLogin, out homeNode, out mediaNode, out needsMigrateWizard);
				}
				catch
				{
					if (i == 3)
						return new LoginResult(false, ReturnCode.PFNetworkError, null, false, CacheLoadResult.Ok, null, null);
					continue;
				}
				break;
			}

			if (returnCode == ReturnCode.PFOk)
			{
				userId = authenticatedUserId.Value;
				if (!targetUid.HasValue)
				{
					if (rememberUser)
					{					
						// A UserID of 0 leads to AddUserCredentials; any other ID updates the
						// stored entry. The stored image is cleared in both cases.
						bool exists = credentials.UserID == 0;

						credentials.UserID = userId;
						credentials.SessionCookie = session.session_cookie;
						credentials.Image = null;
						if (exists)
							AddUserCredentials(credentials);
						else
							UpdateUserCredentials(credentials);
					}
					else
					{
						// Without rememberUser, fresh credentials are built and never written to
						// the credential store.
						credentials = new UserCredentials(userId, credentials.EmailAddress);
						credentials.SessionCookie = session.session_cookie;
					}
					UserSettings.Instance.LastUserID = userId;
					UserSettings.Instance.IsFirstLogin = isFirstLogin;
					UserSettings.Instance.NeedsMigrateWizard = needsMigrateWizard;
					UserSettings.Instance.Save();
				}
				else
				{
					// Acting as another user: the first-login flag is forced false and the home
					// and media nodes come from GetHomeNode for the target user rather than from
					// Authenticate.
					userId = targetUid.Value;
					UserSettings.Instance.LastUserID = userId;
					UserSettings.Instance.IsFirstLogin = false;
					UserSettings.Instance.NeedsMigrateWizard = needsMigrateWizard;
					UserSettings.Instance.Save();
					returnCode = mediaService.GetHomeNode(session.session_cookie, userId, out homeNode, out mediaNode);
					if (returnCode != ReturnCode.PFOk)
						return new LoginResult(true, returnCode, null, false, CacheLoadResult.Ok, null, null);
					// Credentials for this session carry a fixed email address and are not stored.
					credentials = new UserCredentials(userId, "impersonated@accounts.example");
					credentials.SessionCookie = session.session_cookie;
				}

				Cache cache = new Cache(credentials);
				// Retries are enabled and the online state forced before the new cache starts
				// loading.
				Connectivity.AllowRetries = true;
				Connectivity.ForceOnline();

				bool setupSucceeded = cache.SetupService(homeNode, mediaNode);
				if (!setupSucceeded)
					return new LoginResult(true, ReturnCode.PFOk, cache, false, CacheLoadResult.Ok, null, credentials);

				return cache.PostLoginLoad(true, true);
			}

			else
			{
				return new LoginResult(true, returnCode, null, false, CacheLoadResult.Ok, null, null);
			}
		}

		/// <summary>
		/// Deactivates the cache, so GetService returns null unless forced, and clears the saved
		/// session cookie and last user ID. The cookie is captured first so that, unless fast is
		/// true, a separate thread can still end the session on the server.
		/// </summary>
		public void BeginLogout(bool fast)
		{
			Reporter.SendDiagnosticsCallback = null;

			IsActive = false;
			string sessionCookie = _credentials.SessionCookie;
			_credentials.SessionCookie = null;
			UpdateUserCredentials(_credentials);
			UserSettings.Instance.LastUserID = 0;
			UserSettings.Instance.Save();

			if (!fast)
				new System.Threading.Thread(LogoutWorker) { Name = "Cache Logout Worker" }.Start(sessionCookie);
		}
		/// <summary>
		/// Any failure of the server logout is ignored; local state was already cleared by
		/// BeginLogout.
		/// </summary>
		private void LogoutWorker(object state)
		{
			MediaService.MediaService mediaService = GetLoginService();
			string sessionCookie = state as string;
			try { mediaService.LogOut(sessionCookie); }
			catch { }
		}

		/// <summary>
		/// Registers a waiter keyed by object type and ID; it is removed either by
		/// SignalRetrievalWaiters when a matching completion arrives or by RemoveRetrievalWaiter.
		/// </summary>
		private RetrievalWaiter AddRetrievalWaiter<T>(long uniqueId) where T : BaseObject
		{
			RetrievalWaiter waiter = new RetrievalWaiter(typeof(T), uniqueId);
			lock (_retrievalWaiters)
				_retrievalWaiters.Enqueue(waiter);

			return waiter;
		}

		private void RemoveRetrievalWaiter(RetrievalWaiter waiter)
		{
			lock (_retrievalWaiters)
				_retrievalWaiters.Remove(waiter);
		}

		/// <summary>
		/// Sets the event of every waiter with this type and ID and unlinks it, so several waiters
		/// for the same object are all released. The next entry is read before removal so the walk
		/// can continue.
		/// </summary>
		private void SignalRetrievalWaiters<T>(long uniqueId) where T:BaseObject
		{
			lock (_retrievalWaiters)
			{
				LinkedListEntry<RetrievalWaiter> entry = _retrievalWaiters.HeadEntry;
				while (entry != null)
				{
					if (entry.Value.Type == typeof(T) && entry.Value.UniqueID == uniqueId)
					{
						entry.Value.Event.Set();

						LinkedListEntry<RetrievalWaiter> nextEntry = entry.Next;
						_retrievalWaiters.Remove(entry);
						entry = nextEntry;
					}
					else
						entry = entry.Next;
				}
			}
		}

		public CacheResult RetrieveAlbum(long uniqueId)
		{
			EnqueueBackgroundTask(RetrieveAlbumBackgroundTask, new object[] { uniqueId });
			return CacheResult.Success;
		}
		/// <summary>
		/// Returns Success without enqueuing anything when a RetrieveAlbumImpl operation for this
		/// album is already pending, so repeated requests do not pile up.
		/// </summary>
		private CacheResult RetrieveAlbumBackgroundTask(object[] parameters)
		{
			long albumId = (long)parameters[0];
			
			if (WorkQueue.IsOperationPending(typeof(RetrieveAlbumImpl), albumId, null, null))
				return CacheResult.Success;

			using (DataConnection connection = DataConnection.FromThreadContext(_dataCache))
			using (IDbTransaction transaction = connection.BeginTransaction())
			{
				try
				{

					Operation operation = RetrieveAlbumImpl.Create(_dataCache, albumId);
					bool success = _workQueue.Enqueue(connection, operation);
					if (!success)
						throw new ApplicationException("Unable to enqueue operation " + operation.ToString());
					transaction.Commit();

				}
				catch
				{
					transaction.Rollback();
					throw;
				}
			}
			return CacheResult.Success;
		}
		/// <summary>
		/// Waiters are signalled before subscribers are notified.
		/// </summary>
		internal void OnAlbumRetrieved(LocalAlbum album, bool successful)
		{
			SignalRetrievalWaiters<LocalAlbum>(album.UniqueID);
			if (_albumRetrieved != null)
				_albumRetrieved(this, new ItemRetrievedEventArgs<LocalAlbum>(album, successful));
		}

		public CacheResult RetrieveRendition(LocalImage image, ImageRenditionType renditionType)
		{
			return RetrieveRendition(image.AlbumID, image.SectionID, image.UniqueID, renditionType);
		}
		public CacheResult RetrieveRendition(long albumId, long sectionId, long imageId, ImageRenditionType renditionType)
		{
			return RetrieveRenditions(albumId, sectionId, new long[] { imageId }, renditionType, false);
		}

		/// <summary>
		/// Passes null section and image IDs, so the operation covers the whole album.
		/// </summary>
		public CacheResult RetrieveRenditions(long albumId, ImageRenditionType renditionType)
		{
			return RetrieveRenditions(albumId, null, null, renditionType, false);
		}
		/// <summary>
		/// Returns Success as soon as the task is queued. supportWaiting needs a non-null imageIds,
		/// since one waiter is created per image ID.
		/// </summary>
		public CacheResult RetrieveRenditions(long albumId, long? sectionId, long[] imageIds, ImageRenditionType renditionType, bool supportWaiting)
		{
			EnqueueBackgroundTask(RetrieveRenditionsBackgroundTask, new object[] { albumId, sectionId, imageIds, renditionType, supportWaiting });
			return CacheResult.Success;
		}

		CacheResult RetrieveRenditionsBackgroundTask(object[] parameters)
		{
			long albumId = (long)parameters[0];
			long? sectionId = (long?)parameters[1];
			long[] imageIds = (long[])parameters[2];
			ImageRenditionType renditionType = (ImageRenditionType)parameters[3];
			bool supportWaiting = (bool)parameters[4];

			// A pending operation counts as the same only when its IDs match and IsSameRendition
			// accepts the rendition type. In that case the images are reported as not retrieved,
			// which also wakes any waiters for them, and no duplicate is queued.
			if (WorkQueue.IsOperationPending(typeof(RetrieveRenditionsImpl), new long[] { albumId },
				sectionId.HasValue ? new long[] { sectionId.Value } : null, imageIds,
				new OperationComparer(RetrieveRenditionsImpl.IsSameRendition), new object[] { renditionType }))
			{
				OnRenditionRetrieved(imageIds, renditionType, false);
				return CacheResult.Success;
			}
			else
			{
				using (DataConnection connection = DataConnection.FromThreadContext(_dataCache))
				{
					// Each requested album, section and image must already exist in the database;
					// otherwise CoherenceViolation is returned and nothing is queued.
					if (!_dataCache.Exists<LocalAlbum>(connection, albumId) ||
						(sectionId != null && !_dataCache.Exists<LocalSection>(connection, (long)sectionId)) ||
						imageIds != null && !_dataCache.AllExist<LocalImage>(connection, imageIds))
					{
						return CacheResult.CoherenceViolation;
					}

					RetrievalWaiter[] waiters = null;
					// Waiters are registered before the operation is enqueued, so they are in
					// place before it can complete and signal them.
					if (supportWaiting)
					{
						waiters = new RetrievalWaiter[imageIds.Length];
						for (int i = 0; i < imageIds.Length; i++)
							waiters[i] = AddRetrievalWaiter<LocalImage>(imageIds[i]);
					}

					using (IDbTransaction transaction = connection.BeginTransaction())
					{
						try
						{
							Operation operation = RetrieveRenditionsImpl.Create(_dataCache, albumId, sectionId, imageIds, renditionType);
							bool success = _workQueue.Enqueue(connection, operation);
							if (!success)
								throw new ApplicationException("Unable to enqueue operation " + operation.ToString());
							transaction.Commit();

						}
						catch
						{
							transaction.Rollback();

							// When enqueuing fails, the waiters just added are removed again
							// before the exception propagates.
							if (supportWaiting)
							{
								foreach (RetrievalWaiter waiter in waiters)
									RemoveRetrievalWaiter(waiter);
							}

							throw;
						}
					}

				}
			}
			return CacheResult.Success;
		}
		/// <summary>
		/// For each image, the in-memory copy is invalidated if there is one and its waiters are
		/// woken. The event is raised only for images found in the memory cache, so images not
		/// loaded in memory get no event.
		/// </summary>
		internal void OnRenditionRetrieved(long[] imageIds, ImageRenditionType renditionType, bool successful)
		{
			if (imageIds == null)
				return;

			foreach (long imageId in imageIds)
			{
				LocalImage image = null;
				if (_dataCache.GetFromMemoryCache<LocalImage>(imageId, out image))
				{
					if (image!=null)
						image.Invalidate();
				}
				SignalRetrievalWaiters<LocalImage>(imageId);

				if (image != null && _renditionRetrieved != null)
					_renditionRetrieved(this, new RenditionRetrievedEventArgs(image, renditionType, successful));
			}
		}

		/// <summary>
		/// No event is raised when the album cannot be loaded.
		/// </summary>
		internal void OnAlbumRenditionsRetrieved(long albumId, ImageRenditionType renditionType, bool successful)
		{
			LocalAlbum album = _dataCache.GetObject<LocalAlbum>(albumId, 3);
			if (album == null)
				return;

			if (_albumRenditionsRetrieved != null)
				_albumRenditionsRetrieved(this, new AlbumRenditionsRetrievedEventArgs(album, renditionType, successful));
		}

		public CacheResult RetrieveExif(long albumId, long sectionId, long imageId)
		{
			EnqueueBackgroundTask(RetrieveExifBackgroundTask, new object[] { albumId, sectionId, imageId });
			return CacheResult.Success;
		}
		CacheResult RetrieveExifBackgroundTask(object[] parameters)
		{
			long albumId = (long)parameters[0];
			long sectionId = (long)parameters[1];
			long imageId = (long)parameters[2];

			// Duplicate suppression matches album, section and image; the operation itself is
			// created with a one-element image array.
			if (WorkQueue.IsOperationPending(typeof(RetrieveExifImpl), albumId, sectionId, imageId))
				return CacheResult.Success;

			using (DataConnection connection = DataConnection.FromThreadContext(_dataCache))
			using (IDbTransaction transaction = connection.BeginTransaction())
			{
				try
				{

					Operation operation = RetrieveExifImpl.Create(_dataCache, albumId, sectionId, new long[] { imageId});
					bool success = _workQueue.Enqueue(connection, operation);
					if (!success)
						throw new ApplicationException("Unable to enqueue operation " + operation.ToString());
					transaction.Commit();

				}
				catch
				{
					transaction.Rollback();
					throw;
				}
			}

			return CacheResult.Success;
		}
		internal void OnExifRetrieved(LocalImageExif exif, bool successful)
		{
			// Waiters are keyed by the image ID, not by an ID of the EXIF record.
			SignalRetrievalWaiters<LocalImageExif>(exif.ImageID);

			if (_exifRetrieved != null)
				_exifRetrieved(this, new ItemRetrievedEventArgs<LocalImageExif>(exif, successful));
		}

		public CacheResult RetrieveStyle(long styleId, int version)
		{
			EnqueueBackgroundTask(RetrieveStyleBackgroundTask, new object[] { new long[] { styleId }, new int[] { version } });
			return CacheResult.Success;
		}
		/// <summary>
		/// Splits the styles into parallel ID and version arrays, with index i of both describing
		/// styles[i]. A null or empty array returns Success without queuing anything.
		/// </summary>
		public CacheResult RetrieveStyles(ServiceStyle[] styles)
		{
			if (styles == null || styles.Length == 0)
				return CacheResult.Success;

			long[] styleIds = new long[styles.Length];
			int[] versions = new int[styles.Length];
			for (int i=0;i<styles.Length;++i)
			{
				styleIds[i] = styles[i].ServiceID;
				versions[i] = styles[i].Version;
			}
			return RetrieveStyles(styleIds, versions);
		}
		/// <summary>
		/// styleIds must not be null. Unlike the other background tasks, no pending-operation check
		/// is made for styles, so each call enqueues its own operation.
		/// </summary>
		public CacheResult RetrieveStyles(long[] styleIds, int[] versions)
		{
			if (styleIds.Length == 0)
				return CacheResult.Success;

			EnqueueBackgroundTask(RetrieveStyleBackgroundTask, new object[] { styleIds, versions });
			return CacheResult.Success;
		}
		CacheResult RetrieveStyleBackgroundTask(object[] parameters)
		{
			long[] styleIds = (long[])parameters[0];
			int[] versions = (int[])parameters[1];

			using (DataConnection connection = DataConnection.FromThreadContext(_dataCache))
			using (IDbTransaction transaction = connection.BeginTransaction())
			{
				try
				{

					Operation operation = RetrieveStylesImpl.Create(_dataCache, styleIds, versions);
					bool success = _workQueue.Enqueue(connection, operation);
					if (!success)
						throw new ApplicationException("Unable to enqueue operation " + operation.ToString());
					transaction.Commit();

				}
				catch
				{
					transaction.Rollback();
					throw;
				}
			}

			return CacheResult.Success;
		}
		internal void OnStyleRetrieved(ServiceStyle style, bool successful)
		{
			// Waiters for styles are keyed by the service ID, matching the IDs passed to
			// RetrieveStyles.
			SignalRetrievalWaiters<ServiceStyle>(style.ServiceID);

			if (_styleRetrieved != null)
				_styleRetrieved(this, new ItemRetrievedEventArgs<ServiceStyle>(style, successful));
		}
   }
}
