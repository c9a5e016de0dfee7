#region Using Directives

using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Collections.Generic;

using Meldatec;
using Meldatec.ObjectModel;
using Meldatec.Collections;
using Meldatec.MediaService;
using Meldatec.Operations;
using Meldatec.Backend;
using Meldatec.BinaryDB;
using Meldatec.Backend.Queues;
using Meldatec.Utilities;

using MeldatecUtilities;

#endregion

using CFG = Meldatec.CommonSettings.Client;

namespace Meldatec
{
    /// <summary>
    /// Used to cache persistent user content stored on the meldatec servers
    /// </summary>
    public partial class Cache : IDisposable, ISink
    {
        /// <summary>
        /// Reorders images within the specified section.
        /// </summary>
        public CacheResult ReorderImages(LocalSection section, string localOrder, bool force)
        {
            // Sorting 1 image is work that accomplishes nothing
            if (section.Images.Count <= 1)
                return CacheResult.Success;

            // Convert oids into uids
            List<long> imageIds = new List<long>();
            foreach (LocalImage image in section.Images)
                imageIds.Add(image.UniqueID);
            long[] imageArray = imageIds.ToArray();

            // Forcing means 'whatever, even if it makes no sense'
            if (force)
            {
                section.LocalOrder = string.Empty;
            }

            // Reorder the local order and collect the changes that have occurred
            ObjectChange[] changes;
            using (UpdateContext sectionUpdate = new UpdateContext(section))
            {
                section.LocalOrder = localOrder;
                changes = sectionUpdate.Changes.ToArray();
            }

            // Allready correctly sorted locally
            //  Cache is being asked to do work it was already performed
            if (changes.Length == 0)
                return CacheResult.Success;

            // Record operation
            Operation op = ReorderImagesImpl.Create(_dataCache, section.AlbumID, section.UniqueID, imageArray);

            // Apply local changes and queue server operation for reorder
            return ReorderLocalCore<LocalSection, ReorderImagesImpl>(op, section.UniqueID, changes);
        }
        /// <summary>
        /// NOT multi-threaded.
        /// </summary>
        /// <remarks>
        /// Valid combination of section & album identifiers are as follows:
        ///   1. Move images from one section (& parent album) INTO the other section but NOT into a new parent album
        ///   2. Move images from one section (& parent album) INTO the other section AND into a new parent album
        /// Currently, only Case #1 is supported; Case #2 requires the addition of new edit tracking properties to LocalImage,
        ///   which the server does not receive updates for.
        /// </remarks>
        public CacheResult MoveImages(long sourceAlbumId, LocalSection sourceSection, LocalImage[] sourceImages, long targetAlbumId, LocalSection targetSection, int? targetOrdinal)
        {
            // Moving images into the source section makes no sense and is not supported by the backend operation
            if (sourceSection.UniqueID == targetSection.UniqueID)
                return CacheResult.Failure;   // Unsupported otherwise this action would otherwise add a new image with the same id

            // Default to the section's image count, the number of images returned to off the screen
            int targetOrdinalValue;
            if (!targetOrdinal.HasValue)
                targetOrdinalValue = targetSection.Images.Count;
            else
                targetOrdinalValue = targetOrdinal.Value;

            // Snapshot changes made to objects
            ObjectChange[] sourceSectionChanges, targetSectionChanges;
            Dictionary<long, ObjectChange[]> imageChanges = new Dictionary<long, ObjectChange[]>(sourceImages.Length);

            // Track the IDs
            long[] sourceImageIds = new long[sourceImages.Length];

            long overallImageSizesMoved = 0;

            // Each image leaves the visible list under the list's own lock, but the section's
            // order, size and change snapshot are updated only after the lock is released.
            lock (sourceSection.Images.SyncRoot)
            {
                for (int i = 0; i < sourceImages.Length; i++)
                {
                    LocalImage sourceImage = sourceImages[i];
                    sourceImageIds[i] = sourceImage.UniqueID;
                    overallImageSizesMoved += sourceImage.OriginalFileSize;

                    // While the source section does contain the image, it is no longer to be displayed
                    sourceSection.Images.Remove(sourceImage);
                }
            }
            
            // IMPORTANT: Update the section now to prevent empty pixel grid cells in order to reflect the removals
            using (UpdateContext sourceSectionUpdate = new UpdateContext(sourceSection))
            {
                // The removed ids must come out of LocalOrder as well. If they stayed, the order
                // string would still list images that the Images collection no longer holds.
                sourceSection.LocalOrder = StringOrdinal.RemoveFrom(sourceSection.LocalOrder, sourceImageIds);
                sourceSection.LocalSize -= overallImageSizesMoved;

                sourceSectionChanges = sourceSectionUpdate.Changes.ToArray();
            }

            // Move images in the list (be careful of the internal lock)
            int targetOrdinalOffset = targetOrdinalValue;
            lock (targetSection.Images.SyncRoot)
            {
                int targetImageCount = targetSection.Images.Count;

                foreach (LocalImage sourceImage in sourceImages)
                {
                    using (UpdateContext sourceImageUpdate = new UpdateContext(sourceImage))
                    {
                        sourceImage.AlbumID = targetAlbumId;
                        sourceImage.SectionID = targetSection.UniqueID;

                        imageChanges[sourceImage.UniqueID] = sourceImageUpdate.Changes.ToArray();
                    }

                    // The branch is chosen by comparing against the count taken before any insert.
                    // An ordinal equal to that count appends every moved image. Any other ordinal
                    // inserts at consecutive slots, so three images moved to ordinal 2 land at 2,
                    // 3 and 4 in their given order.
                    if (targetOrdinalValue == targetImageCount)
                    {
                        targetSection.Images.Add(sourceImage);
                    }
                    else
                    {
                        targetSection.Images.Insert(targetOrdinalOffset, sourceImage);
                        targetOrdinalOffset++;  // Increment
                    }
                }
            }

            // Update the target section with refreshed data
            using (UpdateContext targetSectionUpdate = new UpdateContext(targetSection))
            {
                // LocalOrder gets the whole id block at the original ordinal. This keeps it in the
                // same sequence as the inserts made into Images.
                targetSection.LocalOrder = StringOrdinal.InsertAt(targetSection.LocalOrder, targetOrdinalValue, sourceImageIds);
                targetSection.LocalSize += overallImageSizesMoved;

                targetSectionChanges = targetSectionUpdate.Changes.ToArray();
            }

            // UI has moved, the local update to the data socket has been made, need to inform the server
            
            // Record changes
            Dictionary<long, ObjectChange[]> sectionChanges = new Dictionary<long, ObjectChange[]>();
            // When source and target are the same section, the method has already returned
            // Failure. So these two keys are always distinct and neither entry overwrites the
            // other.
            sectionChanges[sourceSection.UniqueID] = sourceSectionChanges;
            sectionChanges[targetSection.UniqueID] = targetSectionChanges;

            // This runs after both sections are updated in memory and before the server operation
            // is created.
            UpdateAllOnRemoveImages(false, false, sourceAlbumId, sourceSection.UniqueID, sourceImageIds);

            Operation op = MoveImagesImpl.Create(_dataCache, sourceAlbumId, sourceSection.UniqueID, targetAlbumId, targetSection.UniqueID, sourceImageIds, targetOrdinalValue);

            // Enqueue services request and ensure all final property modifications are synced to the data socket
            EnqueueBackgroundTask(new OperationBackgroundTask(MoveImagesCoreBackgroundTask), op, sectionChanges, imageChanges);

            // Either album may no longer be in the data cache. A null result just skips the
            // invalidation.
            LocalAlbum sourceAlbum = _dataCache.GetObject<LocalAlbum>(sourceAlbumId, 0);
            if (sourceAlbum != null)
            {
                sourceAlbum.Invalidate();
            }

            LocalAlbum targetAlbum = _dataCache.GetObject<LocalAlbum>(targetAlbumId, 0);
            if (targetAlbum != null)
            {
                targetAlbum.Invalidate();
            }

            // Update album dates
            RedateAlbum(sourceAlbumId);
            RedateAlbum(targetAlbumId);

            return CacheResult.Success;
        }
        /// <summary>
        /// Runs on the background queue. Section updates, image updates and the queued server
        /// operation share one transaction, so a failure to enqueue also rolls back the local row
        /// changes.
        /// </summary>
        private CacheResult MoveImagesCoreBackgroundTask(object[] parameters)
        {
            Operation op = (Operation)parameters[0];
            // Record modified state
            Dictionary<long, ObjectChange[]> sectionChanges = (Dictionary<long, ObjectChange[]>)parameters[1];

            Dictionary<long, ObjectChange[]> imageChanges = (Dictionary<long, ObjectChange[]>)parameters[2];

            using (DataConnection connection = DataConnection.FromThreadContext(_dataCache))
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    // Propagate the counter changes
                    foreach (KeyValuePair<long, ObjectChange[]> changesForSectionId in sectionChanges)
                    {
                        _dataCache.UpdateObject<LocalSection>(
                            connection,
                            changesForSectionId.Key,
                            changesForSectionId.Value
                        );
                    }

                    // Propagate the image changes
                    foreach (KeyValuePair <long, ObjectChange[]> changesForImageId in imageChanges)
                    {
                        _dataCache.UpdateObject<LocalImage>(
                            connection,
                            changesForImageId.Key,
                            changesForImageId.Value
                        );
                    }

                    bool success = _workQueue.Enqueue(connection, op);
                    // An enqueue failure is thrown rather than returned, so the catch block rolls
                    // back the updates written above.
                    if (!success)
                        throw new ApplicationException("Unable to enqueue operation " + op.ToString());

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
        /// Each source image gets a new image, with new renditions under freshly allocated ids and
        /// no service id. Every copy queues its own background task and its own server operation.
        /// </summary>
        public CacheResult CopyImages(long sourceAlbumId, LocalSection sourceSection, LocalImage[] sourceImages, long targetAlbumId, LocalSection targetSection, int? targetOrdinal)
        {
            int _targetOrdinal;
            if (!targetOrdinal.HasValue)
                _targetOrdinal = targetSection.Images.Count;
            else
                _targetOrdinal = targetOrdinal.Value;
            int targetOrdinalIndex = _targetOrdinal;

            // Collect target section edits
            ObjectChange[] changes;

            lock (targetSection.Images.SyncRoot)
            {
                int initialTargetImageCount = targetSection.Images.Count;

                // The loop stays inside the target list lock for all images, so the inserted
                // copies stay contiguous relative to other writers that take the same lock.
                for (int i = 0; i < sourceImages.Length; i++)
                {
                    // The buffers are rebuilt for each image because each is handed to its own
                    // background task. Reusing them would let a later pass change data that an
                    // earlier queued task still holds.
                    long[] sourceImageIds = new long[1];
                    long[] targetImageIds = new long[1];
                    List<LocalImage> images = new List<LocalImage>(1);
                    List<LocalImageRendition> renditions = new List<LocalImageRendition>(5);
                    // This dictionary is for determining if original rendition can be copied locally
                    Dictionary<LocalImageRendition, LocalImageRendition> copyableRenditions = new Dictionary<LocalImageRendition, LocalImageRendition>(5);
                    long overallImageSizesMoved = 0;

                    // Construct new images on-the-fly
                    LocalImage sourceImage = sourceImages[i];
                    sourceImageIds[0] = sourceImage.UniqueID;
                    overallImageSizesMoved += sourceImage.OriginalFileSize;

                    // Map server data to object
                    LocalImage targetImage = _dataCache.ConvertFrom<LocalImage, ImageInfo>(sourceImage.ConvertTo(_dataCache));
                    targetImage.UniqueID = AllocateID();
                    targetImage.AlbumID = targetAlbumId;
                    targetImage.SectionID = targetSection.UniqueID;
                    targetImage.ServiceID = null;
                    // ChildFillDepth 1 marks the renditions, which are attached in memory just
                    // below.
                    targetImage.ChildFillDepth = 1;
                    targetImageIds[0] = targetImage.UniqueID;

                    foreach (LocalImageRendition sourceImageRendition in sourceImage.Renditions)
                    {
                        LocalImageRendition targetImageRendition = _dataCache.ConvertFrom<LocalImageRendition, ImageRendition>(sourceImageRendition.ConvertTo(_dataCache));
                        targetImageRendition.UniqueID = AllocateID();
                        targetImageRendition.ImageID = targetImage.UniqueID;
                        // This rendition is not available locally, we must copy it locally after this operation request has succeeded
                        //  on the server
                        targetImageRendition.IsPresent = false;
                        targetImageRendition.ServiceID = null;
                        targetImageRendition.SerializedImage = null;

                        renditions.Add(targetImageRendition);
                        targetImage.Renditions.Add(targetImageRendition);

                        // Only a source rendition whose file is present locally is paired for a
                        // local file copy. The others stay not present until they are fetched.
                        if (sourceImageRendition.IsPresent)
                        {
                            copyableRenditions[targetImageRendition] = sourceImageRendition;
                        }
                    }

                    images.Add(targetImage);

                    // This compares against the count taken before the loop. An append target
                    // stays an append for every copy, while a mid-list target moves forward one
                    // slot per copy.
                    if (_targetOrdinal == initialTargetImageCount)
                    {
                        targetSection.Images.Add(targetImage);
                    }
                    else
                    {
                        targetSection.Images.Insert(targetOrdinalIndex, targetImage);
                        targetOrdinalIndex++;
                    }

                    // Update the target section with refreshed data
                    using (UpdateContext targetSectionUpdate = new UpdateContext(targetSection))
                    {
                        // LocalOrder receives the single id at the same slot this copy took in
                        // Images, so the two sequences stay in the same order.
                        targetSection.LocalOrder = StringOrdinal.InsertAt(targetSection.LocalOrder, _targetOrdinal + i, targetImageIds);
                        targetSection.LocalSize += overallImageSizesMoved;

                        // Changes is replaced on each pass. Every task receives only the snapshot
                        // taken in its own iteration.
                        changes = targetSectionUpdate.Changes.ToArray();
                    }

                    // Record operation
                    Operation op = CopyImagesImpl.Create(_dataCache, sourceAlbumId, sourceSection.UniqueID, sourceImageIds, targetAlbumId, targetSection.UniqueID, targetImageIds, _targetOrdinal + i);

                    // Enqueue services request and ensure all final property modifications are synced to the data socket
                    EnqueueBackgroundTask(new OperationBackgroundTask(CopyImagesCoreBackgroundTask), op, targetSection.UniqueID, changes, images, renditions, copyableRenditions);
                }
            }

            LocalAlbum targetAlbum = _dataCache.GetObject<LocalAlbum>(targetAlbumId, 0);
            if (targetAlbum != null)
            {
                targetAlbum.Invalidate();
            }

            // Update album dates
            RedateAlbum(targetAlbumId);

            return CacheResult.Success;
        }
        /// <summary>
        /// Adds the new image and rendition rows, applies the section change, copies any present
        /// rendition files and queues the server copy, all in one transaction.
        /// </summary>
        private CacheResult CopyImagesCoreBackgroundTask(object[] parameters)
        {
            Operation op = (Operation)parameters[0];
            long targetSectionId = (long)parameters[1];
            ObjectChange[] targetSectionChanges = (ObjectChange[])parameters[2];
            List<LocalImage> images = (List<LocalImage>)parameters[3];
            List<LocalImageRendition> renditions = (List<LocalImageRendition>)parameters[4];
            Dictionary<LocalImageRendition, LocalImageRendition> copyableRenditions = (Dictionary<LocalImageRendition, LocalImageRendition>)parameters[5];

            using (DataConnection connection = DataConnection.FromThreadContext(_dataCache))
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    // Add cache proxies
                    List<long> idSentinel = new List<long>();
                    foreach (LocalImage image in images)
                    {
                        // When AddObject reports false, the image id goes into idSentinel, and
                        // renditions of that image are not added below.
                        bool hasExistingCachedCopy = _dataCache.AddObject<LocalImage>(connection, image);
                        if (!hasExistingCachedCopy)
                            idSentinel.Add(image.UniqueID);
                    }
                    foreach (LocalImageRendition rendition in renditions)
                    {
                        // If the image uid is in the sentinel, then the rendition must be a left-over
                        if (!idSentinel.Contains(rendition.ImageID))
                        {
                            _dataCache.AddObject<LocalImageRendition>(connection, rendition);
                        }
                    }

                    // Propagate the section changes
                    _dataCache.UpdateObject<LocalSection>(
                        connection,
                        targetSectionId,
                        targetSectionChanges
                    );

                    foreach (KeyValuePair<LocalImageRendition, LocalImageRendition> copyable in copyableRenditions)
                    {
                        bool fileFailure = false;
                        FileBin copyFileBin;
                        // Mini renditions are marked present without any file copy.
                        if (copyable.Key.RenditionType == ImageRenditionType.Mini)
                        {
                            fileFailure = false;    // Mini renditions don't have an image file
                        }
                        else
                        {
                            copyFileBin = FileCache[copyable.Value];
                            if (copyFileBin == null)
                            {
                                fileFailure = true;
                            }
                            else
                            {
                                FileBin copyToFileBin = FileCache[copyable.Key.RenditionType];
                                // When source and target share a file bin, the copy stays inside
                                // that bin. Otherwise the file is copied across bins. A failure
                                // leaves IsPresent false, so the rendition is fetched later and
                                // the transaction is not aborted.
                                if (copyFileBin == copyToFileBin)
                                    fileFailure = !copyFileBin.Copy(copyable.Value.ImageID, copyable.Value.UniqueID, copyable.Key.ImageID, copyable.Key.UniqueID);
                                else
                                    fileFailure = !copyFileBin.CopyTo(copyable.Value.ImageID, copyable.Value.UniqueID, copyToFileBin, copyable.Key.ImageID, copyable.Key.UniqueID);
                            }
                        }

                        // File copying has succeeded
                        if (!fileFailure)
                        {
                            // It is now possible to set the local rendition to present
                            //  thereby preventing a data socket refresh
                            using (UpdateContext copyableRenditionUpdate = new UpdateContext(copyable.Key))
                            {
                                copyable.Key.IsPresent = true;

                                // The IsPresent change is committed on the same connection, so a
                                // rollback undoes it as well.
                                copyableRenditionUpdate.Commit<LocalImageRendition>(connection);
                            }
                        }
                    }

                    // Invalidation happens before the enqueue. It runs even if the commit later
                    // fails.
                    foreach (LocalImage image in images)
                    {
                        // Invalidate the child memory cache
                        image.Invalidate();
                    }

                    bool success = _workQueue.Enqueue(connection, op);
                    if (!success)
                        throw new ApplicationException("Unable to enqueue operation " + op.ToString());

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

		// Synchronous method
		public CacheResult AddAudioClips(params LocalAudioClip[] clips)
		{
			LocalRoot localRoot = GetLocalRoot();
			// Without a local root there is nowhere to attach the clips. In that case no ids are
			// allocated and no task is queued.
			if (localRoot == null)
				return CacheResult.CoherenceViolation;

			foreach (LocalAudioClip clip in clips)
			{
				clip.UniqueID = AllocateID();

				// Add to local root
				_dataCache.InsertIntoMemoryCache<LocalAudioClip>(clip.UniqueID, clip);
				localRoot.AudioClips.Add(clip);
			}

			EnqueueBackgroundTask(new OperationBackgroundTask(AddAudioClipsBackgroundTask), (object)clips);

			return CacheResult.Success;
		}
        // Asynchronous method
        private CacheResult AddAudioClipsBackgroundTask(object[] parameters)
        {
            LocalAudioClip[] clips = (LocalAudioClip[])parameters[0];

            foreach (LocalAudioClip clip in clips)
            {
                // Store clips locally by service already in queue
                using (Stream ss = new FileStream(clip.Filename, FileMode.Open, FileAccess.Read, FileShare.Read, 32 * 1024))
                    clip.Hash = Convert.ToBase64String(new MD5CryptoServiceProvider().ComputeHash(ss));
                // Use copy semantics
                FileCache.Imports.Write(clip, clip.Filename);
            }

            using (DataConnection connection = DataConnection.FromThreadContext(_dataCache))
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    foreach (LocalAudioClip clip in clips)
                    {
                        _dataCache.AddObject<LocalAudioClip>(connection, clip);
                    }

                    Operation op = AddAudioClipsImpl.Create(_dataCache, clips);

                    bool success = _workQueue.Enqueue(connection, op);
                    if (!success)
                        throw new ApplicationException("Unable to enqueue operation " + op.ToString());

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
		/// Clears every album, section and account reference to the clips before dropping the clips
		/// from memory, so nothing is left pointing at a removed id.
		/// </summary>
		public CacheResult RemoveAudioClips(params LocalAudioClip[] clips)
		{
			LocalRoot localRoot = GetLocalRoot();
			if (localRoot == null)
				return CacheResult.CoherenceViolation;

            RemoveAudioClipsParams args = new RemoveAudioClipsParams();

            List<long> albumsModifiedIds = new List<long>();
            DictionaryList<long, long> sectionsModifieds = new DictionaryList<long, long>();

			// Detach all albums or sections with a slideshow dependency on this audio clip
            foreach (LocalAlbum album in localRoot.Albums)
            {
                foreach (LocalAudioClip clip in clips)
                {
                    // The null check is redundant once the value equals a clip id, but it makes
                    // explicit that an unset reference never matches.
                    if (album.SlideshowAudioClipID == clip.UniqueID && album.SlideshowAudioClipID != null)
                        albumsModifiedIds.Add(album.UniqueID);
                    foreach (LocalSection section in album.Sections)
                    {
                        if (section.SlideshowAudioClipID == clip.UniqueID && section.SlideshowAudioClipID != null)
                            sectionsModifieds.Add(album.UniqueID, section.UniqueID);
                    }
                }
            }

            // Matching albums are updated in one batch with SlideshowAudioClipID set to null.
            // Sections are batched per parent album.
            if (albumsModifiedIds.Count > 0)
            {
                LocalAlbum albumModified = Factory.Create<LocalAlbum>();
                this.UpdateAlbums(albumsModifiedIds.ToArray(), albumModified,
                    new ObjectChange("SlideshowAudioClipID", null));
            }
            if (sectionsModifieds.KeyCount > 0)
            {
                LocalSection sectionModified = Factory.Create<LocalSection>();
                foreach (long albumId in sectionsModifieds.Keys)
                {
                    this.UpdateSections(albumId, sectionsModifieds[albumId].ToArray(),
                        sectionModified, new ObjectChange("SlideshowAudioClipID", null));
                }
            }

            foreach (LocalAudioClip clip in clips)
            {
                // Reset account to default audio clip if account-wide slideshow dependency is removed
                if (localRoot.AccountInfo.SlideshowAudioClipID == clip.UniqueID && localRoot.AccountInfo.SlideshowAudioClipID != null)
                {
                    using (UpdateContext accountUpdate = new UpdateContext(localRoot.AccountInfo))
                    {
                        // The account falls back to the configured default clip, translated into a
                        // local id. Only real changes are recorded for the background update.
                        localRoot.AccountInfo.SlideshowAudioClipID = localRoot.TranslateAudioClipID(CFG.DefaultAudioClipID);

                        if (accountUpdate.Changes.Count > 0)
                            args.AccountInfoChanges = accountUpdate.Changes.ToArray();
                    }
                    // The account holds a single reference, so the search stops after the first
                    // match.
                    break;
                }
            }

            foreach (LocalAudioClip clip in clips)
            {
				// Remove from local root
                localRoot.AudioClips.Remove(clip);

				// Remove from cache proxies
				clip.RemoveFromMemoryCache();

                // Ids and sizes are captured here because the clip objects have just left the
                // memory cache.
                args.DeadClips.Add(clip.UniqueID);
                args.DeadSizes.Add(clip.FileSize);
            }

            EnqueueBackgroundTask(new OperationBackgroundTask(RemoveAudioClipsBackgroundTask), args);

            return CacheResult.Success;
        }

        CacheResult RemoveAudioClipsBackgroundTask(object[] parameters)
        {
            RemoveAudioClipsParams args = (RemoveAudioClipsParams)parameters[0];

            using (DataConnection connection = DataConnection.FromThreadContext(_dataCache))
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    if (args.AccountInfoChanges != null)
                        _dataCache.UpdateObject<ServiceUserAccountInfo>(connection, UserID, args.AccountInfoChanges);

                    // Each removed clip queues its own server operation before its local row is
                    // deleted. A failed enqueue rolls back every deletion and the account change.
                    for (int i = 0; i < args.DeadClips.Count; i++)
                    {
                        long clipId = args.DeadClips[i];

                        Operation op = RemoveAudioClipImpl.Create(_dataCache, clipId);

                        bool success = _workQueue.Enqueue(connection, op);
                        if (!success)
                            throw new ApplicationException("Unable to enqueue operation " + op.ToString());

                        _dataCache.RemoveObject<LocalAudioClip>(connection, clipId);
                    }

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
    }
}
