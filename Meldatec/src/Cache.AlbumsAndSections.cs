/*
 * Applies album and section edits to the `Cache` in two phases. Each public method first changes
 * the in-memory objects inside an `UpdateContext`, copies the recorded `ObjectChange` entries to
 * arrays, and adjusts memory-cache entries. It then passes that state to `EnqueueBackgroundTask`
 * as a positional `object[]`. The matching private background task casts the array back by index.
 * It opens a `DataConnection` and a transaction, writes the changes through `_dataCache`, enqueues
 * an `Operation` on `_workQueue` and commits, or rolls back and rethrows on any failure. The order
 * of elements in each parameter array must match the casts in its task, and purgatory deletions
 * alone delete database rows and set a negative `SpaceDelta`.
 */
using System;
using System.Collections.Generic;
using Meldatec.Backend;
using Meldatec.Collections;
using Meldatec.Operations;
using Meldatec.Backend.Queues;
using Meldatec.ObjectModel;
using Meldatec.Utilities;
using MeldatecUtilities;
using System.Data;
using System.IO;

namespace Meldatec
{
    public partial class Cache : IDisposable, Meldatec.Utilities.ISink
    {
        #region remove album
        /// <summary>
        /// Marks the album deleted in memory, then queues the database work. If no local root
        /// exists it returns `CoherenceViolation` before anything is changed. `ToRecycleBin` turns
        /// the album into `AllPhotosAlbum`, and every other mode turns it into `PurgatoryAlbum`.
        /// Only purgatory mode detaches the album and its sections from the root and memory cache.
        /// </summary>
        public CacheResult RemoveAlbum(LocalAlbum album, DeleteMode deleteMode)
        {
            // Check for missing data (cache coherence violation)
            LocalRoot localRoot = GetLocalRoot();
            if (localRoot == null)
                return CacheResult.CoherenceViolation;

            // Move album to purgatory
            ObjectChange[] changes = null;
            // Only assignments made inside this block land in `changes`. The array is copied
            // before the context is disposed, so the background task receives exactly these edits.
            using (UpdateContext ctx = new UpdateContext(album))
            {
                album.AlbumType = (deleteMode == DeleteMode.ToRecycleBin ? Meldatec.MediaService.AlbumType.AllPhotosAlbum : Meldatec.MediaService.AlbumType.PurgatoryAlbum);
                album.InFamilyGroup = false;
                album.InFriendsGroup = false;
                album.InPublicGroup = false;
                // Group membership is cleared completely: the three flags are false and the extra
                // group list becomes an empty array, not null.
                album.Groups = new long[0];
                album.DeletedDate = DateTime.UtcNow;
                changes = ctx.Changes.ToArray();
            }

            List<long> removedSectionIDs = new List<long>();
            List<long> removedImageIDs = new List<long>();
            // Maps each removed section ID to the image IDs taken from it. Entries exist only for
            // sections of a present album, which is why the lookup below can come back null.
            DictionaryList<long, long> removedImageIDsBySection = new DictionaryList<long, long>();
            long freedSpace = 0;
            // In recycle-bin mode the lists stay empty and `freedSpace` stays 0, so the background
            // task deletes no rows and sets no `SpaceDelta`.
            if (deleteMode == DeleteMode.ToPurgatory)
            {
                // All sections from now-removed album enter free space computation
                localRoot.Albums.Remove(album);
                foreach (LocalSection section in album.Sections)
                {
                    removedSectionIDs.Add(section.UniqueID);
                    // A present album has its images loaded, so freed space is the sum of the
                    // original file sizes and each image is evicted. Otherwise the section's
                    // `BackupSize` stands in for its images and no image IDs are collected for it.
                    if (album.IsPresent)
                    {
                        // Marks where this section's IDs begin in the flat list. If earlier
                        // sections added 3 IDs and this one adds 2, `firstImageIndex` is 3 and
                        // `GetRange(3, 2)` picks only this section's IDs.
                        int firstImageIndex = removedImageIDs.Count;
                        foreach (LocalImage image in section.Images)
                        {
                            freedSpace += image.OriginalFileSize;
                            removedImageIDs.Add(image.UniqueID);
                            image.RemoveFromMemoryCache();
                        }
                        removedImageIDsBySection.Add(section.UniqueID, removedImageIDs.GetRange(firstImageIndex, removedImageIDs.Count - firstImageIndex).ToArray());
                    }
                    else
                    {
                        freedSpace += section.BackupSize;
                    }
                    // Every section of a purgatory-removed album is evicted from the memory cache,
                    // whether or not the album was present.
                    _dataCache.RemoveFromMemoryCache<LocalSection>(section.UniqueID);
                }
                _dataCache.RemoveFromMemoryCache<LocalAlbum>(album.UniqueID);
            }

            // Runs in both modes, so the root's order reflects the album's new `AlbumType` even
            // when the album stays in the root.
            localRoot.SortAlbums();

            // Update other objects in memory cache to reflect this change
            foreach (long sectionId in removedSectionIDs)
            {
                List<long> removedImageIDs2;
                // For sections of a non-present album no entry was stored, so `removedImageIDs2`
                // stays null and an empty array is passed instead.
                removedImageIDsBySection.TryGetValue(sectionId, out removedImageIDs2);
                UpdateAllOnRemoveImages(true, true, album.UniqueID, sectionId, removedImageIDs2 != null ? removedImageIDs2.ToArray() : new long[0]);
            }

            // Start background action
            EnqueueBackgroundTask(RemoveAlbumBackgroundTask,
                new object[] { album, deleteMode, changes, removedSectionIDs.ToArray(), removedImageIDs.ToArray(), freedSpace});
            return CacheResult.Success;
        }

