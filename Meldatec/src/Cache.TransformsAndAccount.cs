/*
 * Applies image rotations and other transforms, reverts, account, website and user-global updates,
 * and featured-image list changes, each split into a foreground step and a queued background step.
 * The foreground methods do the quick in-memory and disk work, such as rendering the transform
 * graph, writing JPEG temp files and refreshing the image cache. They then pass their results as
 * an object array to EnqueueBackgroundTask, and each background task reads that array back by
 * position, so argument order and indexes must match. Each background task opens a thread-context
 * DataConnection and, inside one transaction, makes its database changes and enqueues an Operation
 * on _workQueue. If anything fails, including a refused enqueue, it rolls back and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.BinaryDB;
using Meldatec.Imaging;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Operations;
using Meldatec.Utilities;

namespace Meldatec
{
    public partial class Cache : IDisposable, ISink
    {
        /// <summary>
        /// Rotate0 returns Success without touching the image, Rotate180 applies two right turns,
        /// and any other value falls through to a right turn.
        /// </summary>
        public CacheResult RotateImage(LocalImage image, bool isMassOperation, Rotation rotation)
        {
            if (rotation == Rotation.Rotate0)
            {
                return CacheResult.Success;
            }

            if (rotation == Rotation.Rotate180)
            {
                // Both RotateRight actions go onto the same graph, so a half turn is rendered in
                // one pass instead of two separate TransformImage calls.
                return TransformImage(image, isMassOperation, new TransformAction(TransformType.RotateRight), new TransformAction(TransformType.RotateRight));
            }

            TransformAction action;
            // Rotate0 and Rotate180 have already returned, so here Rotate90 maps to one right turn
            // and Rotate270 to one left turn.
            switch (rotation)
            {
                case Rotation.Rotate90:
                    action = new TransformAction(TransformType.RotateRight);
                    break;
                case Rotation.Rotate270:
                    action = new TransformAction(TransformType.RotateLeft);
                    break;
                default:
                    action = new TransformAction(TransformType.RotateRight);
                    break;
            }

            return TransformImage(image, isMassOperation, new TransformAction[] { action });
        }

        /// <summary>
        /// Builds a transform graph over a MultiImage view of the image, pushes the given actions
        /// and delegates to the graph overload. Both the MultiImage and the graph are disposed once
        /// that overload returns, which is after it has rendered and queued its background task.
        /// </summary>
        public CacheResult TransformImage(LocalImage image, bool isMassOperation, params TransformAction[] actions)
        {
            using (MultiImage multiImage = new MultiImage(image))
            {
                using (TransformGraph graph = new TransformGraph(multiImage))
                {
                    graph.Push(actions);
                    return TransformImage(image, isMassOperation, graph);
                }
            }
        }

        /// <summary>
        /// Renders the graph once, from the largest present rendition's level, and re-encodes each
        /// present rendition from that bitmap into a temp file. For videos it also records the new
        /// orientation, and for stills it first makes sure a Modified rendition exists. The results
        /// go in four dictionaries keyed by rendition and are handed to
        /// TransformImageBackgroundTask, which commits sizes and files. Returns Failure only when
        /// none of the five handled rendition types is present.
        /// </summary>
        public CacheResult TransformImage(LocalImage image, bool isMassOperation, TransformGraph graph)
        {
            // Images still being imported, or with no renditions at all, are left untouched but
            // still reported as Success.
            if (image.PendingImport || image.Renditions.Count == 0)
            {
                return CacheResult.Success;
            }

            // The action list is taken now because the graph reference is dropped before the
            // background task is queued, and that task needs the actions to build its transform
            // log.
            TransformAction[] actions = graph.GetActions();

            ObjectChange[] imageChanges = null;
            if (image.IsVideo)
            {
                // The stored orientation moves by 90 degrees per turn: starting at 0, two
                // RotateRight actions give 180 and a single RotateLeft gives -90. The sum is not
                // wrapped into a 0 to 359 range here.
                int orientation = image.VideoOrientation;
                foreach (TransformAction action in actions)
                {
                    if (action.TransformType == TransformType.RotateLeft)
                    {
                        orientation -= 90;
                    }
                    else if (action.TransformType == TransformType.RotateRight)
                    {
                        orientation += 90;
                    }
                }

                // The orientation edit is captured as an ObjectChange list in imageChanges, which
                // the background task applies with UpdateObject.
                using (UpdateContext context = new UpdateContext(image))
                {
                    image.VideoOrientation = orientation;
                    imageChanges = context.Changes.ToArray();
                }
            }

            if (image.Renditions.Count > 0)
            {
                using (DataConnection dc = DataConnection.FromThreadContext(DataCache))
                {
                    // Make sure there is a modified rendition that is at least as big as the biggest thumb (or Normal, if the image is small)
                    using (UpdateContext context = new UpdateContext(image))
                    {
                        if (!image.IsVideo)
                        {
                            // A still image gets a Modified rendition cloned from Full, or from
                            // Normal when Full is missing. This happens only when no Modified
                            // rendition exists yet, so repeated transforms keep the first clone.
                            if (!image.HasRendition(ImageRenditionType.Modified))
                            {
                                LocalImageRendition srcRendition = image.FullRendition ?? image.NormalRendition;
                                image.CloneRendition(dc, srcRendition, ImageRenditionType.Modified);
                                using (UpdateContext modContext = new UpdateContext(srcRendition))
                                {
                                    // After cloning, the source rendition's Quality is reset to
                                    // the preferred quality for its type and committed at once
                                    // through its own UpdateContext.
                                    srcRendition.Quality = Transformer.GetPreferredQuality(srcRendition.RenditionType);
                                    modContext.Commit<LocalImageRendition>(dc);
                                }
                            }
                        }
                    }
                }
            }

            // These maps carry the foreground results to the background task. sizes and tempFiles
            // get an entry for each rendition that encoded successfully, and stillPresent gets
            // false for each one that failed. renditionChanges holds the width and height edits of
            // renditions that were downscaled.
            Dictionary<LocalImageRendition, Size> sizes = new Dictionary<LocalImageRendition, Size>();
            Dictionary<LocalImageRendition, bool> stillPresent = new Dictionary<LocalImageRendition, bool>();
            Dictionary<LocalImageRendition, string> tempFiles = new Dictionary<LocalImageRendition, string>();
            Dictionary<LocalImageRendition, ObjectChange[]> renditionChanges = new Dictionary<LocalImageRendition, ObjectChange[]>();

            // Filled in by graph.Render and passed unchanged to the queued operation.
            bool canCarveMin = false;

            // Standard is not looked up for videos, so a video's render source starts at Normal.
            LocalImageRendition lirStandard = image.IsVideo ? null : image.FindRendition(ImageRenditionType.Standard, false);
            LocalImageRendition lirNormal = image.FindRendition(ImageRenditionType.Normal, false);
            LocalImageRendition lirThumb160 = image.FindRendition(ImageRenditionType.Thumb160, false);
            LocalImageRendition lirThumb52 = image.FindRendition(ImageRenditionType.Thumb52, false);
            LocalImageRendition lirExternal = image.FindRendition(ImageRenditionType.External, false);

            // Renditions whose IsPresent flag is false count as absent, so they are neither
            // rendered from nor re-encoded.
            if (lirStandard != null && !lirStandard.IsPresent) lirStandard = null;
            if (lirNormal != null && !lirNormal.IsPresent) lirNormal = null;
            if (lirThumb160 != null && !lirThumb160.IsPresent) lirThumb160 = null;
            if (lirThumb52 != null && !lirThumb52.IsPresent) lirThumb52 = null;
            if (lirExternal != null && !lirExternal.IsPresent) lirExternal = null;

            // The first present rendition in the order Standard, Normal, Thumb160, Thumb52,
            // External sets the render level. For example, a still with only Thumb160 and External
            // present renders at the Thumb160 level.
            LocalImageRendition lirFirst = lirStandard ?? lirNormal ?? lirThumb160 ?? lirThumb52 ?? lirExternal;
            if (lirFirst == null)
            {
                return CacheResult.Failure;
            }

            LocalImageRendition additionalRendition = lirFirst;

            // The graph is rendered only once, at this level; every rendition below is produced
            // from that single bitmap.
            MultiImageLevel lirLevel = MultiImage.GetLevel(additionalRendition.RenditionType);
            BitmapSource bitmap = graph.Render(lirLevel, false, false, out canCarveMin);

            // thumb is threaded through the calls below: each call returns the bitmap it encoded,
            // possibly downscaled, and that becomes the source for the next rendition in the list.
            BitmapSource thumb = bitmap;

            // Drops any cached decoded image for this image before new renditions are written, so
            // the cache is refilled from the new temp files.
            ImageCache.ClearImage(image.UniqueID);

            if (lirStandard != null)
            {
                thumb = UpdateTransformedRendition(image, lirStandard, isMassOperation, thumb, sizes, stillPresent, tempFiles, renditionChanges);
            }

            if (lirNormal != null)
            {
                thumb = UpdateTransformedRendition(image, lirNormal, isMassOperation, thumb, sizes, stillPresent, tempFiles, renditionChanges);
            }

            if (lirThumb160 != null)
            {
                thumb = UpdateTransformedRendition(image, lirThumb160, isMassOperation, thumb, sizes, stillPresent, tempFiles, renditionChanges);
            }

            if (lirThumb52 != null)
            {
                thumb = UpdateTransformedRendition(image, lirThumb52, isMassOperation, thumb, sizes, stillPresent, tempFiles, renditionChanges);
            }

            if (lirExternal != null)
            {
                thumb = UpdateTransformedRendition(image, lirExternal, isMassOperation, thumb, sizes, stillPresent, tempFiles, renditionChanges);
            }

            // Read now because the graph is released just below; the background task uses it to
            // recompute the dimensions of renditions that were not regenerated.
            double sourceAspectRatio = graph.SourceKernel.Source.AspectRatio;

            // Garbage collect to try to prevent the "file is in use by another process error
            thumb = null;
            // InvalidateAll runs before the reference is cleared so the graph's cached bitmaps are
            // released as well. When called from the action-array overload, that overload's using
            // block still disposes the graph after this method returns.
            bitmap = null;
            graph.InvalidateAll();
            graph = null;
            GC.Collect(3);

            image.Invalidate();

            // These arguments set the indexes TransformImageBackgroundTask reads: image 0, actions
            // 1, sizes 2, stillPresent 3, tempFiles 4, imageChanges 5 (null for stills),
            // renditionChanges 6, sourceAspectRatio 7 and canCarveMin 8.
            EnqueueBackgroundTask(TransformImageBackgroundTask, image, actions, sizes, stillPresent, tempFiles, imageChanges, renditionChanges, sourceAspectRatio, canCarveMin);

            // Success here means the work was queued; the database and bin updates happen later in
            // the background task and can still fail there.
            return CacheResult.Success;
        }

        /// <summary>
        /// Encodes one rendition from the given bitmap into a new temp JPEG and records the outcome
        /// in the shared maps. It returns the bitmap it used so the caller can feed it to the next
        /// rendition. Non-Standard renditions are downscaled first whenever ScaleDimensions reports
        /// a change; Standard keeps the full render size.
        /// </summary>
        private BitmapSource UpdateTransformedRendition(LocalImage image, LocalImageRendition rendition, bool isMassOperation,
            BitmapSource bitmap, Dictionary<LocalImageRendition, Size> sizes, Dictionary<LocalImageRendition, bool> stillPresent,
            Dictionary<LocalImageRendition, string> tempFiles, Dictionary<LocalImageRendition, ObjectChange[]> renditionChanges)
        {
            // Width and height start at the source pixel size and may be changed in place by
            // ScaleDimensions. If 2000 by 1500 became 1000 by 750, the ScaleTransform factors
            // would be 0.5 and 0.5.
            float aWidth = bitmap.PixelWidth;
            float aHeight = bitmap.PixelHeight;
            if (rendition.RenditionType != ImageRenditionType.Standard && Transformer.ScaleDimensions(ref aWidth, ref aHeight, Transformer.GetPreferredSize(rendition.RenditionType)))
            {
                bitmap = new TransformedBitmap(bitmap, new ScaleTransform((aWidth / bitmap.PixelWidth), (aHeight / bitmap.PixelHeight), 0, 0));
                // The new dimensions are captured as ObjectChanges rather than committed, so the
                // background task can report them as this rendition's changed fields.
                using (UpdateContext edit = new UpdateContext(rendition))
                {
                    rendition.Width = (int)aWidth;
                    rendition.Height = (int)aHeight;
                    renditionChanges[rendition] = edit.Changes.ToArray();
                }
            }
            // Freezing makes the bitmap immutable before it is encoded here and reused as the next
            // rendition's source.
            bitmap.Freeze();

            // GetTempFileName creates an empty file and returns its path; on success the
            // background task copies this file and then deletes it.
            string tempPath = System.IO.Path.GetTempFileName();
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            // Each rendition type has its own JPEG quality level, taken from Transformer.
            encoder.QualityLevel = Transformer.GetPreferredQuality(rendition.RenditionType);
            encoder.Frames.Add(BitmapFrame.Create(bitmap, null, null, null));

            try
            {
                using (Stream stream = File.OpenWrite(tempPath))
                {
                    encoder.Save(stream);
                }
            }
            catch (Exception)
            {
                // A failed write leaves no sizes or tempFiles entry, only this stillPresent mark.
                // The background task then treats the rendition as a revert, zeroing its FileSize
                // and clearing IsPresent.
                stillPresent[rendition] = false;
                FileBin lirBin = FileCache[rendition];
                if (lirBin != null)
                {
                    lirBin.Delete(rendition); // We want the bins to reflect the up-to-dateness of the renditions
                }
                return bitmap;
            }

            // In a mass operation only External and Thumb160 are decoded back into the image
            // cache; a single operation refreshes every rendition it encoded.
            if (!isMassOperation || rendition.RenditionType == ImageRenditionType.External || rendition.RenditionType == ImageRenditionType.Thumb160)
            {
                // OnLoad reads the whole file into memory when the frame is created, so the frame
                // keeps no open handle on the temp file, which the background task later deletes.
                BitmapSource frame = BitmapFrame.Create(new Uri("file://" + tempPath), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze();
                ImageCache.SetImage(image, rendition, frame);
            }

            // sizes holds the final, possibly scaled, dimensions; for Standard they are always the
            // unscaled render size.
            sizes[rendition] = new Size(aWidth, aHeight);
            tempFiles[rendition] = tempPath;

            return bitmap;
        }

        /// <summary>
        /// Persists a transform in one transaction. Each non-import, non-Modified rendition either
        /// is marked not present with recomputed dimensions or takes its new temp file's size and
        /// is copied into its file bin. Then the video orientation change is applied and a
        /// TransformImageImpl operation is queued.
        /// </summary>
        private CacheResult TransformImageBackgroundTask(object[] parameters)
        {
            // Parameters are read at the positions fixed by TransformImage's EnqueueBackgroundTask
            // call; changing one side needs the same change on the other.
            LocalImage image = (LocalImage)parameters[0];
            TransformAction[] actions = (TransformAction[])parameters[1];
            Dictionary<LocalImageRendition, Size> sizes = (Dictionary<LocalImageRendition, Size>)parameters[2];
            Dictionary<LocalImageRendition, bool> stillPresent = (Dictionary<LocalImageRendition, bool>)parameters[3];
            Dictionary<LocalImageRendition, string> tempFiles = (Dictionary<LocalImageRendition, string>)parameters[4];
            ObjectChange[] imageChanges = (ObjectChange[])parameters[5];
            Dictionary<LocalImageRendition, ObjectChange[]> renditionChanges = (Dictionary<LocalImageRendition, ObjectChange[]>)parameters[6];
            double sourceAspectRatio = (double)parameters[7];
            bool canCarveMin = (bool)parameters[8];

            // The actions are converted to log entries before the transaction opens and are passed
            // to the queued operation.
            TransformLog[] logs = ActionsToLog(actions);

            using (DataConnection connection = DataConnection.FromThreadContext(this._dataCache))
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    // === COMMIT BEGIN ===
                    Dictionary<long, string[]> changesFields = new Dictionary<long, string[]>();
                    // changesFields, declared just above, maps each handled rendition's UniqueID
                    // to the names of its changed fields and goes to TransformImageImpl.
                    foreach (LocalImageRendition rendition in image.Renditions)
                    {
                        // Import renditions and the Modified clone are left exactly as they are.
                        if (rendition.IsImport || rendition.RenditionType == ImageRenditionType.Modified)
                        {
                            continue;
                        }

                        // Videos skip Standard and Full, matching the foreground step, which never
                        // looked up Standard for a video.
                        if (image.IsVideo && (rendition.RenditionType == ImageRenditionType.Standard || rendition.RenditionType == ImageRenditionType.Full))
                        {
                            continue;
                        }

                        using (UpdateContext context = new UpdateContext(rendition))
                        {
                            // isRevert is true only when the foreground encode of this rendition
                            // failed, and renditionRegenerated only when it succeeded. A rendition
                            // the foreground step skipped has neither, so, for example, a still's
                            // Full rendition takes the first branch.
                            bool isRevert = stillPresent.ContainsKey(rendition);
                            bool renditionRegenerated = sizes.ContainsKey(rendition) && tempFiles.ContainsKey(rendition);

                            // Key to this if block is a rendition whose isPresent is true, but whose file has not been created
                            if (isRevert || !rendition.IsPresent || !renditionRegenerated)
                            {
                                // Preferred size for the type, or the stored width and height when
                                // there is none (-1), each multiplied by the source aspect ratio.
                                // A stored 800 by 600 with ratio 1.5 becomes 1200 by 900 and is
                                // then passed to ScaleDimensions with 800, the larger stored side,
                                // as the limit.
                                float prefRenSize = Transformer.GetPreferredSize(rendition.RenditionType);
                                float renditionWidth = (prefRenSize == -1) ? rendition.Width : prefRenSize;
                                float renditionHeight = (prefRenSize == -1) ? rendition.Height : prefRenSize;
                                renditionWidth = (float)(renditionWidth * sourceAspectRatio);
                                renditionHeight = (float)(renditionHeight * sourceAspectRatio);
                                //  If the prefRenSize was -1, then we just used its preexisting height and width.
                                //  ScaleDimensions will check if its okay with these values.
                                if (prefRenSize == -1)
                                {
                                    prefRenSize = Math.Max(rendition.Width, rendition.Height);
                                }


                                bool scaled = Transformer.ScaleDimensions(ref renditionWidth, ref renditionHeight, prefRenSize);

                                rendition.Width = (int)renditionWidth;
                                rendition.Height = (int)renditionHeight;

                                // Changed fields are captured before FileSize and IsPresent are
                                // set, so the list sent to the operation holds only the dimension
                                // changes.
                                changesFields[rendition.UniqueID] = ObjectModel.BaseObject.GetChangeFields<LocalImageRendition>(context.Changes);

                                if (isRevert)
                                {
                                    // A failed encode also zeroes FileSize, matching the bin copy
                                    // that UpdateTransformedRendition deleted.
                                    rendition.FileSize = 0;
                                }

                                rendition.IsPresent = false;
                                context.Commit<LocalImageRendition>(connection);
                            }
                            else
                            {
                                // The foreground step wrote a new file for this rendition, so the
                                // file's length becomes FileSize and the rendition is marked
                                // present.
                                string tempPath = tempFiles[rendition];

                                // Only renditions downscaled in the foreground have recorded
                                // changes; the rest report an empty field list.
                                if (renditionChanges.ContainsKey(rendition))
                                {
                                    changesFields[rendition.UniqueID] = ObjectModel.BaseObject.GetChangeFields<LocalImageRendition>(renditionChanges[rendition]);
                                }
                                else
                                {
                                    changesFields[rendition.UniqueID] = new string[0];
                                }

                                // The old FileSize is kept because the _bdb lookup below matches
                                // the existing entry by that size.
                                long prevSize = rendition.FileSize;
                                rendition.FileSize = new FileInfo(tempPath).Length;
                                rendition.IsPresent = true;

                                bool committed = context.Commit<LocalImageRendition>(connection);

                                // Files are copied only after this rendition's row commits.
                                if (committed)
                                {
                                    FileBin lirBin = FileCache[rendition.RenditionType];
                                    bool copyToBin = true;
                                    // External and Min renditions may also be stored in _bdb. If
                                    // an entry matches this album, image, version and previous
                                    // size, it is overwritten with the new file under _bdb's lock,
                                    // and a failed write skips the bin copy.
                                    if ((rendition.RenditionType == ImageRenditionType.External || rendition.RenditionType == ImageRenditionType.Min))
                                    {
                                        lock (_bdb.SyncRoot)
                                        {
                                            if (_bdb.Contains(image.AlbumID, image.UniqueID, image.Version, (int)prevSize))
                                            {
                                                if (_bdb.Write(image.AlbumID, image.UniqueID, image.Version, tempPath) != AccessResult.Success)
                                                {
                                                    copyToBin = false;
                                                }
                                            }
                                        }
                                    }
                                    if (copyToBin)
                                    {
                                        lirBin.CopyFrom(rendition, tempPath);
                                    }
                                }
                                // The temp file is deleted whether or not the commit succeeded. A
                                // failed delete is ignored so that one leftover temp file cannot
                                // abort the transaction.
                                try
                                {
                                    File.Delete(tempPath);
                                }
                                catch { }
                            }
                        }
                    }

                    // Only videos carry imageChanges, the new orientation; for stills it is null
                    // and the image row is not touched here.
                    if (imageChanges != null && imageChanges.Length > 0)
                    {
                        _dataCache.UpdateObject(connection, image, imageChanges);
                    }

                    ImageCache.WeakenImage(image.UniqueID);
                    GC.Collect();

                    // The operation gets the transform log, the per-rendition changed fields and
                    // the carve flag. It is enqueued through the same connection, inside the open
                    // transaction.
                    Operation op = TransformImageImpl.Create(_dataCache, image, logs, changesFields, canCarveMin);

                    bool enqueued = _workQueue.Enqueue(connection, op);
                    if (!enqueued)
                    {
                        // A refused enqueue becomes an exception so the catch below rolls back the
                        // rendition and image updates made in this pass.
                        throw new ApplicationException("Unable to enqueue operation " + op);
                    }
                    // === COMMIT END ===
                    transaction.Commit();
                }
                catch
                {
                    // The bare throw rethrows the original exception with its stack trace to the
                    // background queue.
                    transaction.Rollback();
                    throw;
                }
            }

            return CacheResult.Success;
        }

        /// <summary>
        /// Marks every present, non-import rendition as not present and deletes its bin copy
        /// straight away. It then queues RevertImageBackgroundTask to record a RevertImageImpl
        /// operation and request new External and Thumb160 renditions.
        /// </summary>
        public CacheResult RevertImage(LocalImage image)
        {
            using (DataConnection connection = DataConnection.FromThreadContext(this.DataCache))
            {
                foreach (LocalImageRendition rendition in image.Renditions)
                {
                    // Import renditions are kept, and renditions already not present need no
                    // change.
                    if (rendition.IsImport || !rendition.IsPresent)
                    {
                        continue;
                    }

                    // The change is applied with UpdateObject at once, on the caller's thread and
                    // outside any transaction, unlike the background tasks.
                    ObjectChange[] renditionChanges;
                    using (UpdateContext context = new UpdateContext(rendition))
                    {
                        rendition.IsPresent = false;
                        renditionChanges = context.Changes.ToArray();
                    }
                    DataCache.UpdateObject(connection, rendition, renditionChanges);

                    // When no bin is returned for the rendition, only the database flag changes.
                    FileBin lirBin = FileCache[rendition];
                    if (lirBin != null)
                    {
                        lirBin.Delete(rendition);
                    }
                }
            }

            // Only the image is passed, so the background task reads it at parameters[0].
            EnqueueBackgroundTask(RevertImageBackgroundTask, image);

            RequestImageInvalidate(image.UniqueID);
            image.Invalidate();
            return CacheResult.Success;
        }

        /// <summary>
        /// Queues the revert operation and then asks the image cache for fresh External and
        /// Thumb160 renditions, all inside one transaction.
        /// </summary>
        private CacheResult RevertImageBackgroundTask(object[] parameters)
        {
            LocalImage image = (LocalImage)parameters[0];

            using (DataConnection connection = DataConnection.FromThreadContext(this._dataCache))
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    // === COMMIT BEGIN ===
                    Operation op;
                    op = RevertImageImpl.Create(_dataCache, image);

                    bool enqueued = _workQueue.Enqueue(connection, op);
                    if (!enqueued)
                    {
                        throw new ApplicationException("Unable to enqueue operation " + op);
                    }

                    // These requests run only after a successful enqueue; a refused enqueue throws
                    // first and skips them.
                    ImageCache.EnqueueRendition(image, ImageRenditionType.External);
                    ImageCache.EnqueueRendition(image, ImageRenditionType.Thumb160);
                    // === COMMIT END ===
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
        /// Queues an account update only when there are field changes; an empty list returns
        /// Success with nothing queued, and a null array throws at the Length check.
        /// </summary>
        public CacheResult UpdateAccountInfo(ServiceUserAccountInfo value, ObjectChange[] changes)
        {
            if (changes.Length == 0)
            {
                return CacheResult.Success;
            }

            EnqueueBackgroundTask(UpdateAccountInfoBackgroundTask, value, changes);

            return CacheResult.Success;
        }

        /// <summary>
        /// Applies the changes to the account info row and queues UpdateAccountInfoImpl with the
        /// changed field names, so both are committed together or both rolled back.
        /// </summary>
        private CacheResult UpdateAccountInfoBackgroundTask(object[] parameters)
        {
            ServiceUserAccountInfo accountInfo = (ServiceUserAccountInfo)parameters[0];
            ObjectChange[] changes = (ObjectChange[])parameters[1];

            using (DataConnection connection = DataConnection.FromThreadContext(this._dataCache))
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    // === COMMIT BEGIN ===
                    DataCache.UpdateObject(connection, accountInfo, changes);

                    // GetChangeFields reduces the ObjectChange list to field names, which is what
                    // the queued operation receives.
                    Operation op = UpdateAccountInfoImpl.Create(DataCache, accountInfo, ObjectModel.BaseObject.GetChangeFields<ServiceUserAccountInfo>(changes));

                    bool enqueued = _workQueue.Enqueue(connection, op);
                    if (!enqueued)
                    {
                        throw new ApplicationException("Unable to enqueue operation " + op);
                    }
                    // === COMMIT END ===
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
        /// Same pattern as UpdateAccountInfo: an empty change list queues nothing.
        /// </summary>
        public CacheResult UpdateWebsiteInfo(ServiceUserWebsiteInfo value, ObjectChange[] changes)
        {
            if (changes.Length == 0)
            {
                return CacheResult.Success;
            }

            EnqueueBackgroundTask(UpdateWebsiteInfoBackgroundTask, value, changes);

            return CacheResult.Success;
        }

        /// <summary>
        /// Same transaction shape as the account task, but it updates website info and queues
        /// UpdateWebsiteInfoImpl.
        /// </summary>
        private CacheResult UpdateWebsiteInfoBackgroundTask(object[] parameters)
        {
            ServiceUserWebsiteInfo websiteInfo = (ServiceUserWebsiteInfo)parameters[0];
            ObjectChange[] changes = (ObjectChange[])parameters[1];

            using (DataConnection connection = DataConnection.FromThreadContext(this._dataCache))
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    // === COMMIT BEGIN ===
                    DataCache.UpdateObject(connection, websiteInfo, changes);
                    Operation op = UpdateWebsiteInfoImpl.Create(DataCache, websiteInfo, ObjectModel.BaseObject.GetChangeFields<ServiceUserWebsiteInfo>(changes));
                    bool enqueued = _workQueue.Enqueue(connection, op);
                    if (!enqueued)
                    {
                        throw new ApplicationException("Unable to enqueue operation " + op);
                    }
                    // === COMMIT END ===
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
        /// Same pattern as UpdateAccountInfo, applied to the user-global record.
        /// </summary>
        public CacheResult UpdateUserGlobal(ServiceUserGlobal value, ObjectChange[] changes)
        {
            if (changes.Length == 0)
            {
                return CacheResult.Success;
            }

            EnqueueBackgroundTask(UpdateUserGlobalBackgroundTask, value, changes);

            return CacheResult.Success;
        }
        /// <summary>
        /// Updates the user-global row and queues UpdateUserGlobalImpl with the changed field names
        /// in one transaction.
        /// </summary>
        private CacheResult UpdateUserGlobalBackgroundTask(object[] parameters)
        {
            ServiceUserGlobal global = (ServiceUserGlobal)parameters[0];
            ObjectChange[] changes = (ObjectChange[])parameters[1];

            using (DataConnection connection = DataConnection.FromThreadContext(this._dataCache))
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    // === COMMIT BEGIN ===
                    DataCache.UpdateObject(connection, global, changes);
                    Operation op = UpdateUserGlobalImpl.Create(DataCache, global, ObjectModel.BaseObject.GetChangeFields<ServiceUserGlobal>(changes));
                    bool enqueued = _workQueue.Enqueue(connection, op);
                    if (!enqueued)
                    {
                        throw new ApplicationException("Unable to enqueue operation " + op);
                    }
                    // === COMMIT END ===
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
        /// Unlike the update methods, this queues work even when newFeaturedImages is empty.
        /// </summary>
        public CacheResult AddFeaturedImages(LocalFeaturedImage[] allFeaturedImages, LocalFeaturedImage[] newFeaturedImages)
        {
            EnqueueBackgroundTask(AddFeaturedImagesBackgroundTask, allFeaturedImages, newFeaturedImages);
            return CacheResult.Success;
        }

        /// <summary>
        /// Inserts each new featured image row, then queues one UpdateFeaturedImagesImpl built from
        /// the complete list, so the operation carries the whole resulting set rather than only the
        /// additions.
        /// </summary>
        private CacheResult AddFeaturedImagesBackgroundTask(object[] parameters)
        {
            LocalFeaturedImage[] allFeaturedImages = (LocalFeaturedImage[])parameters[0];
            LocalFeaturedImage[] newFeaturedImages = (LocalFeaturedImage[])parameters[1];

            using (DataConnection connection = DataConnection.FromThreadContext(this._dataCache))
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    // === COMMIT BEGIN ===
                    foreach (LocalFeaturedImage newFeaturedImage in newFeaturedImages)
                    {
                        // If any insert fails, the earlier inserts in this loop are rolled back
                        // with it.
                        DataCache.AddObject(connection, newFeaturedImage);
                    }

                    Operation op = UpdateFeaturedImagesImpl.Create(DataCache, allFeaturedImages);

                    bool enqueued = _workQueue.Enqueue(connection, op);
                    if (!enqueued)
                    {
                        throw new ApplicationException("Unable to enqueue operation " + op);
                    }
                    // === COMMIT END ===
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
        /// Queues removal even when deadFeaturedImages is empty, mirroring AddFeaturedImages.
        /// </summary>
        public CacheResult RemoveFeaturedImages(LocalFeaturedImage[] allFeaturedImages, LocalFeaturedImage[] deadFeaturedImages)
        {
            EnqueueBackgroundTask(RemoveFeaturedImagesBackgroundTask, allFeaturedImages, deadFeaturedImages);
            return CacheResult.Success;
        }

        /// <summary>
        /// Deletes each dead featured image by UniqueID, then queues the same full-list operation
        /// as AddFeaturedImagesBackgroundTask.
        /// </summary>
        private CacheResult RemoveFeaturedImagesBackgroundTask(object[] parameters)
        {
            LocalFeaturedImage[] allFeaturedImages = (LocalFeaturedImage[])parameters[0];
            LocalFeaturedImage[] deadFeaturedImages = (LocalFeaturedImage[])parameters[1];

            using (DataConnection connection = DataConnection.FromThreadContext(this._dataCache))
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    // === COMMIT BEGIN ===
                    foreach (LocalFeaturedImage deadFeaturedImage in deadFeaturedImages)
                    {
                        DataCache.RemoveObject<LocalFeaturedImage>(connection, deadFeaturedImage.UniqueID);
                    }

                    Operation op = UpdateFeaturedImagesImpl.Create(DataCache, allFeaturedImages);

                    bool enqueued = _workQueue.Enqueue(connection, op);
                    if (!enqueued)
                    {
                        throw new ApplicationException("Unable to enqueue operation " + op);
                    }
                    // === COMMIT END ===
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
