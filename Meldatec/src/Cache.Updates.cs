/*
 * Applies user edits, additions and removals to albums, sections, images and audio clips in two
 * phases. Public methods first change the in-memory objects on the calling thread and record the
 * changes through UpdateContext. They then pass the changes to EnqueueBackgroundTask, whose
 * handlers write to the data cache over a DataConnection and put a matching Operation on
 * _workQueue, rolling back and rethrowing if the queue refuses it. Hiding or removing images also
 * clears any featured-image or lead-image reference to them through UpdateAllOnRemoveImages.
 * ActionsToLog and AutoLevelImage convert image transforms into media-service log entries and
 * transform calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.Collections;
using Meldatec.Diagnostics;
using Meldatec.Imaging;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Operations;
using Meldatec.Utilities;
using MeldatecUtilities;
using MediaServiceWebReference = Meldatec.MediaService;

namespace Meldatec
{
    public partial class Cache : IDisposable, ISink
    {
        #region Utility

        /// <summary>
        /// Drops every reference to the given image ids from the root's featured images and, unless
        /// skipped, from the album's and section's lead image. The section check sits inside the
        /// album branch, so skipAlbum = true skips both. If the album or section cannot be found,
        /// the method returns early and leaves the later checks undone.
        /// </summary>
        private void UpdateAllOnRemoveImages(bool skipAlbum, bool skipSection, long albumId, long sectionId, params long[] imageIds)
        {
            // With no ids there is nothing to match, and the single-id path below reads
            // imageIds[0], so it must not run on an empty array.
            if (imageIds.Length == 0)
            {
                return;
            }

            LocalRoot root = GetLocalRoot();
            if (root == null)
            {
                return;
            }

            // Stays null for a single id. Each test below then compares that one id directly
            // instead of building a lookup list.
            FastLookupList<long> uniqueIds = null;

            if (imageIds.Length > 1)
            {
                uniqueIds = new FastLookupList<long>(imageIds);
            }

            List<LocalFeaturedImage> removed = new List<LocalFeaturedImage>();

            foreach (LocalFeaturedImage item in root.FeaturedImages)
            {
                bool match = false;

                if (uniqueIds == null)
                {
                    // Featured images are matched on LocalID, while lead images further down are
                    // matched on UniqueID. An item whose LocalID is null never matches.
                    if (item.LocalID == imageIds[0] && item.LocalID != null)
                    {
                        match = true;
                    }
                }
                else
                {
                    match = item.LocalID != null && uniqueIds.Contains(item.LocalID.Value);
                }

                if (match)
                {
                    removed.Add(item);

                    root.FeaturedImages.Remove(item);
                }
            }

            if (removed.Count > 0)
            {
                // Passes both the featured images that remain and the ones just taken out, so
                // RemoveFeaturedImages sees the whole split.
                RemoveFeaturedImages(root.FeaturedImages.ToArray(), removed.ToArray());
            }

            if (!skipAlbum)
            {
                // If the album is not found, the method returns here, so the section lead image is
                // never checked either.
                LocalAlbum album = root.GetAlbum(albumId);
                if (album == null)
                {
                    return;
                }

                if (album.LeadImage != null)
                {
                    if (album.LeadImage.UniqueID != null)
                    {
                        bool remove = false;

                        if (uniqueIds != null)
                        {
                            remove = uniqueIds.Contains(album.LeadImage.UniqueID.Value);
                        }
                        else
                        {
                            remove = (album.LeadImage.UniqueID == imageIds[0] && album.LeadImage.UniqueID != null);
                        }

                        if (remove)
                        {
                            ObjectChange[] albumChanges = null;
                            // UpdateContext records the property changes made while it is open.
                            // Clearing LeadImage inside it yields the change list that UpdateAlbum
                            // persists and queues.
                            using (UpdateContext context = new UpdateContext(album))
                            {
                                album.LeadImage = null;
                                albumChanges = context.Changes.ToArray();
                            }

                            UpdateAlbum(album, albumChanges);
                        }
                    }
                }

                if (!skipSection)
                {
                    // The section is looked up through the album's indexer, so it is only reached
                    // when the album itself was found.
                    LocalSection section = album[sectionId];
                    if (section == null)
                    {
                        return;
                    }

                    if (section.LeadImage != null)
                    {
                        if (section.LeadImage.UniqueID != null)
                        {
                            bool remove = false;

                            if (uniqueIds != null)
                            {
                                remove = uniqueIds.Contains(section.LeadImage.UniqueID.Value);
                            }
                            else
                            {
                                remove = (section.LeadImage.UniqueID == imageIds[0] && section.LeadImage.UniqueID != null);
                            }

                            if (remove)
                            {
                                ObjectChange[] sectionChanges = null;
                                // Same pattern as the album: clearing the lead image inside the
                                // context captures the change for UpdateSection.
                                using (UpdateContext context = new UpdateContext(section))
                                {
                                    section.LeadImage = null;
                                    sectionChanges = context.Changes.ToArray();
                                }

                                UpdateSection(section, sectionChanges);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Data Manipulation

        #region UpdateLocal

        /// <summary>
        /// Shared path for every Update* method. It queues UpdateLocalCoreBackgroundTask with a
        /// delegate that closes over T, so the handler can call UpdateObject&lt;T&gt; without being
        /// generic. It returns Success at once, so the result says nothing about whether the
        /// background write or enqueue later succeeds.
        /// </summary>
        private CacheResult UpdateLocalCore<T, V>(Operation operation, long[] uniqueIds, T value, ObjectChange[] changes)
            where T : LocalObject
            where V : OperationImpl
        {
            EnqueueBackgroundTask(UpdateLocalCoreBackgroundTask, operation, uniqueIds, changes, typeof(T), new UpdateObjectDelegate(delegate(DataConnection dc, long uniqueId, ObjectChange[] itemChanges)
            {
                _dataCache.UpdateObject<T>(dc, uniqueId, itemChanges);
            }));

            return CacheResult.Success;
        }

        /// <summary>
        /// The parameter indices must match the argument order given in UpdateLocalCore: operation,
        /// ids, changes, type, delegate. The same change list is applied to every id, for example
        /// three album ids with one Name change give three UpdateObject calls.
        /// </summary>
        private CacheResult UpdateLocalCoreBackgroundTask(object[] parameters)
        {
            Operation operation = parameters[0] as Operation;
            long[] uniqueIds = parameters[1] as long[];
            ObjectChange[] changes = parameters[2] as ObjectChange[];
            Type valueType = parameters[3] as Type;
            UpdateObjectDelegate updateObject = parameters[4] as UpdateObjectDelegate;

            // The per-object updates run on their own connection with no transaction. A rollback
            // in the block below therefore does not undo them.
            using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
            {
                foreach (long uniqueId in uniqueIds)
                {
                    updateObject(dc, uniqueId, changes);
                }
            }

            using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
            {
                using (IDbTransaction transaction = dc.BeginTransaction())
                {
                    try
                    {
                        // Enqueueing the operation is the only step inside this transaction. A
                        // refused enqueue becomes an exception, so the caller of the background
                        // task sees the failure.
                        bool enqueued = _workQueue.Enqueue(dc, operation);
                        if (!enqueued)
                        {
                            throw new ApplicationException("Unable to enqueue operation " + operation.ToString());
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }

            return CacheResult.Success;
        }

        /// <summary>
        /// Lets the background task stay non-generic while still calling the typed
        /// UpdateObject&lt;T&gt; chosen at enqueue time.
        /// </summary>
        private delegate void UpdateObjectDelegate(DataConnection dc, long uniqueId, ObjectChange[] itemChanges);

        /// <summary>
        /// An empty change list returns Success without queuing anything. Otherwise the queued
        /// operation carries only the fields named in the changes, as extracted by GetChangeFields.
        /// </summary>
        public CacheResult UpdateAlbum(LocalAlbum value, ObjectChange[] changes)
        {
            if (changes.Length == 0)
            {
                return CacheResult.Success;
            }

            Operation operation = UpdateAlbumsImpl.Create(_dataCache, new long[]{value.UniqueID}, value, BaseObject.GetChangeFields<LocalAlbum>(changes));
            CacheResult result = UpdateLocalCore<LocalAlbum, UpdateAlbumsImpl>(operation, new long[] { value.UniqueID }, value, changes);

            // Gathers the changed property names so that the four checks below are lookups.
            FastLookupList<string> list = new FastLookupList<string>(changes.Length);
            foreach (ObjectChange change in changes)
            {
                list.Add(change.Property);
            }

            // Only changes to the start date, end date, name or album type re-sort the root's
            // album list. A change to, say, a description leaves the order as it is.
            bool resort = list.Contains("StartDate") || list.Contains("EndDate") || list.Contains("Name") || list.Contains("AlbumType");
            if (resort)
            {
                LocalRoot localRoot = GetLocalRoot();
                localRoot.SortAlbums();
            }

            return result;
        }

        /// <summary>
        /// Batch form: the template holds the new values for every id in albumIds. Unlike
        /// UpdateAlbum it never re-sorts the album list.
        /// </summary>
        public CacheResult UpdateAlbums(long[] albumIds, LocalAlbum template, params ObjectChange[] changes)
        {
            if (albumIds.Length == 0)
            {
                return CacheResult.Success;
            }

            if (changes.Length == 0)
            {
                return CacheResult.Success;
            }

            Operation operation = UpdateAlbumsImpl.Create(_dataCache, albumIds, template, BaseObject.GetChangeFields<LocalAlbum>(changes));
            return UpdateLocalCore<LocalAlbum, UpdateAlbumsImpl>(operation, albumIds, template, changes);
        }

        public CacheResult UpdateSection(LocalSection value, ObjectChange[] changes)
        {
            if (changes.Length == 0)
            {
                return CacheResult.Success;
            }

            // The section operation also needs the parent album id, which is taken from the
            // section itself.
            Operation operation = UpdateSectionsImpl.Create(_dataCache, value.AlbumID, new long[]{value.UniqueID}, value, BaseObject.GetChangeFields<LocalSection>(changes));
            return UpdateLocalCore<LocalSection, UpdateSectionsImpl>(operation, new long[] { value.UniqueID }, value, changes);
        }

        public CacheResult UpdateSections(long albumId, long[] sectionIds, LocalSection template, params ObjectChange[] changes)
        {
            if (sectionIds.Length == 0)
            {
                return CacheResult.Success;
            }

            if (changes.Length == 0)
            {
                return CacheResult.Success;
            }

            Operation operation = UpdateSectionsImpl.Create(_dataCache, albumId, sectionIds, template, BaseObject.GetChangeFields<LocalSection>(changes));
            return UpdateLocalCore<LocalSection, UpdateSectionsImpl>(operation, sectionIds, template, changes);
        }

        /// <summary>
        /// Scans the changes for the first "Hide" entry. Its NewValue is cast to bool, so any other
        /// value type there throws. Only hiding (true) clears featured and lead references before
        /// the update is queued; unhiding does nothing extra.
        /// </summary>
        public CacheResult UpdateImage(LocalImage value, params ObjectChange[] changes)
        {
            if (changes.Length == 0)
            {
                return CacheResult.Success;
            }

            bool hide = false;
            foreach (ObjectChange change in changes)
            {
                if (change.Property == "Hide")
                {
                    hide = (bool)change.NewValue;
                    break;
                }
            }

            if (hide)
            {
                // Runs before the update is queued, so the album and section lead-image changes it
                // makes are queued ahead of the image's own update.
                UpdateAllOnRemoveImages(false, false, value.AlbumID, value.SectionID, value.UniqueID);
            }

            Operation operation = UpdateImagesImpl.Create(_dataCache, value.AlbumID, value.SectionID, new long[]{value.UniqueID}, value, BaseObject.GetChangeFields<LocalImage>(changes));
            return UpdateLocalCore<LocalImage, UpdateImagesImpl>(operation, new long[] { value.UniqueID }, value, changes);
        }

        /// <summary>
        /// Batch form of UpdateImage. The album and section ids come from the caller rather than
        /// from each image, so all imageIds are assumed to share them when hidden references are
        /// cleared.
        /// </summary>
        public CacheResult UpdateImages(long albumId, long sectionId, long[] imageIds, LocalImage template, ObjectChange[] changes)
        {
            if (imageIds.Length == 0)
            {
                return CacheResult.Success;
            }

            if (changes.Length == 0)
            {
                return CacheResult.Success;
            }

            bool hide = false;
            foreach (ObjectChange change in changes)
            {
                if (change.Property == "Hide")
                {
                    hide = (bool)change.NewValue;
                    break;
                }
            }

            if (hide)
            {
                UpdateAllOnRemoveImages(false, false, albumId, sectionId, imageIds);
            }

            Operation operation = UpdateImagesImpl.Create(_dataCache, albumId, sectionId, imageIds, template, BaseObject.GetChangeFields<LocalImage>(changes));
            return UpdateLocalCore<LocalImage, UpdateImagesImpl>(operation, imageIds, template, changes);
        }

        /// <summary>
        /// Audio clips follow the plain update path, with no hide handling or re-sorting.
        /// </summary>
        public CacheResult UpdateAudioClip(LocalAudioClip value, ObjectChange[] changes)
        {
            if (changes.Length == 0)
            {
                return CacheResult.Success;
            }

            Operation operation = UpdateAudioClipsImpl.Create(_dataCache, new long[]{value.UniqueID}, value, BaseObject.GetChangeFields<LocalAudioClip>(changes));
            return UpdateLocalCore<LocalAudioClip, UpdateAudioClipsImpl>(operation, new long[] { value.UniqueID }, value, changes);
        }

        public CacheResult UpdateAudioClips(long[] clipIds, LocalAudioClip template, ObjectChange[] changes)
        {
            if (clipIds.Length == 0)
            {
                return CacheResult.Success;
            }

            if (changes.Length == 0)
            {
                return CacheResult.Success;
            }

            Operation operation = UpdateAudioClipsImpl.Create(_dataCache, clipIds, template, BaseObject.GetChangeFields<LocalAudioClip>(changes));
            return UpdateLocalCore<LocalAudioClip, UpdateAudioClipsImpl>(operation, clipIds, template, changes);
        }

        #endregion

        #region AddImages

        /// <summary>
        /// Adds entries to a section in chunks of at most five, each queued as its own
        /// AddImagesBackgroundTask. For example, 12 entries give chunks of 5, 5 and 2. Ids,
        /// memory-cache entries and the section's order and size are set on the calling thread so
        /// the images show at once. After the chunks, one import barrier carrying all new ids is
        /// queued.
        /// </summary>
        public CacheResult AddImages(LocalAlbum album, LocalSection section, int? targetOrdinal, List<AddImageEntry> entries)
        {
            List<long> imageIds = new List<long>();
            
            // With no target ordinal the images are appended; otherwise they are inserted from
            // targetOrdinal onward. For example, targetOrdinal 3 and 7 entries fill positions 3–7
            // in the first chunk (baseOrdinal ends at 8) and 8–9 in the second.
            int baseOrdinal = targetOrdinal ?? section.Images.Count;
            int entryPos = 0;
            int remaining = entries.Count;
            while (remaining > 0)
            {
                int chunkSize = Math.Min(remaining, 5);
                remaining -= chunkSize;

                List<long> ids = new List<long>(chunkSize);
                List<AddImageEntry> chunk = new List<AddImageEntry>(chunkSize);
                // Totals the chunk's original file sizes. It is added to the section's LocalSize
                // here and sent as the operation's space delta in the background task.
                long newSize = 0;
                for (int i = entryPos; i < entryPos + chunkSize; i++)
                {
                    AddImageEntry entry = entries[i];
                    LocalImage image = entry.Image;

                    newSize += image.OriginalFileSize;

                    // Ids are allocated here rather than in the background task, so the EXIF
                    // record, memory cache, order string and barrier can all refer to the image
                    // before it is stored.
                    image.UniqueID = this.AllocateID();
                    image.AlbumID = section.AlbumID;
                    image.SectionID = section.UniqueID;
                    image.ChildFillDepth = 1;
                    image.PendingImport = true;
                    
                    if (entry.Exif != null)
                    {
                        entry.Exif.ImageID = image.UniqueID;
                    }

                    //explicit add mem cache for instant display
                    _dataCache.InsertIntoMemoryCache<LocalImage>(entry.Image.UniqueID, entry.Image);
                    if (entry.Exif != null)
                    {
                        _dataCache.InsertIntoMemoryCache<LocalImageExif>(entry.Image.UniqueID, entry.Exif);
                    }

                    // Each image gets exactly one freshly allocated rendition id.
                    entry.RenditionIDs = new long[1] { this.AllocateID() };

                    ids.Add(image.UniqueID);

                    if (targetOrdinal == null)
                    {
                        section.Images.Add(entry.Image);
                    }
                    else
                    {
                        section.Images.Insert(baseOrdinal, entry.Image);
                        baseOrdinal++;
                    }

                    chunk.Add(entry);

                    imageIds.Add(image.UniqueID);
                }

                ObjectChange[] changes = null;
                // A separate context per chunk, so each background task carries only its own
                // chunk's order and size changes for the section.
                using (UpdateContext context = new UpdateContext(section))
                {
                    if (targetOrdinal == null)
                    {
                        section.LocalOrder = StringOrdinal.AppendTo(section.LocalOrder, ids.ToArray());
                    }
                    else
                    {
                        // baseOrdinal is already past this chunk, so each chunk follows the one before.
                        section.LocalOrder = StringOrdinal.InsertAt(section.LocalOrder, baseOrdinal - ids.Count, ids.ToArray());
                    }
                    
                    section.LocalSize += newSize;

                    changes = context.Changes.ToArray();
                }

                // chunk is a new list on each pass, so later passes never change what an earlier
                // task receives.
                EnqueueBackgroundTask(AddImagesBackgroundTask, section, changes, chunk);
                entryPos += chunkSize;
            }

            // Queued after every chunk task, with the ids from all chunks collected in imageIds.
            EnqueueBackgroundTask(ImportBarrierBackgroundTask, album.UniqueID, imageIds.ToArray());

            // Uses the final LocalOrder after all chunks, then invalidates the album and
            // recomputes its dates. The result of RedateAlbum becomes the method's result.
            ReorderImages(section, section.LocalOrder, true);
            album.Invalidate();

            CacheResult result = this.RedateAlbum(album);

            return result;
        }

        /// <summary>
        /// Stores one chunk in a single transaction: each image and any EXIF record, the section's
        /// recorded changes, and an AddImagesImpl operation whose SpaceDelta is the chunk's total
        /// original size. Images are handed to the Importer only after the commit, so a failed
        /// chunk queues no imports.
        /// </summary>
        private CacheResult AddImagesBackgroundTask(object[] parameters)
        {
            LocalSection parent = parameters[0] as LocalSection;
            ObjectChange[] parentChanges = parameters[1] as ObjectChange[];
            List<AddImageEntry> entries = parameters[2] as List<AddImageEntry>;

            using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
            {
                using (IDbTransaction transaction = dc.BeginTransaction())
                {
                    try
                    {
                        long newSize = 0;
                        List<LocalImage> images = new List<LocalImage>(entries.Count);
                        List<LocalImageExif> exifs = new List<LocalImageExif>(entries.Count);
                        foreach (AddImageEntry entry in entries)
                        {
                            newSize += entry.Image.OriginalFileSize;
                            images.Add(entry.Image);
                            // exifs gets an entry for every image, null where there is no EXIF
                            // record, so it keeps the same length and order as images.
                            exifs.Add(entry.Exif);

                            _dataCache.AddObject<LocalImage>(dc, entry.Image);

                            if (entry.Exif != null)
                            {
                                _dataCache.AddObject<LocalImageExif>(dc, entry.Exif);
                            }
                        }

                        _dataCache.UpdateObject<LocalSection>(dc, parent.UniqueID, parentChanges);

                        Operation operation = AddImagesImpl.Create(_dataCache, parent.AlbumID, parent.UniqueID, images.ToArray(), exifs.ToArray());
                        operation.SpaceDelta = newSize;
                        
                        bool enqueued = _workQueue.Enqueue(dc, operation);
                        if (!enqueued)
                        {
                            throw new ApplicationException("Unable to enqueue operation " + operation.ToString());
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }

            foreach (AddImageEntry entry in entries)
            {
                // Runs outside the transaction and only after it committed. An exception above
                // skips it entirely.
                this.Importer.Enqueue(entry.Image.UniqueID);
            }

            return CacheResult.Success;
        }

        /// <summary>
        /// Puts one ImportBarrierImpl for the album and all ids of the add on the work queue, in
        /// its own transaction.
        /// </summary>
        private CacheResult ImportBarrierBackgroundTask(object[] parameters)
        {
            long albumId = (long) parameters[0];
            long[] imageIds = parameters[1] as long[];

            using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
            {
                using (IDbTransaction transaction = dc.BeginTransaction())
                {
                    try
                    {
                        Operation operation = ImportBarrierImpl.Create(_dataCache, albumId, imageIds);

                        bool enqueued = _workQueue.Enqueue(dc, operation);
                        if (!enqueued)
                        {
                            throw new ApplicationException("Unable to enqueue operation " + operation.ToString());
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }

            return CacheResult.Success;
        }

        #endregion

        #region RemoveImages

        /// <summary>
        /// Takes images off a section and either moves them into the recycle bin's first section or
        /// leaves them for purging, then queues the persistent work. Null or empty input returns
        /// Success. A missing root or recycle album returns CoherenceViolation. By the time the
        /// recycle album is checked, the images are already removed from section.Images in memory.
        /// </summary>
        public CacheResult RemoveImages(LocalSection section, LocalImage[] images, DeleteMode deleteMode)
        {
            if (images == null || images.Length == 0)
            {
                return CacheResult.Success;
            }

            LocalRoot root = GetLocalRoot();
            if (root == null)
            {
                return CacheResult.CoherenceViolation;
            }

            foreach (LocalImage image in images)
            {
                section.Images.Remove(image);
            }

            LocalAlbum recycleBin = root.RecycleAlbum;
            if (recycleBin == null)
            {
                return CacheResult.CoherenceViolation;
            }

            // The recycle album is assumed to have at least one section; its first one receives
            // trashed images.
            LocalSection recycleBinSection = recycleBin.Sections[0];

            ObjectChange[] recycleBinChanges = null;

            // Holds every removed id whatever the mode. It serves as the order to strip from the
            // source section, the ids for clearing lead and featured references, and the ids of
            // the remove operation.
            List<long> recycleBinOrder = new List<long>(images.Length);
            Dictionary<long, ObjectChange[]> imageChanges = new Dictionary<long, ObjectChange[]>(images.Length);
            long purgedSpace = 0;
            long newSize = 0;
            using (UpdateContext context = new UpdateContext(recycleBinSection))
            {
                foreach (LocalImage image in images)
                {
                    recycleBinOrder.Add(image.UniqueID);

                    switch (deleteMode)
                    {
                        // When the recycle bin is present, the image is re-parented into it and
                        // stamped with a UTC deletion time, and its changes are kept per id. When
                        // the bin is absent, the image is only counted in purgedSpace and dropped
                        // from the memory cache, and no image changes are recorded.
                        case DeleteMode.ToTrash:
                            {
                                if (recycleBin.IsPresent)
                                {
                                    using (UpdateContext imageContext = new UpdateContext(image))
                                    {
                                        image.AlbumID = recycleBin.UniqueID;
                                        image.SectionID = recycleBinSection.UniqueID;
                                        image.DeletedDate = DateTime.UtcNow;

                                        imageChanges[image.UniqueID] = imageContext.Changes.ToArray();
                                    }

                                    recycleBinSection.Images.Add(image);
                                }
                                else
                                {
                                    purgedSpace += image.OriginalFileSize;
                                    image.RemoveFromMemoryCache();
                                }

                                break;
                            }

                        // A purge makes no per-image change here; the image is only taken off
                        // the section (the background task removes it).
                        case DeleteMode.ToPurgatory:
                            {
                                break;
                            }
                    }

                    // Counts every image in both modes, because all of them leave the source
                    // section's size.
                    newSize += image.OriginalFileSize;
                }

                // Only a real move into a present bin updates the bin section's order and size.
                // For example, three trashed images of 2, 3 and 5 bytes add 10 to its LocalSize.
                if (deleteMode == DeleteMode.ToTrash && recycleBin.IsPresent)
                {
                    recycleBinSection.LocalOrder = StringOrdinal.AppendTo(recycleBinSection.LocalOrder, recycleBinOrder.ToArray());
                    recycleBinSection.LocalSize += newSize;

                    // Left null when nothing was moved into the bin, which tells the background
                    // task that the recycle was skipped.
                    recycleBinChanges = context.Changes.ToArray();
                }
            }

            ObjectChange[] sectionChanges = null;
            using (UpdateContext context = new UpdateContext(section))
            {
                // The same ids and total size come off the source section, whichever mode was
                // used.
                section.LocalOrder = StringOrdinal.RemoveFrom(section.LocalOrder, recycleBinOrder.ToArray());
                section.LocalSize -= newSize;
                sectionChanges = context.Changes.ToArray();
            }

            // Clears featured-image and lead-image references for every removed id, in this
            // section and its album.
            UpdateAllOnRemoveImages(false, false, section.AlbumID, section.UniqueID, recycleBinOrder.ToArray());

            // The argument order must match the indices read in RemoveImagesBackgroundTask, 0
            // through 8.
            EnqueueBackgroundTask(RemoveImagesBackgroundTask, section, sectionChanges, 
                recycleBinSection.UniqueID, recycleBinChanges, imageChanges,
                images, recycleBinOrder.ToArray(), deleteMode, purgedSpace);

            // The album is only invalidated if it can be fetched; the section's album id is then
            // re-dated either way.
            LocalAlbum album = DataCache.GetObject<LocalAlbum>(section.AlbumID, 3);
            if (album != null)
            {
                album.Invalidate();
            }

            CacheResult dateResult = this.RedateAlbum(section.AlbumID);

            return CacheResult.Success;
        }

        /// <summary>
        /// In one transaction, writes the source section's changes, the bin section's changes when
        /// there are any, and each moved image's changes. It then enqueues a RemoveImagesImpl. Its
        /// last argument is true when recycleBinChanges is null, which happens in purge mode or
        /// when no bin was present.
        /// </summary>
        private CacheResult RemoveImagesBackgroundTask(object[] parameters)
        {
            LocalSection parent = parameters[0] as LocalSection;
            ObjectChange[] parentChanges = parameters[1] as ObjectChange[];

            long recycleBinSectionId = (long)parameters[2];
            ObjectChange[] recycleBinChanges = parameters[3] as ObjectChange[];
            Dictionary<long, ObjectChange[]> imageChanges = parameters[4] as Dictionary<long, ObjectChange[]>;
            
            LocalImage[] images = parameters[5] as LocalImage[];
            long[] imageIds = parameters[6] as long[];
            DeleteMode deleteMode = (DeleteMode)parameters[7];
            long purgedSpace = (long)parameters[8];

            using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
            {
                using (IDbTransaction transaction = dc.BeginTransaction())
                {
                    try
                    {
                        _dataCache.UpdateObject<LocalSection>(dc, parent.UniqueID, parentChanges);

                        if (recycleBinChanges != null)
                        {
                            _dataCache.UpdateObject<LocalSection>(dc, recycleBinSectionId, recycleBinChanges);
                        }

                        foreach (KeyValuePair<long, ObjectChange[]> entry in imageChanges)
                        {
                            _dataCache.UpdateObject<LocalImage>(dc, entry.Key, entry.Value);
                        }

                        Operation operation = RemoveImagesImpl.Create(_dataCache, parent.AlbumID, parent.UniqueID, imageIds, deleteMode, recycleBinChanges == null);
                        // Only purge mode gets a space delta, the negative of the purgedSpace
                        // passed in.
                        if (deleteMode == DeleteMode.ToPurgatory)
                        {
                            operation.SpaceDelta = -purgedSpace;
                        }

                        bool enqueued = _workQueue.Enqueue(dc, operation);
                        if (!enqueued)
                        {
                            throw new ApplicationException("Unable to enqueue operation " + operation.ToString());
                        }

                        // Images that were not moved into a bin lose their pending full-size work
                        // and their local record, inside the same transaction as the operation.
                        if (deleteMode == DeleteMode.ToPurgatory || recycleBinChanges == null)
                        {
                            foreach (LocalImage image in images)
                            {
                                this.FullSizeQueue.Abort(image.UniqueID);
                                _dataCache.RemoveObject<LocalImage>(dc, image.UniqueID);
                            }
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }

            return CacheResult.Success;
        }

        #endregion


        /// <summary>
        /// Builds one TransformLog per action. It copies the type, parameter and original size, and
        /// copies crop fields only for a non-empty rectangle. The (int) casts drop any fraction, so
        /// a width of 1023.7 is logged as 1023.
        /// </summary>
        private MediaServiceWebReference.TransformLog[] ActionsToLog(TransformAction[] actions)
        {
            List<MediaServiceWebReference.TransformLog> localLog = new List<MediaServiceWebReference.TransformLog>(actions.Length);

            foreach (TransformAction action in actions)
            {
                MediaServiceWebReference.TransformLog logEntry = new TransformLog();
                logEntry.transform_type = action.TransformType;
                logEntry.parameter = action.Parameter;
                logEntry.orig_width = (int)action.ImageSize.Width;
                logEntry.orig_height = (int)action.ImageSize.Height;

                if (!action.Rectangle.IsEmpty)
                {
                    logEntry.crop_location_x = (int)action.Rectangle.X;
                    logEntry.crop_location_y = (int)action.Rectangle.Y;
                    logEntry.crop_width = (int)action.Rectangle.Width;
                    logEntry.crop_height = (int)action.Rectangle.Height;
                }

                // For a flip/rotate action the crop location fields are overwritten with Parameter
                // and Parameter2, even when a crop rectangle was copied just above.
                if (action.TransformType == Meldatec.MediaService.TransformType.FLIP_ROTATE)
                {
                    logEntry.crop_location_x = action.Parameter;
                    logEntry.crop_location_y = action.Parameter2;
                }

                localLog.Add(logEntry);
            }

            return localLog.ToArray();
        }

        #region Autolevel
        /// <summary>
        /// Videos return Success with no transform queued. Other images get a single AUTO_LEVEL
        /// action through TransformImage, and the isMassOperation flag is passed along unchanged.
        /// </summary>
        public CacheResult AutoLevelImage(LocalImage image, bool isMassOperation)
        {
            if (image.IsVideo)
            {
                return CacheResult.Success;
            }

            TransformAction action = new TransformAction(TransformType.AUTO_LEVEL);

            CacheResult result = TransformImage(image, isMassOperation, new TransformAction[] { action });
            return result;
        }

        #endregion

        #endregion
    }
}