        /// <summary>
        /// Unpacks the six values in the order `RemoveAlbum` packed them. The album row is updated
        /// first, then the remove operation is enqueued on the same connection. In purgatory mode
        /// the rows are then deleted in the order images, sections, album, all before the single
        /// commit.
        /// </summary>
        private CacheResult RemoveAlbumBackgroundTask(object[] parameters)
        {
            LocalAlbum album = (LocalAlbum)parameters[0];
            DeleteMode deleteMode = (DeleteMode)parameters[1];
            ObjectChange[] changes = (ObjectChange[])parameters[2];
            long[] removedSectionIDs = (long[])parameters[3];
            long[] removedImageIDs = (long[])parameters[4];
            long freedSpace = (long)parameters[5];

            using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
            using (IDbTransaction tx = dc.BeginTransaction())
            {
                try
                {
                    // Update in database
                    DataCache.UpdateObject<LocalAlbum>(dc, album, changes);

                    // Enqueue delete operation
                    Operation operation = RemoveAlbumImpl.Create(_dataCache, album.UniqueID, deleteMode,
                        changes, removedSectionIDs, removedImageIDs);
                    // The operation carries the freed bytes as a negative delta, so 5,000,000
                    // freed bytes give a `SpaceDelta` of -5,000,000. Recycle-bin removals leave it
                    // unset.
                    if (deleteMode == DeleteMode.ToPurgatory)
                        operation.SpaceDelta = -freedSpace;
                    // A refused enqueue is turned into an exception so the catch block rolls back
                    // the row changes already made on this connection.
                    if (!_workQueue.Enqueue(dc, operation))
                        throw new System.ApplicationException("Unable to enqueue operation " + operation);

                    // Update or remove objects in database
                    if (deleteMode == DeleteMode.ToPurgatory)
                    {
                        foreach (long imageID in removedImageIDs)
                        {
                            _dataCache.RemoveObject<LocalImage>(dc, imageID);
                        }
                        foreach (long sectionID in removedSectionIDs)
                        {
                            _dataCache.RemoveObject<LocalSection>(dc, sectionID);
                        }
                        _dataCache.RemoveObject<LocalAlbum>(dc, album.UniqueID);
                    }

                    // Commit
                    tx.Commit();
                }
                catch
                {
                    // Only database work is undone here. The in-memory changes made by
                    // `RemoveAlbum` before queuing stay as they are, and the exception propagates
                    // to whatever runs the background task.
                    tx.Rollback();
                    throw;
                }
            }

            return CacheResult.Success;
        }
        #endregion
        #region album groups
        /// <summary>
        /// Splits the requested group IDs into the three special-group flags plus a list of the
        /// other IDs. The special IDs come from the root's `UserGlobal` settings. It returns
        /// `CoherenceViolation` if there is no local root.
        /// </summary>
        public CacheResult UpdateAlbumGroups(LocalAlbum album, long[] newGroups)
        {
            // Check for missing data (cache coherence violation)
            LocalRoot localRoot = GetLocalRoot();
            if (localRoot == null)
                return CacheResult.CoherenceViolation;

            // Apply change to this album and related objects
            ObjectChange[] changes = null;
            using (UpdateContext ctx = new UpdateContext(album))
            {
                bool inFriendsGroup = false;
                bool inFamilyGroup = false;
                bool inPublicGroup = false;

                // Recompute three Boolean fields and Groups
                long friendsGroupID = localRoot.UserGlobal.FriendGroupID;
                long familyGroupID = localRoot.UserGlobal.FamilyGroupID;
                long publicGroupID = localRoot.UserGlobal.PublicGroupID;
                // Collects only the non-special IDs; the special ones are expressed by the flags
                // instead of being stored in `Groups`.
                List<long> newGroups2 = new List<long>(newGroups.Length);
                foreach (long groupID in newGroups)
                {
                    // The public group implies friends and family too. `{public}` sets all three
                    // flags and leaves `Groups` empty, while `{friends, 42}` sets only
                    // `InFriendsGroup` and stores `{42}`.
                    if (groupID == friendsGroupID)
                        inFriendsGroup = true;
                    else if (groupID == familyGroupID)
                        inFamilyGroup = true;
                    else if (groupID == publicGroupID)
                        inFamilyGroup = inFriendsGroup = inPublicGroup = true;
                    else
                        newGroups2.Add(groupID);
                }
                album.InFriendsGroup = inFriendsGroup;
                album.InFamilyGroup = inFamilyGroup;
                album.InPublicGroup = inPublicGroup;
                album.Groups = newGroups2.ToArray();

                changes = ctx.Changes.ToArray();
            }

            // When the context recorded no changes, nothing is queued, so an unchanged group
            // assignment costs no database write or operation.
            if (changes.Length == 0)
                return CacheResult.Success;

            // Start background action
            EnqueueBackgroundTask(UpdateAlbumGroupsBackgroundTask, new object[] { album, newGroups, changes });
            return CacheResult.Success;
        }

