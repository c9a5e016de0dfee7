/*
 * Exports a set of section images, grouped by rendition type, with each image going to its own
 * filename under one export entry. Create stores the entry and the per-rendition item lists as
 * temporary parameters. ExecuteCore first copies every item already in the file cache, then queues
 * the rest and downloads them one image per call. A completion callback moves each temp file to
 * its item's filename. The fields _totalSize and _basePosition are shared by ExecuteCore and the
 * callbacks to report progress across the whole entry, and _moveFailed carries a failed move back
 * to the download loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;

using MeldatecUtilities;
using Meldatec.Backend;
using Meldatec.ObjectModel;

#region KnownDLLs

using System.Windows.Controls;

#endregion

namespace Meldatec.Operations
{
    [Ephemeral]
    [OperationOpcodeAttribute(OperationOpcode.ExportSection, IsWrite = false)]
    public class ExportSectionImpl : BaseExportImpl
    {
        public ExportSectionImpl(Cache cache, Operation operation)
            : base(cache, operation)
        {
        }

        public static Operation Create(DataCache dataCache, long albumId, long sectionId, long[] imageIds, 
            FastDictionaryList<Meldatec.MediaService.ImageRenditionType, ExportSectionItem> images, ExportEntry entry)
        {
            Operation op = Operation.Create(dataCache, typeof(ExportSectionImpl), OperationPriority.Normal, null, new long[] { albumId }, new long[] { sectionId }, imageIds, null, null);
            ExportSectionParameters p = new ExportSectionParameters();
            p.Entry = entry;
            p.Images = images;

            op.TemporaryParameters = p;

            return op;
        }

        /// <summary>
        /// Maps a service image ID to its item, filled only for items that must be downloaded; the
        /// completion callback uses it to find the destination filename.
        /// </summary>
        private Dictionary<long, ExportSectionItem> _imageLookup;

        /// <summary>
        /// Sum of the sizes of every item, whether cached or downloaded; this is the size reported
        /// with progress.
        /// </summary>
        private long _totalSize;
        /// <summary>
        /// Bytes already finished, counting cached copies and completed downloads; the current
        /// download's position is added to it.
        /// </summary>
        private long _basePosition;
        /// <summary>
        /// Set by the completion callback when a move fails, because that callback's return value
        /// carries no error. The download loop checks it after each image.
        /// </summary>
        private bool _moveFailed;

        protected override OperationResult ExecuteCore()
        {
            long? albumId = ServiceAlbumID;
            if (!AssertParameter(albumId.HasValue))
                return ParameterError("albumId == null");

            // Every local image ID must resolve to a service ID, and the counts must match, before
            // the two arrays are paired by index.
            long?[] resolvedIds = ServiceImageIDs;
            if (!AssertParameter(resolvedIds.Length == Operation.ImageIDs.Length))
                return ParameterError("resolvedIds.Length != ImageIDs.Length");
            if (!AssertNoNull(resolvedIds, "At least one image ID did not resolve"))
                return ParameterError("some null resolvedIds");
            long[] mappedIds = ArrayUtils.MakeNonNullable(resolvedIds);

            var app = App.Current;
            if (app == null)
                return TransientError("App is shutting down, cannont continue");

            ExportSectionParameters p = Operation.TemporaryParameters as ExportSectionParameters;
            ExportEntry entry = p.Entry;
            _entry = entry;

            string filename;
            ExportImageMode iMode;
            ExportVideoMode vMode;
            ExtractEntryInfo(app.Dispatcher, entry, out filename, out iMode, out vMode);

            // Enumerate the images and map the service IDs, building a local cache for the entries keyed by 
            // service image ID and determining which files need to be download in the process
            Dictionary<long, long> imageIds = new Dictionary<long, long>(mappedIds.Length);
            // The pairing relies on ServiceImageIDs keeping the order of Operation.ImageIDs. For
            // example, local ID 7 at index 0 with service ID 1001 gives imageIds[7] = 1001.
            for (int i = 0; i < mappedIds.Length; i++)
                imageIds[Operation.ImageIDs[i]] = mappedIds[i];

            // Only the entry's own directory is created here; the callback creates each downloaded
            // item's directory.
            Paths.EnsureDirectoryExists(Path.GetDirectoryName(filename));

            _imageLookup = new Dictionary<long, ExportSectionItem>(mappedIds.Length);
            var toDownload = new FastDictionaryList<Meldatec.MediaService.ImageRenditionType, long>();
            foreach (var rendition in p.Images.Keys)
            {
                foreach (var item in p.Images[rendition])
                {
                    // Every item counts toward the total, including ones satisfied from cache.
                    _totalSize += item.Size;

                    // Check to see if we can satisfy from cache
                    var fb = Cache.FileCache[item.ImageID, item.RenditionID];
                    if (fb != null)
                    {
                        // The cached copy is made right away, and its size is then counted as
                        // already transferred.
                        fb.CopyTo(item.ImageID, item.RenditionID, item.Filename);

                        _basePosition += item.Size;
                    }
                    else
                    {
                        // Each uncached item's ImageID must be one of the operation's image IDs,
                        // or this lookup throws.
                        long mappedId = imageIds[item.ImageID];

                        toDownload.Add(rendition, new long[] { mappedId });
                        _imageLookup[mappedId] = item;
                    }
                }
            }

            // Cancellation is checked after the cache copies, so files copied from cache may
            // already exist when the operation returns as cancelled.
            bool cancelled = Cache.Exporter.QueryEntryCancelled(entry);
            if (cancelled)
            {
                _cancelled = true;
                return OperationResult.Success;
            }
            Cache.Exporter.OnEntryStarted(entry);


            var options = new DownloadImageSetOptions();
            options.Tag = entry;
            options.DontMarkPresent = true;
            options.DownloadCompleted = DownloadCompletedCallback;
            options.DownloadProgressed = DownloadProgressedCallback;
            options.DownloadShouldContinue = DownloadShouldContinueCallback;
            // This callback receives each finished temp file and moves it into place.
            options.DownloadImageCompleted = DownloadImageCompletedCallback;

            // Download any remaining images
            foreach (var rendition in toDownload.Keys)
            {
                foreach (var imageId in toDownload[rendition])
                {
                    // Each image is fetched in its own call, so a cancel or failure stops the
                    // remaining downloads and leaves the files already written in place.
                    var imageSetResult = Cache.DataTransfer.DownloadImageSet(SessionCookie, UserID, albumId.Value, new long[] { imageId }, rendition, options);
                    if (imageSetResult.Cancelled)
                    {
                        _cancelled = true;
                        return OperationResult.Success;
                    }

                    // A move failure is seen here only after the call that produced it returns.
                    if (!imageSetResult.Successful || _moveFailed)
                        return GeneralError(Meldatec.MediaService.ReturnCode.PC_GENERAL);

                    // Don't bother futzing with individual cached/markpresent files - we will get those after the export
                }
            }

            return OperationResult.Success;
        }

        public override void OnComplete(OperationResult result)
        {
            CommandManager.InvalidateRequerySuggested();

            base.OnComplete(result);
        }

        private void DownloadCompletedCallback(object tag, DataTransferCode returnCode)
        {

        }

        private void DownloadProgressedCallback(object tag, long position, long size)
        {
            ExportEntry entry = tag as ExportEntry;

            // Progress is reported across the whole entry. For example, with a total of 300, 100
            // already done and the current download at 40, the exporter receives 140 of 300.
            Cache.Exporter.OnEntryUpdated(entry, _basePosition + position, _totalSize);
        }

        /// <summary>
        /// IDs not in the lookup are ignored. Otherwise the item's size is added to the progress
        /// base and the temp file is moved to its filename, replacing a file already there. A failed
        /// move deletes the temp file and fails the operation, and false is returned in every case.
        /// </summary>
        private bool DownloadImageCompletedCallback(object tag, long imageId, string tempFile)
        {
            ExportSectionItem item;
            if (!_imageLookup.TryGetValue(imageId, out item))
                return false;

            // The size is counted before the move, so progress advances even when the move fails.
            _basePosition += item.Size;

            Paths.EnsureDirectoryExists(Path.GetDirectoryName(item.Filename));
            try
            {
                // The existing file is deleted first because File.Move throws when the destination
                // already exists.
                if (File.Exists(item.Filename))
                    File.Delete(item.Filename);
                File.Move(tempFile, item.Filename);
            }
            catch
            {
                _moveFailed = true;
                // A failed cleanup is swallowed so it cannot replace the move failure; in that
                // case the temp file may remain.
                try { File.Delete(tempFile); } catch { }
            }

            return false;
        }
    }
}
