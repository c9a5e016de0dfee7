/*
 * Keeps decoded image renditions as frozen BitmapSource objects in a size-bounded, use-ordered
 * memory cache and loads missing ones on background worker threads. Callers queue work with
 * BeginGetImage; workers pop batches, decode them from the thumbnail database or the file cache
 * through GetImage, then raise ImageLoaded and invalidate the images on the UI dispatcher.
 * EnqueueRendition and EnqueueAlbum ask Cache to download renditions that are not local, and the
 * Cache events clear the matching download-tracking entries. All queues, tracking lists and the
 * cache maps are shared across threads and guarded by _syncRoot, while thumbnail database access
 * is serialized on the database's own SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using Meldatec.ObjectModel;
using Meldatec.BinaryDB;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.Instrumentation;
using System.Drawing;
using System.Drawing.Imaging;
using Meldatec.Utilities;
using Meldatec.Collections;
using MeldatecUtilities;

namespace Meldatec.Imaging
{
	public class ImageCache : IDisposable, ISink
	{
		/// <summary>
		/// Entry limits for the memory cache; the constructor picks one based on
		/// SystemParameters.IsSlowMachine.
		/// </summary>
		private const Int32 LargeCacheSize = 450;
		private const Int32 SmallCacheSize = 250;
		/// <summary>
		/// Cap applied separately to each pending queue in BeginGetImage.
		/// </summary>
		private const Int32 MaximumPending = LargeCacheSize;
		/// <summary>
		/// A worker takes up to 15 small renditions or up to 5 large ones per pass.
		/// </summary>
		private const Int32 SmallBatchSize = 15;
		private const Int32 LargeBatchSize = 5;

		// Defines the number of threads
		private const Int32 ImageCacheThreadCount = 2;

		/// <summary>
		/// Counters bumped on cache hits in GetImageFromCache and on disk loads in GetImage;
		/// nothing in this class reads them.
		/// </summary>
		private Int32 _missCount, _hitCount;
		/// <summary>
		/// Owns the events, file cache, thumbnail database and data cache this class works with.
		/// </summary>
		public readonly Cache Cache;
		private BinaryDBConnection _bdb;
		private Int32 _cacheSize;
		/// <summary>
		/// ThreadStatic gives each thread, workers and callers alike, its own read buffer, so
		/// concurrent loads never share bytes.
		/// </summary>
		[ThreadStatic] private static ThreadBuffer _threadBuffer;
		private List<Thread> _threads;

		/// <summary>
		/// Maps a rendition's file name to its cache entry; the same key sits in _queue, so the two
		/// are always updated together under _syncRoot.
		/// </summary>
		private Dictionary<String, ImageCacheEntry> _storage = new Dictionary<String, ImageCacheEntry>();

		/// <summary>
		/// Use order of cached keys: hits move a key to the head, inserts go to the head, and
		/// eviction drops the tail.
		/// </summary>
		private FastLinkedList<String> _queue = new FastLinkedList<String>();
		private Object _syncRoot = new Object();

		/// <summary>
		/// Work queued by BeginGetImage: thumbnail types go to _smallPending, everything else to
		/// _pending.
		/// </summary>
		private FastLinkedList<LocalImageRendition> _pending = new FastLinkedList<LocalImageRendition>();
		private FastLinkedList<LocalImageRendition> _smallPending = new FastLinkedList<LocalImageRendition>();

		/// <summary>
		/// Renditions a worker has taken but not finished; GetCurrentState reports these as Loading
		/// and BeginGetImage will not queue them again.
		/// </summary>
		private FastLookupList<LocalImageRendition> _processing = new FastLookupList<LocalImageRendition>(LargeBatchSize);

		/// <summary>
		/// Renditions with an outstanding download, either requested one by one or as part of an
		/// album request.
		/// </summary>
		private FastLookupList<LocalImageRendition> _downloading = new FastLookupList<LocalImageRendition>();
		private FastLookupList<LocalImageRendition> _bulkDownloading = new FastLookupList<LocalImageRendition>();
		/// <summary>
		/// Album id and rendition type pairs with an album-wide download in flight.
		/// </summary>
		private FastLookupList<KeyValuePair<Int64, ImageRenditionType>> _downloadingAlbums = new FastLookupList<KeyValuePair<Int64, ImageRenditionType>>();

		// This is the event used to wake up when there's something in the queue
		private AutoResetEvent _pendingEvent = new AutoResetEvent(false);

		/// <summary>
		/// Subscribes to the Cache events and starts the workers, so the instance is live as soon
		/// as it is built; only one worker runs on a single-processor machine.
		/// </summary>
		public ImageCache(Cache cache)
		{
			Cache = cache;
			Cache.RenditionRetrieved += Cache_RenditionRetrieved;
			Cache.AlbumRenditionsRetrieved += Cache_AlbumRenditionsRetrieved;
			Cache.WorkQueue.Quiesced += WorkQueue_Quiesced;
			_bdb = cache.ThumbnailDB;

			if (SystemParameters.IsSlowMachine)
				_cacheSize = SmallCacheSize;
			else _cacheSize = LargeCacheSize;

			Int32 threadCount = ImageCacheThreadCount;
			if (Environment.ProcessorCount == 1)
				threadCount = 1;

			// Start Threads
			_threads = new List<Thread>();
			for (Int32 i = 0; i < threadCount; i++)
			{
				Thread thread = new Thread(WorkerThread);
				thread.Start();
				_threads.Add(thread);
			}
		}

		#region IDisposable Members

		private Boolean _isDisposed;
		/// <summary>
		/// Unhooks the events first so no more callbacks arrive, then signals the wake event once
		/// per configured worker so blocked workers return from WaitOne before the threads are
		/// aborted.
		/// </summary>
		public void Dispose()
		{
			if (_isDisposed)
				return;

			_isDisposed = true;
			Unhook();

			for (Int32 i = 0; i < ImageCacheThreadCount; i++)
				_pendingEvent.Set();

			foreach (Thread thread in _threads)
				thread.Abort();
			_threads.Clear();
		}

		#endregion

		#region ISink Members

		/// <summary>
		/// Detaches every handler the constructor attached.
		/// </summary>
		public void Unhook()
		{
			Cache.RenditionRetrieved -= Cache_RenditionRetrieved;
			Cache.AlbumRenditionsRetrieved -= Cache_AlbumRenditionsRetrieved;
			Cache.WorkQueue.Quiesced -= WorkQueue_Quiesced;
		}

		#endregion

		private void WorkQueue_Quiesced(Object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Loop run by each worker until disposed. Each pass takes a batch under _syncRoot, loads
		/// it outside the lock, removes it from _processing, and reports it to the UI; an empty
		/// pass blocks on _pendingEvent.
		/// </summary>
		private void WorkerThread()
		{
			Thread thread = Thread.CurrentThread;
			thread.Name = "ImageCache Worker";
			thread.Priority = ThreadPriority.BelowNormal;
			thread.IsBackground = true;

			try
			{
				// These lists are reused across passes and index-aligned: renditions[i], images[i]
				// and bitmaps[i] always describe the same item.
				List<LocalImageRendition> renditions = new List<LocalImageRendition>(LargeBatchSize);
				List<LocalImage> images = new List<LocalImage>(LargeBatchSize);
				List<BitmapSource> bitmaps = new List<BitmapSource>(LargeBatchSize);

				while (!_isDisposed)
				{
					Int32 smallTouched = 0;

					// Small renditions always go first; large ones are taken only while
					// _smallPending is empty. Each rendition enters _processing in the same locked
					// step that pops it, so no caller sees it as neither pending nor processing.
					lock (_syncRoot)
					{
						if (_smallPending.Count > 0)
						{
							for (Int32 i = 0; i < SmallBatchSize; i++)
							{
								LocalImageRendition rendition = _smallPending.Pop();

								// smallTouched counts thumbnail-type renditions so the batch read
								// below can require that every item is one.
								if (rendition.RenditionType == ImageRenditionType.Thumb || rendition.RenditionType == ImageRenditionType.Thumb_Mobile)
									smallTouched++;

								renditions.Add(rendition);
								_processing.Add(rendition);
								if (_smallPending.Count == 0)
									break;
							}
						}
						else if (_pending.Count > 0)
						{
							for (Int32 i = 0; i < LargeBatchSize; i++)
							{
								LocalImageRendition rendition = _pending.Pop();
								renditions.Add(rendition);
								_processing.Add(rendition);
								if (_pending.Count == 0)
									break;
							}
						}
					}

					// AutoResetEvent releases one waiting worker per Set and then resets itself.
					if (renditions.Count == 0)
						_pendingEvent.WaitOne();
					else try
					{
						// Tracks whether every image in the batch belongs to one album; an image
						// missing from the memory data cache also rules out the batch read.
						Int64? albumId = null;
						Boolean nonSingleAlbum = false;
						foreach (LocalImageRendition rendition in renditions)
						{
							LocalImage image;
							if (Cache.DataCache.GetFromMemoryCache<LocalImage>(rendition.ImageID, out image))
							{
								if (!albumId.HasValue)
									albumId = image.AlbumID;
								else if (albumId != image.AlbumID || !albumId.HasValue)
									nonSingleAlbum = true;

								images.Add(image);
							}
							else
							{
								images.Add(null);
								nonSingleAlbum = true;
							}

							bitmaps.Add(null);
						}

						// Test if we can batch read this
						Boolean allFromBin = renditions.Count > 1 && smallTouched == renditions.Count && !nonSingleAlbum;
						Boolean loadIndividually = true;
						if (allFromBin)
						{
							// The arrays have one slot per rendition, since smallTouched equals
							// the batch count here. A rendition already in the memory cache keeps
							// imageIdentifiers[i] at 0, and that value later marks it as skipped.
							String[] fileNames = new String[smallTouched];
							Int64[] imageIdentifiers = new Int64[smallTouched];
							Int32[] versions = new Int32[smallTouched];
							Int32[] sizes = new Int32[smallTouched];

							Int32 totalSize = 0;
							for (Int32 i = 0; i < renditions.Count; i++)
							{
								fileNames[i] = FileCache.GetFileName(renditions[i]);
								BitmapSource image = GetImageFromCache(renditions[i], fileNames[i], null);
								if (image != null)
									bitmaps[i] = image;
								else
								{
									imageIdentifiers[i] = renditions[i].ImageID;
									versions[i] = images[i].Version;
									sizes[i] = (Int32)renditions[i].FileSize;
									// Reserves at least 16 KB per image. Example: sizes 5000 and
									// 20000 give 16384 + 20000 = 36384 bytes.
									totalSize += Math.Max(16*1024, sizes[i]);
								}
							}

							if (_threadBuffer == null)
								_threadBuffer = new ThreadBuffer();
							_threadBuffer.EnsureCapacity(totalSize);

							// A read that does not succeed falls back to loading each rendition on
							// its own.
							AccessResult result;
							lock (_bdb.SyncRoot)
								result = _bdb.Read(albumId.Value, imageIdentifiers, versions, sizes, _threadBuffer.Buffer);

							if (result == AccessResult.Success)
							{
								loadIndividually = false;
								Int32 bufferIndex = 0;
								for (Int32 i = 0; i < renditions.Count; i++)
								{
									// The decode walks the buffer as consecutive images in batch
									// order, advancing only past the ones actually requested, so
									// bufferIndex must move in step with the nonzero identifiers.
									if (imageIdentifiers[i] != 0)
									{
										using (MemoryStream stream = new MemoryStream(_threadBuffer.Buffer, bufferIndex, sizes[i]))
											using (Bitmap bm = (Bitmap)Bitmap.FromStream(stream))
											{
												BitmapData data = null;
												try
												{
													// Locks the GDI+ pixels as 24bpp RGB, which GDI+
													// stores in BGR byte order to match WPF's Bgr24. The
													// bitmap is then built at 96 dpi from the locked
													// scan lines.
													data = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
													BitmapSource source = BitmapSource.Create(data.Width, data.Height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null, data.Scan0, data.Stride * data.Height, data.Stride);

													// A frozen BitmapSource can be used from the UI
													// thread even though it was made on this worker.
													source.Freeze();

													bitmaps[i] = source;
													// Thumbnails read in a batch are cached with a
													// strong reference.
													InsertIntoCache(imageIdentifiers[i], fileNames[i], source, true);
												}
												finally
												{
													if (data != null)
														bm.UnlockBits(data);
												}
											}

										bufferIndex += sizes[i];
									}
								}
							}
							else loadIndividually = true;
						}

						// Also runs when the batch read failed. Items already cached come back
						// straight from GetImageFromCache inside GetImage.
						if (loadIndividually)
						{
							for (Int32 i = 0; i < renditions.Count; i++)
							{
								LocalImage image = images[i];
								LocalImageRendition rendition = renditions[i];
								BitmapSource bitmap = GetImage(image, rendition, true);

								bitmaps[i] = bitmap;
							}
						}

						// Removes the batch from _processing before the UI is notified.
						lock (_syncRoot)
						{
							foreach (LocalImageRendition rendition in renditions)
								_processing.Remove(rendition);
						}

						if (renditions.Count > 0)
						{
							try
							{
								// Arrays are copied because the lists are reused.
								// Dispatcher.Invoke is synchronous, so the images list is not
								// cleared until InvalidateImages has run. Errors from a missing or
								// shut-down application are swallowed.
								if (System.Windows.Application.Current != null)
									System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.DataBind, new InvalidateImagesDelegate(InvalidateImages), renditions.ToArray(), bitmaps.ToArray(), images);
							}
							catch { }
						}
						renditions.Clear();
						bitmaps.Clear();
						images.Clear();
					}
					catch (Exception)
					{
						// Any failure drops the whole batch from _processing and resets the lists,
						// so the worker keeps running and the renditions can be queued again.
						lock (_syncRoot)
						{
							foreach (LocalImageRendition rendition in renditions)
								_processing.Remove(rendition);
						}
						renditions.Clear();
						bitmaps.Clear();
						images.Clear();
					}
				}
			}
			catch (ThreadAbortException)
			{
			}
			catch (ThreadInterruptedException)
			{
			}
			catch
			{
			}
		}

		private delegate void InvalidateImagesDelegate(LocalImageRendition[] renditions, BitmapSource[] bitmaps, List<LocalImage> images);
		/// <summary>
		/// Runs on the UI thread. It raises ImageLoaded once per rendition with the bitmap at the
		/// same index, which may be null, then invalidates each image.
		/// </summary>
		private void InvalidateImages(LocalImageRendition[] renditions, BitmapSource[] bitmaps, List<LocalImage> images)
		{
			EventHandler<ImageCacheEventArgs> handler = ImageLoaded;
			if (handler != null)
			{
				for (Int32 i = 0; i < renditions.Length; i++)
					handler(this, new ImageCacheEventArgs(renditions[i], bitmaps[i]));
			}

			foreach (LocalImage image in images)
				image.Invalidate();
		}

		public Boolean HasPending
		{
			get
			{
				// True while either queue has work that no worker has taken yet.
				return _pending.Count > 0 || _smallPending.Count > 0;
			}
		}

		/// <summary>
		/// Routes through GetImage with an override, so the given bitmap replaces any cached entry
		/// for that rendition and is held strongly.
		/// </summary>
		public void SetImage(LocalImage image, LocalImageRendition rendition, BitmapSource bitmap)
		{
			GetImage(image, rendition, false, bitmap);
		}

		/// <summary>
		/// Collects matches first and removes them afterward, because _storage cannot be changed
		/// while it is being enumerated.
		/// </summary>
		public void ClearImage(Int64 imageId)
		{
			List<ImageCacheEntry> clearedEntries;
			lock (_syncRoot)
			{
				clearedEntries = new List<ImageCacheEntry>();
				foreach (KeyValuePair<String, ImageCacheEntry> kvp in _storage)
				{
					if (kvp.Value.ImageID == imageId)
						clearedEntries.Add(kvp.Value);
				}

				foreach (ImageCacheEntry kvp in clearedEntries)
				{
					kvp.StrongReference = null;
					_storage.Remove(kvp.FileName);
					_queue.Remove(kvp.LLEntry);
				}
			}
		}

		/// <summary>
		/// Returns null for the large-video rendition of a video and for a rendition type the image
		/// does not have.
		/// </summary>
		public BitmapSource GetImage(LocalImage image, ImageRenditionType type)
		{
			if (image.IsVideo && type == ImageRenditionType.LgVideo)
				return null;

			LocalImageRendition rendition = image.FindRendition(type);
			if (rendition == null)
				return null;
			else return GetImage(image, rendition);
		}

		public BitmapSource GetImage(LocalImage image, LocalImageRendition rendition)
		{
			return GetImage(image, rendition, false);
		}

		public BitmapSource GetImage(LocalImage image, LocalImageRendition rendition, Boolean cacheOnLoad)
		{
			return GetImage(image, rendition, cacheOnLoad, null);
		}

		/// <summary>
		/// A lookup that also does the bookkeeping. A hit promotes the key to the head and counts
		/// it, a strong reference takes precedence over the weak one, and a collected or overridden
		/// entry is removed. Eviction happens here rather than on insert: with _cacheSize 250 and
		/// 250 keys, one tail key is dropped so a following load has room.
		/// </summary>
		private BitmapSource GetImageFromCache(LocalImageRendition rendition, String fileName, BitmapSource overrideImage)
		{
			ImageCacheEntry entry;
			lock (_syncRoot)
			{
				if (_storage.TryGetValue(fileName, out entry))
				{
					// When overrideImage is set, the existing entry is always discarded so the
					// override can be inserted fresh.
					if (overrideImage == null && entry.StrongReference != null)
					{
						_queue.MoveToHead(entry.LLEntry);
						_hitCount++;
						return entry.StrongReference as BitmapSource;
					}
					else if (overrideImage == null && entry.Image.IsAlive)
					{
						_queue.MoveToHead(entry.LLEntry);
						_hitCount++;
						return entry.Image.Target as BitmapSource;
					}
					else
					{
						_queue.Remove(entry.LLEntry);
						_storage.Remove(fileName);
					}
				}

				while (_queue.Count >= _cacheSize)
				{
					String tailKey = _queue.Tail;
					_queue.Remove(_queue.TailEntry);
					_storage.Remove(tailKey);
				}
			}
			return null;
		}

		/// <summary>
		/// Always keeps a weak reference. A strong reference is added only when asked, and only
		/// strongly held entries survive garbage collection.
		/// </summary>
		private void InsertIntoCache(Int64 imageId, String fileName, BitmapSource image, Boolean strongReference)
		{
			lock (_syncRoot)
			{
				LinkedListEntry<String> link = _queue.InsertAtHead(fileName);
				ImageCacheEntry entry = new ImageCacheEntry(imageId, fileName, image, link);
				if (strongReference)
					entry.StrongReference = image;

				_storage[fileName] = entry;
			}
		}

		/// <summary>
		/// Order: rendition presence check, memory cache, then the disk. Thumbnails come from the
		/// thumbnail database and fall back to the file bin; other types come only from the file
		/// bin. Successful loads are cached; Thumb renditions and overrides are held strongly. Any
		/// exception during loading yields null.
		/// </summary>
		public BitmapSource GetImage(LocalImage image, LocalImageRendition rendition, Boolean cacheOnLoad, BitmapSource overrideImage)
		{
			if (!rendition.IsPresent)
				return null;

			String fileName = FileCache.GetFileName(rendition);
			BitmapSource source = GetImageFromCache(rendition, fileName, overrideImage);
			if (source != null)
				return source;

			// Have to go to the harddrive
			FileBin bin = null;
			if (overrideImage == null)
			{
				// The disk lookup is skipped for an override because the bitmap is already
				// supplied.
				bin = Cache.FileCache[rendition];

				// If it wasn't present in the Bin, it may not be local. If the 
				// thumbnail db doesn't hold it either, mark the rendition as not present.
				if (bin == null)
				{
					// Check the db thumbnail cache first
					Boolean databaseCheck = true;
					// A thumbnail with no file can still be served from the thumbnail database.
					// The rendition is marked absent only when neither source has it.
					if (rendition.RenditionType == ImageRenditionType.Thumb || rendition.RenditionType == ImageRenditionType.Thumb_Mobile)
					{
						lock (_bdb.SyncRoot)
							databaseCheck = !_bdb.Contains(image.AlbumID, rendition.ImageID, image.Version, (Int32)rendition.FileSize);
					}

					if (databaseCheck)
					{
						ObjectChange[] changes;
						// Records the IsPresent change through UpdateContext and persists it, so
						// later calls return null at the first check without touching the disk
						// again.
						using (UpdateContext context = new UpdateContext(rendition))
						{
							rendition.IsPresent = false;
							changes = context.Changes.ToArray();
						}

						using (DataConnection connection = DataConnection.FromThreadContext(Cache.DataCache))
							Cache.DataCache.UpdateObject<LocalImageRendition>(connection, rendition, changes);
						return null;
					}
				}
			}

			try
			{
				BitmapSource source2 = overrideImage;
				if (overrideImage == null)
				{
					if (rendition.RenditionType == ImageRenditionType.Thumb || rendition.RenditionType == ImageRenditionType.Thumb_Mobile)
					{
						// Thumbnails are read from the database into this thread's buffer, which
						// is sized to the rendition's recorded FileSize; only readSize bytes are
						// decoded.
						if (_threadBuffer == null)
							_threadBuffer = new ThreadBuffer();
						_threadBuffer.EnsureCapacity((Int32)rendition.FileSize);

						Int32 readSize = 0;
						AccessResult result;
						lock (_bdb.SyncRoot)
							result = _bdb.Read(image.AlbumID, rendition.ImageID, image.Version, (Int32)rendition.FileSize, _threadBuffer.Buffer, out readSize);

						if (result == AccessResult.Success)
						{
							using (MemoryStream stream = new MemoryStream(_threadBuffer.Buffer, 0, readSize, false))
								using (Bitmap bm = (Bitmap)Bitmap.FromStream(stream))
								{
									BitmapData data = null;
									try
									{
										data = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
										source2 = BitmapSource.Create(data.Width, data.Height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null, data.Scan0, data.Stride * data.Height, data.Stride);
									}
									finally
									{
										if (data != null)
											bm.UnlockBits(data);
									}
								}
						}
						else
						{
							// The database did not return the thumbnail, so it is decoded directly
							// from the file path in its bin.
							using (MeasureBlock block = new MeasureBlock("Thumbnail Load"))
								using (Bitmap bm = (Bitmap)Bitmap.FromFile(bin.GetFilePath(rendition)))
								{
									BitmapData data = null;
									try
									{
										data = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
										source2 = BitmapSource.Create(data.Width, data.Height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null, data.Scan0, data.Stride * data.Height, data.Stride);
									}
									finally
									{
										if (data != null)
											bm.UnlockBits(data);
									}
								}
						}
					}
					else
					{
						// Reads the whole file into the thread buffer. The stream spans the full
						// buffer, which may hold stale bytes past the file end.
						using (MeasureBlock block = new MeasureBlock("Web+ Load"))
						{
							if (_threadBuffer == null)
								_threadBuffer = new ThreadBuffer();
							Int64 filesize = bin.GetFileSize(rendition);
							_threadBuffer.EnsureCapacity((Int32)filesize);
							bin.Read(rendition, _threadBuffer.Buffer);

							using (MemoryStream stream = new MemoryStream(_threadBuffer.Buffer, false))
								using (Bitmap bm = (Bitmap)Bitmap.FromStream(stream, true, true))
								{
									BitmapData data = null;
									try
									{
										data = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
										source2 = BitmapSource.Create(data.Width, data.Height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null, data.Scan0, data.Stride * data.Height, data.Stride);
									}
									finally
									{
										if (data != null)
											bm.UnlockBits(data);
									}
								}
						}
					}

					// Frozen so the bitmap can be handed across threads and stored in the shared
					// cache.
					if (source2 != null)
						source2.Freeze();
				}

				if (source2 != null)
				{
					// Only Thumb, not Thumb_Mobile, gets a strong reference among loaded
					// renditions; everything else is held weakly unless it is an override.
					Boolean strong = rendition.RenditionType == ImageRenditionType.Thumb || overrideImage != null;
					InsertIntoCache(rendition.ImageID, fileName, source2, strong);
				}

				// Counted on every pass through the load path, including overrides and failed
				// decodes that yield null.
				_missCount++;
				return source2;
			}
			catch { }

			return null;
		}

		/// <summary>
		/// Precedence is download first, then Loading, then memory presence. A rendition waiting in
		/// a pending queue reports only its memory state.
		/// </summary>
		public ImageCacheState GetCurrentState(LocalImageRendition rendition)
		{
			if (rendition == null)
				return ImageCacheState.NotPresent;

			lock (_syncRoot)
			{
				if (_bulkDownloading.Contains(rendition))
					return ImageCacheState.Downloading;
				if (_downloading.Contains(rendition))
					return ImageCacheState.Downloading;
				if (_processing.Contains(rendition))
					return ImageCacheState.Loading;
			}
			if (!InMemoryCache(rendition))
				return ImageCacheState.NotPresent;
			return ImageCacheState.Present;
		}

		/// <summary>
		/// Read-only lookup that neither promotes the key nor counts a hit, though it still drops
		/// an entry whose weak target was collected.
		/// </summary>
		public BitmapSource TryGetImage(LocalImageRendition rendition)
		{
			String fileName = FileCache.GetFileName(rendition);

			lock (_syncRoot)
			{
				ImageCacheEntry entry;
				if (_storage.TryGetValue(fileName, out entry))
				{
					if (entry.StrongReference != null)
						return entry.StrongReference as BitmapSource;
					else if (entry.Image.IsAlive)
						return entry.Image.Target as BitmapSource;
					else
					{
						_queue.Remove(entry.LLEntry);
						_storage.Remove(fileName);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// True only when a live bitmap is cached; disk presence is not considered.
		/// </summary>
		public Boolean InMemoryCache(LocalImageRendition rendition)
		{
			return TryGetImage(rendition) != null;
		}

		/// <summary>
		/// Thumbnail types are checked in the thumbnail database with the given album and version;
		/// other types count as present whenever the file cache has a bin for them.
		/// </summary>
		public Boolean InDiskCache(Int64 albumId, Int32 version, LocalImageRendition rendition)
		{
			if (rendition.RenditionType == ImageRenditionType.Thumb || rendition.RenditionType == ImageRenditionType.Thumb_Mobile)
			{
				lock (_bdb.SyncRoot)
					return _bdb.Contains(albumId, rendition.ImageID, version, (Int32)rendition.FileSize);
			}
			else
			{
				FileBin bin = Cache.FileCache[rendition];
				return bin != null;
			}
		}

		/// <summary>
		/// Always returns true. Renditions not marked present are ignored, and duplicates of
		/// pending or processing items are not queued again.
		/// </summary>
		public Boolean BeginGetImage(LocalImageRendition rendition, Boolean signal)
		{
			if (!rendition.IsPresent)
				return true;

			lock (_syncRoot)
			{
				FastLinkedList<LocalImageRendition> pending = rendition.RenditionType == ImageRenditionType.Thumb || rendition.RenditionType == ImageRenditionType.Thumb_Mobile ? _smallPending : _pending;
				if (_processing.Contains(rendition))
					return true;
				else if (pending.Contains(rendition))
					return true;
				else
				{
					pending.Enqueue(rendition);
					// Keeps each queue at most MaximumPending long by dequeuing the excess after
					// every enqueue.
					while (pending.Count > MaximumPending)
						pending.Dequeue();

					_pendingEvent.Set();
				}
			}
			return true;
		}

		public Boolean EnqueueRendition(LocalImage image, ImageRenditionType renditionType)
		{
			return EnqueueRendition(image, renditionType, false);
		}

		/// <summary>
		/// Returns true when there is nothing to request and false when the image lacks the
		/// rendition type or it is a video's large-video rendition. Otherwise it delegates with the
		/// image's album and section.
		/// </summary>
		public Boolean EnqueueRendition(LocalImage image, ImageRenditionType renditionType, Boolean ignorePresence)
		{
			if (image == null)
				return true;

			if (image.IsVideo && renditionType == ImageRenditionType.LgVideo)
				return false;

			LocalImageRendition rendition = image.FindRendition(renditionType);
			if (rendition == null)
				return false;
			else return EnqueueRendition(image.AlbumID, image.SectionID, rendition, ignorePresence);
		}

		public Boolean EnqueueRendition(Int64 albumId, Int64 sectionId, LocalImageRendition rendition)
		{
			return EnqueueRendition(albumId, sectionId, rendition, false);
		}

		/// <summary>
		/// Returns true for a null rendition, one without a ServiceID, or one already present and
		/// not forced. Otherwise the result reflects whether Cache.RetrieveRendition reported
		/// Success.
		/// </summary>
		public Boolean EnqueueRendition(Int64 albumId, Int64 sectionId, LocalImageRendition rendition, Boolean ignorePresence)
		{
			if (rendition == null)
				return true;

			if (!rendition.ServiceID.HasValue)
				return true;

			if (ignorePresence || !rendition.IsPresent)
			{
				lock (_syncRoot)
				{
					// A forced request skips both duplicate checks and is always sent.
					if (!ignorePresence)
					{
						if (_downloading.Contains(rendition))
							return true;
						// A Thumb already covered by an album-wide download is not requested
						// again.
						if (rendition.RenditionType == ImageRenditionType.Thumb && _downloadingAlbums.Contains(new KeyValuePair<Int64, ImageRenditionType>(albumId, rendition.RenditionType)))
							return true;
					}

					_downloading.AddIfNeeded(rendition);
				}
				return Cache.RetrieveRendition(albumId, sectionId, rendition.ImageID, rendition.RenditionType) == CacheResult.Success;
			}
			return true;
		}

		/// <summary>
		/// Clears tracking for the retrieved rendition, removing the first match in each download
		/// list. When no downloads are tracked it returns early, and the image is not invalidated
		/// either.
		/// </summary>
		private void Cache_RenditionRetrieved(object sender, RenditionRetrievedEventArgs e)
		{
			lock (_syncRoot)
			{
				if (_downloading.Count == 0 && _bulkDownloading.Count == 0)
					return;
			}
			LocalImageRendition rendition = e.Value.FindRendition(e.RenditionType);

			Boolean maybeDownloaded = false;

			lock (_syncRoot)
			{
				for (Int32 i = 0; i < _downloading.Count; i++)
				{
					if (_downloading[i] == rendition)
					{
						_downloading.RemoveAt(i);
						maybeDownloaded = true;
						break;
					}
				}
				for (Int32 i = 0; i < _bulkDownloading.Count; i++)
				{
					if (_bulkDownloading[i] == rendition)
					{
						_bulkDownloading.RemoveAt(i);
						maybeDownloaded = true;
						break;
					}
				}
			}
			if (e.Successful)
				e.Value.Invalidate();
		}
		/// <summary>
		/// Clears the album's in-flight marker so a later EnqueueAlbum can request it again.
		/// </summary>
		private void Cache_AlbumRenditionsRetrieved(object sender, AlbumRenditionsRetrievedEventArgs e)
		{
			KeyValuePair<Int64, ImageRenditionType> kvp = new KeyValuePair<Int64, ImageRenditionType>(e.Value.UniqueID, e.RenditionType);
			lock (_syncRoot)
			{
				if (_downloadingAlbums.Count == 0)
					return;
				if (!_downloadingAlbums.Contains(kvp))
					return;
				Int32 index = _downloadingAlbums.IndexOf(kvp);
				_downloadingAlbums.RemoveAt(index);
			}
		}

		/// <summary>
		/// Finds the album's renditions of one type that are missing locally and requests them,
		/// either with one album-wide call or with a call listing the image ids. Always returns
		/// true.
		/// </summary>
		public Boolean EnqueueAlbum(LocalAlbum album, ImageRenditionType renditionType)
		{
			if (album == null)
				return true;

			List<Int64> missingImageIds = new List<Int64>();
			List<LocalImageRendition> missingRenditionList = new List<LocalImageRendition>();
			Int32 presentCount = 0;
			if (album.IsPresent)
			{
				foreach (LocalSection section in album.Sections)
				{
					foreach (LocalImage image in section.Images)
					{
						LocalImageRendition rendition = image.FindRendition(renditionType);
						if (rendition != null)
						{
							Boolean missing = false;
							if (renditionType == ImageRenditionType.Thumb || renditionType == ImageRenditionType.Thumb_Mobile)
							{
								if (rendition.IsPresent)
								{
									lock (_bdb.SyncRoot)
										missing = !_bdb.Contains(album.UniqueID, image.UniqueID, image.Version, (Int32)rendition.FileSize);
								}
							}

							// For thumbnails, a rendition flagged present still counts as missing
							// when the database lacks its entry.
							if (missing || !rendition.IsPresent)
							{
								lock (_syncRoot)
								{
									// Renditions already being downloaded are skipped; continue
									// leaves the lock and moves to the next image.
									if (_downloading.Contains(rendition) || _bulkDownloading.Contains(rendition))
										continue;
								}
								missingImageIds.Add(image.UniqueID);
								missingRenditionList.Add(rendition);
							}
							else presentCount++;
						}
					}
				}
			}

			if (missingImageIds.Count > 0 || !album.IsPresent)
			{
				KeyValuePair<Int64, ImageRenditionType> kvp = new KeyValuePair<Int64, ImageRenditionType>(album.UniqueID, renditionType);

				// Uses the album-wide request when nothing is present, more than four times as
				// many are missing as present, more than 1500 are missing, or fewer than 10 are
				// missing. Example: 450 missing with 100 present uses bulk, 300 missing uses the
				// per-image list, and an absent album has a present count of 0 and uses bulk.
				Boolean useBulk = presentCount == 0 || missingImageIds.Count > presentCount * 4 || missingImageIds.Count > 1500 || (missingImageIds.Count < 10 && missingImageIds.Count > 0);
				if (useBulk)
				{
					lock (_syncRoot)
					{
						if (_downloadingAlbums.Contains(kvp))
							return true;

						foreach (LocalImageRendition rendition in missingRenditionList)
							_bulkDownloading.AddIfNeeded(rendition);
					}

					lock (_syncRoot)
						_downloadingAlbums.AddIfNeeded(kvp);

					Cache.RetrieveRenditions(album.UniqueID, renditionType);
				}
				else
				{
					lock (_syncRoot)
					{
						foreach (LocalImageRendition rendition in missingRenditionList)
							_downloading.AddIfNeeded(rendition);
					}
					Cache.RetrieveRenditions(album.UniqueID, null, missingImageIds.ToArray(), renditionType, false);
				}
			}

			return true;
		}

		/// <summary>
		/// Empties the pending queues and the memory cache; renditions being processed or
		/// downloaded stay tracked.
		/// </summary>
		public void Clear()
		{
			lock (_syncRoot)
			{
				_pending.Clear();
				_smallPending.Clear();
				_queue.Clear();
				_storage.Clear();
			}
		}

		/// <summary>
		/// Drops every strong reference, so cached bitmaps live on only while something else holds
		/// them.
		/// </summary>
		public void Weaken()
		{
			lock (_syncRoot)
			{
				foreach (KeyValuePair<String, ImageCacheEntry> kvp in _storage)
					kvp.Value.StrongReference = null;
			}
		}

		/// <summary>
		/// Same as Weaken but limited to entries of one image id.
		/// </summary>
		public void WeakenImage(Int64 imageId)
		{
			lock (_syncRoot)
			{
				foreach (KeyValuePair<String, ImageCacheEntry> kvp in _storage)
				{
					if (kvp.Value.ImageID == imageId)
						kvp.Value.StrongReference = null;
				}
			}
		}

		public event EventHandler<ImageCacheEventArgs> ImageLoaded;

		/// <summary>
		/// The LLEntry node lets promotion and removal act directly on the entry's place in _queue.
		/// </summary>
		private class ImageCacheEntry
		{
			public readonly Int64 ImageID;
			public readonly String FileName;
			public readonly WeakReference Image;
			public readonly LinkedListEntry<String> LLEntry;
			public Object StrongReference;

			public ImageCacheEntry(Int64 imageId, String fileName, BitmapSource image, LinkedListEntry<String> llentry)
			{
				ImageID = imageId;
				FileName = fileName;
				Image = new WeakReference(image);
				LLEntry = llentry;
			}
		}
	}
}