        /// <summary>
        /// Writes the album's recorded changes and enqueues the group-update operation with the
        /// full group list inside one transaction.
        /// </summary>
        private CacheResult UpdateAlbumGroupsBackgroundTask(object[] parameters)
        {
            LocalAlbum album = (LocalAlbum)parameters[0];
            long[] newGroups = (long[])parameters[1];
            ObjectChange[] changes = (ObjectChange[])parameters[2];

            using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
            using (IDbTransaction tx = dc.BeginTransaction())
            {
                try
                {
                    // Update this album in database
                    _dataCache.UpdateObject<LocalAlbum>(dc, album, changes);

                    // Enqueue update operation
                    Operation operation = UpdateAlbumGroupsImpl.Create(_dataCache, album.UniqueID, newGroups);
                    if (!_workQueue.Enqueue(dc, operation))
                        throw new System.ApplicationException("Unable to enqueue operation " + operation);

                    // Commit
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }

            return CacheResult.Success;
        }
        #endregion
        #region redate album
        // Adjust the Album.StartDate and Album.EndDate fields to match the album's date range,
        // if appropriate, and save the change.
        public CacheResult RedateAlbum(long albumId)
        {
            // Check for missing data (cache coherence violation)
            LocalAlbum localAlbum = _dataCache.GetObject<LocalAlbum>(albumId, 2);
            if (localAlbum == null)
                return CacheResult.CoherenceViolation;

            return RedateAlbum(localAlbum);
        }

        // see comments on RedateAlbum(long albumId)
        public CacheResult RedateAlbum(LocalAlbum album)
        {
            DateTime startDate, endDate;
            // Only a `Regular` album with `AutoDate` set and a date range reported by
            // `GetDateRange` is touched. Any other album returns `Success` unchanged.
            if (album.AlbumType == Meldatec.MediaService.AlbumType.Regular && album.AutoDate && album.GetDateRange(out startDate, out endDate))
            {
                ObjectChange[] changes;
                using (UpdateContext ctx = new UpdateContext(album))
                {
                    // Only the calendar dates are compared, so a time-of-day difference alone
                    // causes no change. When the date does differ, the full value including time
                    // is stored.
                    if (album.StartDate.Date != startDate.Date)
                        album.StartDate = startDate;
                    if (album.EndDate.Date != endDate.Date)
                        album.EndDate = endDate;
                    changes = ctx.Changes.ToArray();
                }
                return UpdateAlbum(album, changes);
            }
            return CacheResult.Success;
        }
        #endregion
        #region add section
        /// <summary>
        /// Assigns the new section an ID and links it to the album. The section goes into the
        /// memory cache and the album's section list before any database work, so it is visible at
        /// once.
        /// </summary>
        public CacheResult AddSection(LocalAlbum album, LocalSection newSection)
        {
            // Update in-memory copy of album and related objects
            newSection.UniqueID = AllocateID();
            newSection.AlbumID = album.UniqueID;
            newSection.ChildFillDepth = 2;
            _dataCache.InsertIntoMemoryCache(newSection.UniqueID, newSection);
            album.Sections.Add(newSection);

            ObjectChange[] changes;
            using (UpdateContext ctx = new UpdateContext(album))
            {
                // Only the order update is tracked by the context, so `changes` holds just the
                // album's new `LocalOrder`, with the section ID appended at the end.
                album.LocalOrder = StringOrdinal.AppendTo(album.LocalOrder, newSection.UniqueID);
                changes = ctx.Changes.ToArray();
            }

            // Start background action
            EnqueueBackgroundTask(AddSectionBackgroundTask, new object[] { newSection, changes });
            return CacheResult.Success;
        }

        /// <summary>
        /// Inserts the section row first, then applies the album's `LocalOrder` change by album ID,
        /// then enqueues the add operation, all under one transaction.
        /// </summary>
        private CacheResult AddSectionBackgroundTask(object[] parameters)
        {
            LocalSection section = (LocalSection)parameters[0];
            ObjectChange[] changes = (ObjectChange[])parameters[1];

            using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
            using (IDbTransaction tx = dc.BeginTransaction())
            {
                try
                {
                    // Update this section in database
                    _dataCache.AddObject(dc, section);

                    // Also update parent album because its LocalOrder has changed
                    _dataCache.UpdateObject<LocalAlbum>(dc, section.AlbumID, changes);

                    // Enqueue add operation
                    Operation operation = AddSectionImpl.Create(_dataCache, section.AlbumID, section);
                    if (!_workQueue.Enqueue(dc, operation))
                        throw new System.ApplicationException("Unable to enqueue operation " + operation);

                    // Commit
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }

            return CacheResult.Success;
        }
        #endregion
        #region remove section
        /// <summary>
        /// Detaches the section from its album in memory, optionally reattaches it to the recycle
        /// album, and evicts it. It then adjusts the remaining sections and the album's dates and
        /// queues the database work.
        /// </summary>
        public CacheResult RemoveSection(LocalAlbum album, LocalSection section, DeleteMode deleteMode)
        {
            // Update in-memory copy of album and related objects
            album.Sections.Remove(section);
            ObjectChange[] albumChanges;
            using (UpdateContext ctx = new UpdateContext(album))
            {
                album.LocalOrder = StringOrdinal.RemoveFrom(album.LocalOrder, section.UniqueID);
                albumChanges = ctx.Changes.ToArray();
            }

            // If moving to recycle bin, add section to recycle bin album first
            // (so it has reference count of at least one when removed from current albumn below)
            Meldatec.Backend.ObjectChange[] recycleAlbumChanges = null, sectionChanges = null;
            // Stays 0 unless the section goes to the recycle bin; the background task reads it
            // only in that mode.
            long recycleAlbumID = 0;
            if (deleteMode == DeleteMode.ToRecycleBin)
            {
                // The recycle album comes from the local root. The section is added to its list
                // and appended to its order, and the section itself is re-pointed and given a
                // deletion time.
                LocalRoot localRoot = GetLocalRoot();
                LocalAlbum recycleAlbum = localRoot.RecycleAlbum;
                recycleAlbumID = recycleAlbum.UniqueID;
                recycleAlbum.Sections.Add(section);
                using (UpdateContext ctx = new UpdateContext(recycleAlbum))
                {
                    recycleAlbum.LocalOrder = StringOrdinal.AppendTo(recycleAlbum.LocalOrder, section.UniqueID);
                    recycleAlbumChanges = ctx.Changes.ToArray();
                }
                using (UpdateContext ctx = new UpdateContext(section))
                {
                    if (deleteMode == DeleteMode.ToRecycleBin)
                        section.AlbumID = recycleAlbumID;
                    section.DeletedDate = DateTime.UtcNow;
                    sectionChanges = ctx.Changes.ToArray();
                }
            }

            // Update in-memory copy of images and related objects
            List<long> removedImageIDs = new List<long>();
            long freedSpace = 0;
            // In purgatory mode the image IDs are collected whether or not the album is present.
            // Freed space is the sum of image file sizes for a present album and the section's
            // `BackupSize` otherwise, and only a present album's images are evicted.
            if (deleteMode == DeleteMode.ToPurgatory)
            {
                if (album.IsPresent)
                {
                    foreach (LocalImage image in section.Images)
                    {
                        freedSpace += image.OriginalFileSize;
                        removedImageIDs.Add(image.UniqueID);
                        image.RemoveFromMemoryCache();
                    }
                }
                else
                {
                    foreach (LocalImage image in section.Images)
                    {
                        removedImageIDs.Add(image.UniqueID);
                    }
                    freedSpace += section.BackupSize;
                }

                _dataCache.RemoveFromMemoryCache<LocalSection>(section.UniqueID);
            }

            // Runs in every mode, so the section leaves the memory cache even when it moves to the
            // recycle bin.
            section.RemoveFromMemoryCache();

            // Update other objects in memory cache to reflect this change
            UpdateAllOnRemoveImages(false, true, album.UniqueID, section.UniqueID, removedImageIDs.ToArray());

            // Start background action
            EnqueueBackgroundTask(RemoveSectionBackgroundTask, 
                new object[] { section, deleteMode, album.UniqueID,
                                albumChanges, sectionChanges, recycleAlbumID, recycleAlbumChanges,
                                removedImageIDs.ToArray(), freedSpace});
            // When exactly one section remains and it does not inherit the album's audio, it is
            // switched to inherit and its own clip is cleared. It is saved through `UpdateSection`
            // only if the context recorded a change.
            if (album.Sections.Count == 1 && !album.Sections[0].InheritAlbumAudio)
            {
                ObjectChange[] changes;
                using (UpdateContext ctx = new UpdateContext(album.Sections[0]))
                {
                    album.Sections[0].InheritAlbumAudio = true;
                    album.Sections[0].SlideshowAudioClipID = null;
                    changes = ctx.Changes.ToArray();
                }
                if (changes.Length > 0)
                    UpdateSection(album.Sections[0], changes);
            }
            // Invalidating before `RedateAlbum` lets the date range be recomputed from the
            // remaining sections.
            album.Invalidate();
            RedateAlbum(album);

            return CacheResult.Success;
        }

        /// <summary>
        /// Enqueues the remove operation first, then updates the source album row. Recycle-bin mode
        /// then updates the recycle album and section rows, and purgatory mode deletes image rows
        /// before the section row. All of it shares one transaction.
        /// </summary>
        private CacheResult RemoveSectionBackgroundTask(object[] parameters)
        {
            LocalSection section = (LocalSection)parameters[0];
            DeleteMode deleteMode = (DeleteMode)parameters[1];
            long albumId = (long)parameters[2];
            ObjectChange[] albumChanges = (ObjectChange[])parameters[3];
            ObjectChange[] sectionChanges = (ObjectChange[])parameters[4];
            long recycleAlbumId = (long)parameters[5];
            ObjectChange[] recycleAlbumChanges = (ObjectChange[])parameters[6];
            long[] removedImageIDs = (long[])parameters[7];
            long freedSpace = (long)parameters[8];

            using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
            using (IDbTransaction tx = dc.BeginTransaction())
            {
                try
                {
                    // Enqueue delete operation
                    Operation operation = RemoveSectionImpl.Create(_dataCache, albumId, section.UniqueID, deleteMode, removedImageIDs);
                    if (deleteMode == DeleteMode.ToPurgatory)
                        operation.SpaceDelta = -freedSpace;
                    if (!_workQueue.Enqueue(dc, operation))
                        throw new System.ApplicationException("Unable to enqueue operation " + operation);

                    // Update source album in database
                    _dataCache.UpdateObject<LocalAlbum>(dc, albumId, albumChanges);

                    // Update destination album and section in database
                    if (deleteMode == DeleteMode.ToRecycleBin)
                    {
                        _dataCache.UpdateObject<LocalAlbum>(dc, recycleAlbumId, recycleAlbumChanges);
                        _dataCache.UpdateObject<LocalSection>(dc, section.UniqueID, sectionChanges);
                    }
                    // ...or remove objects in database
                    else if (deleteMode == DeleteMode.ToPurgatory)
                    {
                        foreach (long imageID in removedImageIDs)
                        {
                            _dataCache.RemoveObject<LocalImage>(dc, imageID);
                        }
                        // remove section
                        _dataCache.RemoveObject<LocalSection>(dc, section.UniqueID);
                    }

                    // Commit
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }

            return CacheResult.Success;
        }
        #endregion
        #region move section
        /// <summary>
        /// Moves a section between two different albums, keeping `Sections`, `LocalOrder` and the
        /// `AlbumID` of the section and its images consistent in memory. It then queues the
        /// matching database updates and operation.
        /// </summary>
        public CacheResult MoveSection(LocalAlbum sourceAlbum, LocalAlbum targetAlbum,
            LocalSection section, int? targetOrdinal)
        {
            // Update image and album metadata

            // Give up on empty move
            if (sourceAlbum == targetAlbum)
                return CacheResult.Success;

            // Update memory caches to reflect this change
            if (!sourceAlbum.IsPresent)
                return CacheResult.CoherenceViolation;

            // An absent target album is loaded first so its section list and order can be edited
            // below. A source that is not present gives `CoherenceViolation` instead.
            if (!targetAlbum.IsPresent)
                RetrieveAlbum(targetAlbum.UniqueID);

            ObjectChange[] sourceChanges;
            using (UpdateContext ctx = new UpdateContext(sourceAlbum))
            {
                sourceAlbum.Sections.Remove(section);
                sourceAlbum.LocalOrder = StringOrdinal.RemoveFrom(sourceAlbum.LocalOrder, section.UniqueID);
                sourceChanges = ctx.Changes.ToArray();
            }

            // Update destination album
            ObjectChange[] targetChanges;
            using (UpdateContext ctx = new UpdateContext(targetAlbum))
            {
                // With no ordinal the section is appended and the ordinal resolves to its index. A
                // target holding 3 sections gets 4, so the ordinal becomes 3. A given ordinal
                // inserts at that position in both the list and `LocalOrder`.
                if (targetOrdinal == null)
                {
                    targetAlbum.Sections.Add(section);
                    targetAlbum.LocalOrder = StringOrdinal.AppendTo(targetAlbum.LocalOrder, section.UniqueID);
                    targetOrdinal = targetAlbum.Sections.Count - 1;
                }
                else
                {
                    targetAlbum.Sections.Insert(targetOrdinal.Value, section);
                    targetAlbum.LocalOrder = StringOrdinal.InsertAt(targetAlbum.LocalOrder, targetOrdinal.Value, new long[] { section.UniqueID });
                }
                targetChanges = ctx.Changes.ToArray();
            }

            ObjectChange[] sectionChanges;
            using (UpdateContext ctx = new UpdateContext(section))
            {
                section.AlbumID = targetAlbum.UniqueID;
                sectionChanges = ctx.Changes.ToArray();
            }


            // Sized to the section's image count. Each image's `AlbumID` change is stored under
            // its own ID, so the background task can update every image row separately.
            Dictionary<long, ObjectChange[]> imageChanges = new Dictionary<long, ObjectChange[]>(section.Images.Count);
            List<long> movedImageIDs = new List<long>(section.Images.Count);

            foreach (LocalImage cameraImage in section.Images)
            {
                movedImageIDs.Add(cameraImage.UniqueID);
                using (UpdateContext ctx = new UpdateContext(cameraImage))
                {
                    cameraImage.AlbumID = targetAlbum.UniqueID;
                    imageChanges[cameraImage.UniqueID] = ctx.Changes.ToArray();
                }
            }

            // Start background action
            EnqueueBackgroundTask(MoveSectionBackgroundTask,
                new object[] { sourceAlbum.UniqueID, targetAlbum.UniqueID, section, sourceChanges, targetChanges, sectionChanges, imageChanges,
                                movedImageIDs.ToArray(), targetOrdinal.Value });

            // Only the target album is invalidated here.
            targetAlbum.Invalidate();
            return CacheResult.Success;
        }

        /// <summary>
        /// Updates the source album, target album, section and each image row in that order. It
        /// then enqueues the move operation with the ordinal resolved in `MoveSection`, and commits
        /// once.
        /// </summary>
        private CacheResult MoveSectionBackgroundTask(object[] parameters)
        {
            long sourceAlbumId = (long)parameters[0];
            long targetAlbumId = (long)parameters[1];
            LocalSection section = (LocalSection)parameters[2];
            ObjectChange[] sourceChanges = (ObjectChange[])parameters[3];
            ObjectChange[] targetChanges = (ObjectChange[])parameters[4];
            ObjectChange[] sectionChanges = (ObjectChange[])parameters[5];
            Dictionary<long, ObjectChange[]> imageChanges = (Dictionary<long, ObjectChange[]>)parameters[6];
            long[] movedImageIDs = (long[])parameters[7];
            int targetOrdinal = (int)parameters[8];

            using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
            using (IDbTransaction tx = dc.BeginTransaction())
            {
                try
                {
                    // Update source album in database
                    _dataCache.UpdateObject<LocalAlbum>(dc, sourceAlbumId, sourceChanges);

                    // Update target album in database
                    _dataCache.UpdateObject<LocalAlbum>(dc, targetAlbumId, targetChanges);

                    // update section rows in database
                    _dataCache.UpdateObject<LocalSection>(dc, section, sectionChanges);

                    foreach (KeyValuePair<long, ObjectChange[]> entry in imageChanges)
                    {
                        _dataCache.UpdateObject<LocalImage>(dc, entry.Key, entry.Value);
                    }

                    // Enqueue permanent move operation
                    Operation operation = MoveSectionImpl.Create(_dataCache, sourceAlbumId, targetAlbumId,
                        section.UniqueID, movedImageIDs, targetOrdinal);
                    if (!_workQueue.Enqueue(dc, operation))
                        throw new System.ApplicationException("Unable to enqueue operation " + operation);

                    // Commit
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }

            return CacheResult.Success;
        }
        #endregion
        #region reorder sections
        // we provide a generalized ReorderLocalCore so that we could handle the case of reordering images within the album or album within other collection
        private CacheResult ReorderLocalCore<T,V>(Operation operation, 
                                long uniqueId, 
                                ObjectChange[] changes) where T : LocalObject where V : OperationImpl
        {
            // Start background action
            EnqueueBackgroundTask(ReorderLocalCoreBackgroundTask, 
                new object[] { operation, typeof(T), 
                                new ReorderObjectDelegate((dc) =>
                                {
                                    // The closure captures `uniqueId` and `changes`, so the
                                    // background task can write the row without knowing `T`.
                                    _dataCache.UpdateObject<T>(dc, uniqueId, changes); 
                                })
                }
            );
            return CacheResult.Success;
        }

        /// <summary>
        /// Runs the row update on its own connection before any transaction is opened. The
        /// transaction below therefore guards only the enqueue, and a rollback there does not undo
        /// the update.
        /// </summary>
        private CacheResult ReorderLocalCoreBackgroundTask(object[] parameters)
        {
            Operation operation = (Operation)parameters[0];
            Type type = (Type)parameters[1];
            ReorderObjectDelegate reorderObject = (ReorderObjectDelegate)parameters[2];

            using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
            {
                reorderObject(dc);
            }

            using (DataConnection dc = DataConnection.FromThreadContext(_dataCache))
            using (IDbTransaction tx = dc.BeginTransaction())
            {
                try
                {
                    if (!_workQueue.Enqueue(dc, operation))
                        throw new System.ApplicationException("Unable to enqueue operation " + operation);

                    // Commit
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }

            return CacheResult.Success;
        }

        /// <summary>
        /// Stores the caller's `localOrder` string on the album as given. The operation instead
        /// receives the section IDs in the current order of `album.Sections`, so that list must
        /// already reflect the new order. An album with fewer than two sections returns at once.
        /// </summary>
        public CacheResult ReorderSections(LocalAlbum album, string localOrder)
        {
            // Give up on null move
            if (album.Sections.Count <= 1)
                return CacheResult.Success;

            List<long> newSectionIDs = new List<long>();
            foreach (LocalSection sec in album.Sections)
            {
                newSectionIDs.Add(sec.UniqueID);
            }
            long[] newSectionIDArray = newSectionIDs.ToArray();

            ObjectChange[] changes;
            using (UpdateContext ctx = new UpdateContext(album))
            {
                album.LocalOrder = localOrder;
                changes = ctx.Changes.ToArray();
            }

            // The operation is built here, in the calling thread; `ReorderLocalCore` only queues
            // it with a deferred album-row update.
            Operation operation = ReorderSectionsImpl.Create(_dataCache, album.UniqueID, newSectionIDArray);
            return ReorderLocalCore<LocalAlbum,ReorderSectionsImpl>(operation, album.UniqueID, changes);
        }
        #endregion
        #region reorder images
        /// <summary>
        /// Forwards to the three-argument overload with its last argument set to `false`.
        /// </summary>
        public CacheResult ReorderImages(LocalSection section, string localOrder)
        {
            return this.ReorderImages(section, localOrder, false);
        }
        #endregion
    }
}
