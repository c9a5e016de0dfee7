/*
 * Exports one image or video to the file named by an export entry. Create packs the album, section
 * and image IDs into an operation and carries the entry in its temporary parameters. ExecuteCore
 * reads the target filename and export modes from the entry, picks a rendition type and checks for
 * cancellation. It then downloads that rendition through the data-transfer layer and copies the
 * file-cache copy to the target filename. Download progress is passed to the exporter while the
 * transfer runs, and OnComplete refreshes command state once the operation ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;

using Meldatec.Backend;
using Meldatec.ObjectModel;

namespace Meldatec.Operations
{
    [Ephemeral]
    [OperationOpcodeAttribute(OperationOpcode.ExportImage, IsWrite = false)]
    public class ExportImageImpl : BaseExportImpl
    {
        public ExportImageImpl(Cache cache, Operation operation)
            : base(cache, operation)
        {

        }

        /// <summary>
        /// The entry goes into TemporaryParameters, and ExecuteCore reads it back by casting that
        /// object to ExportImageParameters, so this operation must be built through this method.
        /// </summary>
        public static Operation Create(DataCache dataCache, long albumId, long sectionId, long imageId, ExportEntry entry)
        {
            var op = Operation.Create(dataCache, typeof(ExportImageImpl), OperationPriority.Normal, null, albumId, sectionId, imageId, null, null);
            ExportImageParameters p = new ExportImageParameters();
            p.Entry = entry;
            op.TemporaryParameters = p;

            return op;
        }

        protected override OperationResult ExecuteCore()
        {
            long? albumId = ServiceAlbumID;
            long? imageId = ServiceImageID;

            // The service IDs are nullable because a local ID may have no service mapping yet, and
            // a missing one ends the operation before any file work.
            if (!AssertParameter(albumId.HasValue))
                return ParameterError("albumId == null");
            if (!AssertParameter(imageId.HasValue))
                return ParameterError("imageId == null");

            // A null App.Current means the application is closing, so no dispatcher is available
            // for reading the entry; the error is reported as transient.
            var app = App.Current;
            if (app == null)
                return TransientError("App is shutting down, cannont continue");

            ExportEntry entry = (Operation.TemporaryParameters as ExportImageParameters).Entry;
            _entry = entry;


            string filename;
            ExportImageMode iMode;
            ExportVideoMode vMode;
            // The application dispatcher is passed so the filename and both modes can be read from
            // the entry.
            ExtractEntryInfo(app.Dispatcher, entry, out filename, out iMode, out vMode);

            // The local image is looked up by its local ID, while the download below uses the
            // mapped service ID.
            LocalImage image = Cache.DataCache.GetObject<LocalImage>(Connection, Operation.ImageID.Value, 1);
            if (!AssertParameter(image != null, "Image not found in cache - removed from underneath us?"))
                return ParameterError("image == null");

            // Full is the default, and a mode that matches no case keeps it. Videos choose by
            // video mode (Still gives Normal, Video gives Full), and other images choose by image
            // mode (Web gives Normal, Full gives Full).
            Meldatec.MediaService.ImageRenditionType rType = Meldatec.MediaService.ImageRenditionType.Full;
            if (image.IsVideo)
            {
                switch (vMode)
                {
                    case ExportVideoMode.Still:
                        rType = Meldatec.MediaService.ImageRenditionType.Normal;
                        break;
                    case ExportVideoMode.Video:
                        rType = Meldatec.MediaService.ImageRenditionType.Full;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (iMode)
                {
                    case ExportImageMode.Web:
                        rType = Meldatec.MediaService.ImageRenditionType.Normal;
                        break;
                    case ExportImageMode.Full:
                        rType = Meldatec.MediaService.ImageRenditionType.Full;
                        break;
                    default:
                        break;
                }
            }

            // A Full request uses FullRendition, and a missing rendition of either kind falls back
            // to NormalRendition. For example, a Full-mode image with no full rendition exports
            // its normal rendition.
            LocalImageRendition rendition;
            if (rType == Meldatec.MediaService.ImageRenditionType.Full)
                rendition = image.FullRendition;
            else
                rendition = image.NormalRendition;
            if (rendition == null)
                rendition = image.NormalRendition;

            if (!AssertParameter(rendition != null, "Unable to find any valid rendition for image export {0}", image.UniqueID))
                return ParameterError("rendition == null");

            // A cancelled entry returns Success with _cancelled set, so no error is shown. The
            // check comes before OnEntryStarted, so a cancelled entry is never reported as
            // started.
            bool cancelled = Cache.Exporter.QueryEntryCancelled(entry);
            if (cancelled)
            {
                _cancelled = true;
                return OperationResult.Success;
            }

            Cache.Exporter.OnEntryStarted(entry);

            // The target directory is created before the download so the copy at the end has
            // somewhere to write.
            Paths.EnsureDirectoryExists(Path.GetDirectoryName(filename));

            var options = new DownloadImageSetOptions();
            // The entry set as Tag is handed back to the progress callback as its tag argument.
            options.Tag = entry;
            options.DownloadCompleted = DownloadCompletedCallback;
            options.DownloadProgressed = DownloadProgressedCallback;
            options.DownloadShouldContinue = DownloadShouldContinueCallback;

            // Only this one service image ID is requested, at the chosen rendition type; a cancel
            // during the transfer is treated like the earlier cancel.
            var imageSetResult = Cache.DataTransfer.DownloadImageSet(SessionCookie, UserID, albumId.Value, new long[] { imageId.Value }, rType, options);
            if (imageSetResult.Cancelled)
            {
                _cancelled = true;
                return OperationResult.Success;
            }

            // On success the downloaded file is taken from the file cache by rendition and copied
            // to the filename. A missing cache entry or a failed copy gives PC_GENERAL, and a
            // failed download passes on the service's own code.
            if (imageSetResult.Successful)
            {
                var fb = Cache.FileCache[rendition];
                if (fb != null)
                {
                    var rv = fb.CopyTo(image.UniqueID, rendition.UniqueID, filename);

                    if (rv)
                        return OperationResult.Success;
                    else
                        return GeneralError(Meldatec.MediaService.ReturnCode.PC_GENERAL);
                }
                else
                    return GeneralError(Meldatec.MediaService.ReturnCode.PC_GENERAL);
            }
            else
                return GeneralError(imageSetResult.ServiceCode);
        }

        public override void OnComplete(OperationResult result)
        {
            // Commands are asked to requery so that anything whose CanExecute depends on this
            // export updates once it ends.
            CommandManager.InvalidateRequerySuggested();

            base.OnComplete(result);
        }

        private void DownloadCompletedCallback(object tag, DataTransferCode returnCode)
        {

        }

        /// <summary>
        /// Position and size are forwarded unchanged, because this download is the whole entry.
        /// </summary>
        private void DownloadProgressedCallback(object tag, long position, long size)
        {
            ExportEntry entry = tag as ExportEntry;

            Cache.Exporter.OnEntryUpdated(entry, position, size);
        }
    }
}
