/*
 * Keeps one bitmap per size level for a LocalImage and answers indexer requests with the best
 * bitmap it can find now. A request falls back from the asked level to smaller ones while loading
 * the missing ones in the background. Levels are reserved from the image's renditions and kept in
 * step with its Renditions collection. A background load is recorded in a static table of waiting
 * instances; when the shared ImageCache reports the load, every waiter is announced through the
 * static LevelLoaded event. Slot changes raise an "Item[]" notification on the UI dispatcher
 * thread so indexer bindings re-query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Meldatec.ObjectModel;
using Meldatec.MediaService;
using Meldatec.Collections;
using Meldatec.UI;
using System.Threading;

namespace Meldatec.Imaging
{
    public class MultiImage : INotifyPropertyChanged, IDisposable
    {
        private const Double SizeFuzzScalar = 0.40;

        public static event EventHandler<MultiImageEventArgs> LevelNotFound;
        public static event EventHandler<MultiImageEventArgs> LevelLoaded;

        public readonly LocalImage Image;

        /// <summary>
        /// One slot per level that some rendition maps to. A null value means the level is reserved
        /// but not loaded; a missing key means the image has no rendition for that level. Guarded
        /// by SyncRoot.
        /// </summary>
        private Dictionary<MultiImageLevel, BitmapSource> _levels;
        public readonly Object SyncRoot = new Object();
        private bool _isDisposed = false;

        private static bool _asyncInit = false;

        /// <summary>
        /// Static table of the instances waiting on each rendition's background load, locked on
        /// itself. An entry is removed as soon as its load is reported, so each waiter is told once
        /// per request.
        /// </summary>
        private static Dictionary<LocalImageRendition, List<MultiImage>> _requests = new Dictionary<LocalImageRendition, List<MultiImage>>();
        private static ImageCache _imageCache;

        public MultiImage(LocalImage image)
        {
            Image = image;
            // Both handlers are removed again in Dispose; reserving every existing rendition below
            // fills _levels before any indexer call.
            Image.PropertyChanged += new PropertyChangedEventHandler(image_PropertyChanged);
            Image.Renditions.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Renditions_CollectionChanged);
            _levels = new Dictionary<MultiImageLevel, BitmapSource>();
            foreach (LocalImageRendition rendition in image.Renditions)
            {
                ReserveLevel(rendition.RenditionType);
            }
        }

        ~MultiImage()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean user)
        {
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
            Image.PropertyChanged -= new PropertyChangedEventHandler(image_PropertyChanged);
            Image.Renditions.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Renditions_CollectionChanged);
            if (user)
            {
                // Only an explicit Dispose withdraws this instance from pending loads; waiters are
                // matched by the rendition's ImageID against this image's UniqueID.
                lock (_requests)
                {
                    foreach (KeyValuePair<LocalImageRendition, List<MultiImage>> kvp in _requests)
                    {
                        if (kvp.Key.ImageID == Image.UniqueID && kvp.Value.Contains(this))
                        {
                            kvp.Value.Remove(this);
                        }
                    }
                }
            }
            _levels.Clear();
        }

        /// <summary>
        /// Detaches the static handler from the shared cache; the next EnqueueRequest attaches to
        /// whatever cache it is given through InitAsync.
        /// </summary>
        public static void UnhookStatic()
        {
            if (_asyncInit)
            {
                if (_imageCache != null)
                {
                    _imageCache.ImageLoaded -= new EventHandler<ImageCacheEventArgs>(imageCache_ImageLoaded);
                }
                _imageCache = null;
                _asyncInit = false;
            }
        }

        public Double AspectRatio
        {
            get
            {
                // Passing true forces a synchronous load of the Small level if it is not cached.
                // Without a bitmap the ratio falls back to 4:3.
                BitmapSource bitmap = this[MultiImageLevel.Small, true];
                if (bitmap == null)
                {
                    return 1.33333333333333333;
                }
                return (Double)bitmap.PixelWidth / (Double)bitmap.PixelHeight;
            }
        }

        /// <summary>
        /// Must be called under the _requests lock, as EnqueueRequest does, so that only one
        /// handler is attached.
        /// </summary>
        private static void InitAsync(ImageCache imageCache)
        {
            if (!_asyncInit)
            {
                _imageCache = imageCache;
                imageCache.ImageLoaded += new EventHandler<ImageCacheEventArgs>(imageCache_ImageLoaded);
                _asyncInit = true;
            }
        }

        /// <summary>
        /// Registers target as a waiter on the rendition without duplicates. With enqueueOnly the
        /// caller only listens and no load is started. A Full rendition of a video image is
        /// registered but never requested.
        /// </summary>
        private static void EnqueueRequest(ImageCache imageCache, MultiImage target, LocalImageRendition rendition, Boolean enqueueOnly)
        {
            List<MultiImage> items;
            lock (_requests)
            {
                InitAsync(imageCache);
                if (!_requests.TryGetValue(rendition, out items))
                {
                    items = new List<MultiImage>();
                    items.Add(target);
                    _requests[rendition] = items;
                }
                else if (!items.Contains(target))
                {
                    items.Add(target);
                }
            }
            if (!enqueueOnly)
            {
                if (target.Image.IsVideo && rendition.RenditionType == ImageRenditionType.Full)
                {
                    return;
                }

                imageCache.BeginGetImage(rendition, true);
            }
        }

        /// <summary>
        /// Takes a snapshot of the waiters and removes the entry under the lock, then raises the
        /// events outside it. Loads nobody asked for are ignored. If no one handles LevelLoaded,
        /// the waiters are dropped unannounced. The event carries a null sender and the instance in
        /// its arguments.
        /// </summary>
        private static void imageCache_ImageLoaded(Object sender, ImageCacheEventArgs e)
        {
            MultiImage[] targets = null;
            List<MultiImage> items;
            lock (_requests)
            {
                if (_requests.Count == 0)
                {
                    return;
                }
                if (_requests.TryGetValue(e.Rendition, out items))
                {
                    targets = items.ToArray();
                    items.Clear();
                    _requests.Remove(e.Rendition);
                }
                else
                {
                    return;
                }
            }
            if (LevelLoaded != null)
            {
                MultiImageLevel level = MultiImage.GetLevel(e.Rendition.RenditionType);
                foreach (MultiImage target in targets)
                {
                    LevelLoaded(null, new MultiImageEventArgs(target, level, e.Rendition, e.Bitmap));
                }
            }
        }

        /// <summary>
        /// Listens for a load someone else starts; nothing happens if the image has no rendition of
        /// that type.
        /// </summary>
        public void ListenForDownload(ImageCache imageCache, ImageRenditionType renditionType)
        {
            LocalImageRendition rendition = Image.FindRendition(renditionType);
            if (rendition == null)
            {
                return;
            }

            EnqueueRequest(imageCache, this, rendition, true);
        }

        private void image_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            // New image data makes every held bitmap stale.
            if (e.PropertyName == "Data")
            {
                Invalidate();
            }
        }

        private void ReserveLevel(ImageRenditionType type)
        {
            {
                _levels[GetLevel(type)] = null;
            }
        }

        /// <summary>
        /// Several rendition types share one level (ThumbNail and Medium_Thumb_Unlabeled both map
        /// to Small). The slot is dropped only when no remaining rendition maps to it.
        /// </summary>
        private void ReleaseLevel(ImageRenditionType type)
        {
            MultiImageLevel level = MultiImage.GetLevel(type);
            if (_levels.ContainsKey(level) && !Image.Renditions.Cast<LocalImageRendition>().Any(r => MultiImage.GetLevel(r.RenditionType) == level))
            {
                _levels.Remove(level);
            }
        }

        private void Renditions_CollectionChanged(Object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            System.Diagnostics.Debug.Assert(sender == Image.Renditions);
            ImageRenditionType type = ImageRenditionType.ThumbNail;
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    // Only the first added or removed item is used for Add and Remove.
                    type = (e.NewItems[0] as LocalImageRendition).RenditionType;
                    lock (SyncRoot)
                    {
                        ReserveLevel(type);
                    }
                    RaisePropertyChanged("Item[]");
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    type = (e.OldItems[0] as LocalImageRendition).RenditionType;
                    lock (SyncRoot)
                    {
                        ReleaseLevel(type);
                    }
                    RaisePropertyChanged("Item[]");
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    lock (SyncRoot)
                    {
                        _levels.Clear();
                    }
                    RaisePropertyChanged("Item[]");
                    break;
            }
        }

        /// <summary>
        /// Copying the keys first lets the loop assign values without enumerating the live
        /// dictionary. Unlike Clear, this raises the "Item[]" notification.
        /// </summary>
        public void Invalidate()
        {
            lock (SyncRoot)
            {
                MultiImageLevel[] keys = new MultiImageLevel[_levels.Count];
                _levels.Keys.CopyTo(keys, 0);
                foreach (MultiImageLevel key in keys)
                {
                    _levels[key] = null;
                }
            }
            RaisePropertyChanged("Item[]");
        }

        /// <summary>
        /// Adds the slot if it was absent, and raises no notification.
        /// </summary>
        public void InvalidateLevel(MultiImageLevel level)
        {
            lock (SyncRoot)
            {
                _levels[level] = null;
            }
        }

        public void Clear()
        {
            lock (SyncRoot)
            {
                MultiImageLevel[] keys = new MultiImageLevel[_levels.Count];
                _levels.Keys.CopyTo(keys, 0);
                foreach (MultiImageLevel key in keys)
                {
                    _levels[key] = null;
                }
            }
        }

        /// <summary>
        /// A forced update raises no notification, because a forced caller gets the bitmap back
        /// directly.
        /// </summary>
        protected void UpdateLevel(MultiImageLevel level, BitmapSource newImage, Boolean force)
        {
            lock (SyncRoot)
            {
                _levels[level] = newImage;
            }
            if (!force)
            {
                RaisePropertyChanged("Item[]");
            }
        }

        protected virtual BitmapSource PopulateLevel(MultiImageLevel level, Boolean force)
        {
            return PopulateLevel(level, force, false);
        }

        /// <summary>
        /// Tries the rendition for the level in this order: the in-memory cache; a synchronous load
        /// when the level is zero or force is set; the Small bitmap when thumbnailOnFailure is set;
        /// otherwise a background request whose result arrives only through LevelLoaded. A
        /// rendition that is not present raises LevelNotFound. Every path except a hit or a
        /// synchronous load returns null. The virtual overload passes false for thumbnailOnFailure.
        /// </summary>
        private BitmapSource PopulateLevel(MultiImageLevel level, Boolean force, Boolean thumbnailOnFailure)
        {
            MainWindow mainWindow = MainWindow.FindMainWindow();
            if (mainWindow == null)
            {
                return null;
            }
            ImageCache imageCache = mainWindow.ImageCache;
            LocalImageRendition rendition = GetRendition(level);
            if (rendition == null)
            {
                return null;
            }
            if (!rendition.IsPresent)
            {
                if (LevelNotFound != null)
                {
                    LevelNotFound(this, new MultiImageEventArgs(this, level, rendition, null));
                }
                return null;
            }

            BitmapSource bitmap = imageCache.TryGetImage(rendition);
            if (bitmap != null)
            {
                UpdateLevel(level, bitmap, force);
                return bitmap;
            }
            else if (level == 0 || force)
            {
                bitmap = imageCache.GetImage(Image, rendition);
                UpdateLevel(level, bitmap, force);
                return bitmap;
            }
            else if (thumbnailOnFailure)
            {
                return this[MultiImageLevel.Small, true];
            }
            else
            {
                EnqueueRequest(imageCache, this, rendition, false);
            }

            return null;
        }

        /// <summary>
        /// A null source yields a 0×0 size, while GetSize(level) yields Size.Empty when there is no
        /// rendition.
        /// </summary>
        public Size GetSize(BitmapSource source)
        {
            if (source != null)
            {
                return new Size(source.PixelWidth, source.PixelHeight);
            }
            return new Size();
        }

        /// <summary>
        /// Reads the rendition's recorded dimensions, not a loaded bitmap, so it needs no load.
        /// </summary>
        public virtual Size GetSize(MultiImageLevel level)
        {
            LocalImageRendition rendition = GetRendition(level);
            if (rendition == null)
            {
                return Size.Empty;
            }
            return new Size(rendition.Width, rendition.Height);
        }

        public Boolean IsCached(ImageRenditionType renditionType)
        {
            return IsCached(GetLevel(renditionType));
        }

        /// <summary>
        /// True only when the level has a slot and that slot holds a bitmap.
        /// </summary>
        public virtual Boolean IsCached(MultiImageLevel level)
        {
            lock (SyncRoot)
            {
                if (!_levels.TryGetValue(level, out BitmapSource temp))
                {
                    return false;
                }
                return temp != null;
            }
        }

        public BitmapSource this[Double width, Double height]
        {
            get
            {
                return this[GetLevel(width, height)];
            }
        }

        public BitmapSource this[Size size]
        {
            get
            {
                return this[GetLevel(size)];
            }
        }

        public BitmapSource this[ImageRenditionType renditionType]
        {
            get
            {
                return this[GetLevel(renditionType)];
            }
        }

        public BitmapSource this[ImageRenditionType renditionType, Boolean force]
        {
            get
            {
                return this[GetLevel(renditionType), force];
            }
        }

        public BitmapSource this[MultiImageLevel level]
        {
            get
            {
                return this[level, false];
            }
        }

        /// <summary>
        /// Walks level numbers from the requested one down to zero and returns the first bitmap
        /// held or obtained. While larger levels load in the background, a non-forced caller gets a
        /// smaller bitmap. Example: Large is asked, its slot is null and the cache misses, so a
        /// background load is queued and the walk tries Medium, then lower. With force, the first
        /// absent slot or failed load returns null instead of falling back.
        /// </summary>
        public BitmapSource this[MultiImageLevel level, Boolean force]
        {
            get
            {
                // Read outside the lock; an instance with no slots has nothing to return.
                if (_levels.Count == 0)
                {
                    return null;
                }
                Boolean lookBigger = false;
                for (Int32 i = (Int32)level; i >= 0; i--)
                {
                    BitmapSource temp;
                    lock (SyncRoot)
                    {
                        // TryGetValue leaves temp null for an absent slot, so a non-forced walk
                        // still tries to populate that level.
                        if (!_levels.TryGetValue((MultiImageLevel)i, out temp))
                        {
                            if (force)
                            {
                                return null;
                            }
                            lookBigger = false;
                        }
                    }
                    if (temp == null)
                    {
                        if (lookBigger)
                        {
                            lookBigger = false;
                            continue;
                        }
                        temp = PopulateLevel((MultiImageLevel)i, force);
                        if (temp == null)
                        {
                            if (force)
                            {
                                return null;
                            }
                            // When Massive fails but its rendition is in the disk cache,
                            // lookBigger is set, and the next lower level is skipped if its slot
                            // is empty instead of being populated.
                            if (level == MultiImageLevel.Massive)
                            {
                                LocalImageRendition rendition = GetRendition(level);
                                if (rendition != null && _imageCache != null)
                                {
                                    lookBigger = _imageCache.InDiskCache(Image.AlbumID, Image.Version, rendition);
                                }
                            }
                        }
                        else
                        {
                            return temp;
                        }
                    }
                    else
                    {
                        return temp;
                    }
                }
                return null;
            }
        }

        public Int32 LevelCount
        {
            get
            {
                return _levels.Count;
            }
        }

        /// <summary>
        /// Maps each loaded slot back to the rendition GetRendition picks for its level; empty
        /// slots are left out.
        /// </summary>
        public Dictionary<LocalImageRendition, BitmapSource> GetBitmaps()
        {
            Dictionary<LocalImageRendition, BitmapSource> renditions = new Dictionary<LocalImageRendition, BitmapSource>();
            lock (SyncRoot)
            {
                foreach (KeyValuePair<MultiImageLevel, BitmapSource> kvp in _levels)
                {
                    if (kvp.Value == null)
                    {
                        continue;
                    }
                    LocalImageRendition rendition = GetRendition(kvp.Key);
                    renditions[rendition] = kvp.Value;
                }
            }
            return renditions;
        }

        private static Boolean SizeInRange(Double maxDimension, Double target)
        {
            Double fuzz = maxDimension * SizeFuzzScalar;
            return !(maxDimension - fuzz <= target) || maxDimension + fuzz >= target;
        }

        public static MultiImageLevel GetLevel(Size size)
        {
            return GetLevel(size.Width, size.Height);
        }

        /// <summary>
        /// Uses the rounded-up longer side. Example: 1000×600 gives 1000, which is above 850 but
        /// not above 1550, so Large. A longer side of 139.2 rounds to 140 and gives Medium.
        /// </summary>
        public static MultiImageLevel GetLevel(Double width, Double height)
        {
            Double size = Math.Ceiling(Math.Max(width, height));
            if (size > 1550)
            {
                return MultiImageLevel.Massive;
            }
            if (size > 850)
            {
                return MultiImageLevel.Large;
            }
            if (size > 139)
            {
                return MultiImageLevel.Medium;
            }
            return MultiImageLevel.Small;
        }

        /// <summary>
        /// ThumbNail and Medium_Thumb_Unlabeled give Small, HighResFixed gives Large, Full gives
        /// Massive, and every other type gives Medium.
        /// </summary>
        public static MultiImageLevel GetLevel(ImageRenditionType type)
        {
            switch (type)
            {
                case ImageRenditionType.ThumbNail:
                case ImageRenditionType.Medium_Thumb_Unlabeled:
                    return MultiImageLevel.Small;
                default:
                    return MultiImageLevel.Medium;
                case ImageRenditionType.HighResFixed:
                    return MultiImageLevel.Large;
                case ImageRenditionType.Full:
                    return MultiImageLevel.Massive;
            }
        }

        public LocalImageRendition GetRendition(MultiImageLevel level)
        {
            return GetRendition(Image, level);
        }

        /// <summary>
        /// With fallback, steps down level numbers to zero and returns the first rendition found,
        /// or null if there is none.
        /// </summary>
        public LocalImageRendition GetRendition(MultiImageLevel level, Boolean fallback)
        {
            if (!fallback)
            {
                return GetRendition(level);
            }
            for (Int32 levelInt = (Int32)level; levelInt >= 0; levelInt--)
            {
                LocalImageRendition rendition = GetRendition(Image, (MultiImageLevel)levelInt);
                if (rendition != null)
                {
                    return rendition;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one rendition per type. A non-import rendition overwrites any earlier one of its
        /// type, while an import rendition is kept only if it came first. Example: an import Full
        /// followed by a non-import Full yields the non-import one.
        /// </summary>
        public static LocalImageRendition GetRendition(LocalImage image, MultiImageLevel level)
        {
            Dictionary<ImageRenditionType, LocalImageRendition> renditions = new Dictionary<ImageRenditionType, LocalImageRendition>();
            foreach (LocalImageRendition rendition in image.Renditions)
            {
                if (rendition.IsImport)
                {
                    if (!renditions.ContainsKey(rendition.RenditionType))
                    {
                        renditions[rendition.RenditionType] = rendition;
                    }
                }
                else
                {
                    renditions[rendition.RenditionType] = rendition;
                }
            }
                switch (level)
                {
                    case MultiImageLevel.Small:
                        // Small prefers Medium_Thumb_Unlabeled over ThumbNail, and Medium prefers
                        // Medium over Downsized_Keep_Image.
                        if (renditions.TryGetValue(ImageRenditionType.Medium_Thumb_Unlabeled, out LocalImageRendition value))
                        {
                                return value;
                        }
                        else if (renditions.TryGetValue(ImageRenditionType.ThumbNail, out value))
                        {
                            return value;
                        }
                        return null;
                    case MultiImageLevel.Medium:
                        if (renditions.TryGetValue(ImageRenditionType.Medium, out value))
                        {
                                return value;
                        }
                        else if (renditions.TryGetValue(ImageRenditionType.Downsized_Keep_Image, out value))
                        {
                            return value;
                        }
                        return null;
                    case MultiImageLevel.Large:
                        if (renditions.TryGetValue(ImageRenditionType.HighResFixed, out value))
                        {
                                return value;
                        }
                        return null;
                    // Any level value not listed is treated as Massive.
                    default:
                    case MultiImageLevel.Massive:
                        if (renditions.TryGetValue(ImageRenditionType.Full, out value))
                        {
                        return value;
                        }
                        return null;
                }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Nothing is raised when there is no Application. Off the UI thread, the call blocks on a
        /// DataBind-priority dispatcher invoke, and the handler is re-checked there because it may
        /// have been removed in between.
        /// </summary>
        protected void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                Application app = Application.Current;
                if (app != null)
                {
                    if (app.Dispatcher.Thread != Thread.CurrentThread)
                    {
                        app.Dispatcher.Invoke(DispatcherPriority.DataBind, new DummyDelegate(delegate()
                            {
                                if (PropertyChanged != null)
                                {
                                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                                }
                            }));
                        return;
                    }
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        private delegate void DummyDelegate();
    }
}
