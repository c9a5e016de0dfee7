/*
 * Runs after an import into one album. If the album keeps its dates automatically, it recomputes
 * the date range, saves it locally, re-sorts the albums and pushes the new start and end dates to
 * the media service; it then reports images whose error flag is set. Create records the album's
 * StartDate and EndDate as changes and stores the imported image ids as parameters. The error
 * report is bucketed by flag and posted to the WPF dispatcher, where ErrorDialog builds the
 * message and shows a task dialog. Failures while posting or showing the dialog are swallowed, so
 * they never change the operation's result.
 */
using System;
using System.IO;
using System.Windows;

using MeldatecUtilities;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Backend;

namespace Meldatec.Operations
{
    /// <summary>
    /// Holds local image ids, which ExecuteCore looks up directly in the data cache.
    /// </summary>
    [Serializable]
    public class ImportBarrierParameters : OperationParameters
    {
        // definitiions of imageIds
        public long[] ImageIDs;
    }

    [OperationOpcode(OperationOpcode.ImportBarrier)]
    public class ImportBarrierImpl : OperationImpl
    {
        public ImportBarrierImpl(Cache cache, Operation operation) : base(cache, operation) { }
        
        /// <summary>
        /// The image ids go only into the parameters, not into the operation's image list.
        /// </summary>
        public static Operation Create(DataCache dataCache, long albumId, long[] imageIds)
        {
            OperationChange[] changes = new OperationChange[] { 
                OperationChange.Create<LocalAlbum>(albumId, "StartDate"),
                OperationChange.Create<LocalAlbum>(albumId, "EndDate"),
            };
            Operation operation =Operation.Create(dataCache, typeof(ImportBarrierImpl), OperationPriority.VeryHigh, changes, albumId, null, null, null, null);

            ImportBarrierParameters parameters = new ImportBarrierParameters();
            parameters.ImageIDs = imageIds;
            operation.AddParameters(parameters);

            return operation;
        }

        // Core Execute function
        protected override OperationResult ExecuteCore()
        {
            // map operation parameters to local parameters
            long? albumId = ServiceAlbumID;

            // assert paramaters
            if (!AssertParameter(albumId.HasValue))
                return ParameterError("albumId == null");

            //
            // update album dates, if needed
            //
            long localAlbumId = Operation.AlbumID.Value;
            // The local album id is used for cache lookups and updates, while the service id read
            // above is used only in the service call.
            LocalAlbum localAlbum = Cache.DataCache.GetObject<LocalAlbum>(Connection, localAlbumId, 0);
            // A missing local album ends the operation with Success, skipping both the date update
            // and the error report.
            if (localAlbum == null)
                return OperationResult.Success;

            // update album dates if in auto mode
            if (localAlbum.AutoDate)
            {
                DateTime startDate;
                DateTime endDate;
                // When no range is found, the dates are left alone and execution falls through to
                // the error report.
                if (localAlbum.GetDateRange(out startDate, out endDate))
                {
                    ObjectChange[] changes;
                    using (UpdateContext commit = new UpdateContext(localAlbum))
                    {
                        localAlbum.StartDate = startDate; // do it this way so that accessor logic is followed correctly by update context
                        localAlbum.EndDate = endDate;     // do it this way so that accessor logic is followed correctly by update context
                        // The changes are copied out inside the using block, while the context
                        // still holds them.
                        changes = commit.Changes.ToArray();
                    }
                    // No changed dates, or a failed local update on the next line, also return
                    // Success before the error report is reached.
                    if (changes.Length == 0)
                        return OperationResult.Success;
                    if (!Cache.DataCache.UpdateObject<LocalAlbum>(Connection, localAlbumId, changes))
                        return OperationResult.Success;

                    // sort albums
                    LocalRoot localRoot = Cache.GetLocalRoot();
                    // Re-sorting happens only after the new dates are stored locally and before
                    // the service call, so it is done even if that call later fails.
                    localRoot.SortAlbums();

                    // update album service
                    int? albumVersion = GetVersion<LocalAlbum>();
                    if (!AssertParameter(albumVersion.HasValue, "Album version not found"))
                        return ParameterError("albumVersion == null");

                    // force date to be serialized on album
                    Album serviceAlbum = new Album();
                    serviceAlbum.owner_uid = UserID;
                    serviceAlbum.album_id = albumId.Value;
                    serviceAlbum.start_date = startDate;
                    serviceAlbum.end_date = endDate;

                    // call service on album info
                    int[] newAlbumVersions = null;
                    ReturnCode albumRetVal = ReturnCode.GENERIC;
                    // Up to four attempts: exceptions are retried, the fourth returns
                    // ServiceError, and any returned code ends the loop.
                    for (int i = 0; i <= 3; i++)
                    {
                        try
                        {
                            albumRetVal = Service.UpdateAlbums(SessionCookie, UserID,
                                new long[] { albumId.Value }, new int[] { albumVersion.Value }, serviceAlbum,
                                new string[] { "start_date", "end_date" }, out newAlbumVersions);
                        }
                        catch (Exception e)
                        {
                            NetworkFailure(e);
                            if (i == 3)
                            {
                                return ServiceError(e);
                            }
                            continue;
                        }
                        break;
                    }

                    // map service return values to operation result / update object model
                    if (albumRetVal == ReturnCode.SUCCESS)
                    {
                        if (!AssertParameter(newAlbumVersions != null, "Updated album versions is null"))
                            return SuccessError("newAlbumVersions == null");
                        // One album id was sent, so exactly one new version is expected.
                        if (!AssertParameter(newAlbumVersions.Length == 1, "Updated album version length mismatch"))
                            return SuccessError("newAlbumVersions != 1");

                        UpdateVersion<LocalAlbum>(newAlbumVersions[0]);
                    }
                    else
                    {
                        return GeneralError(albumRetVal);
                    }
                }
            }

            //
            // show notification of errors on images
            //
            ImportBarrierParameters parameters = Operation.Parameters as ImportBarrierParameters;
            // A missing parameters object skips the report. Images absent from the cache, or with
            // an ErrorFlag of zero or less, are left out.
            if (parameters != null)
            {
                // Images are grouped by their ErrorFlag value, so each kind of error can be
                // counted separately.
                DictionaryList<int, LocalImage> errorBuckets = new DictionaryList<int,LocalImage>();
                foreach (long imageID in parameters.ImageIDs)
                {
                    LocalImage image = Cache.DataCache.GetObject<LocalImage>(Connection, imageID, 0);
                    if ((image != null) && (image.ErrorFlag > 0))
                         errorBuckets.Add(image.ErrorFlag, image);
                }
                // The dialog is posted only when at least one flagged image was found.
                if (errorBuckets.KeyCount > 0)
                {
                    // NOTE: show error notificaiton
                    try
                    {
                        PostErrorDialog(errorBuckets);
                    }
                    catch
                    {
                    }
                }
            }

            return OperationResult.Success;
        }

        // The dispatcher post, in a method of its own so ExecuteCore loads where WPF is absent.
        private void PostErrorDialog(DictionaryList<int, LocalImage> errorBuckets)
        {
            // BeginInvoke queues the call and returns at once. ExecuteCore therefore returns
            // Success before the dialog appears, and exceptions raised inside ErrorDialog do not
            // reach the catch there.
            Application app = Application.Current;
            if (app != null)
            {
                // The dialog is posted to the dispatcher at idle priority so it runs
                // on the UI thread. With no WPF application there is nothing to show.
                // ExecuteCore swallows failures here so they never fail the operation.
                app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new ErrorDialogDelegate(ErrorDialog), errorBuckets);
            }
        }

        /// <summary>
        /// A typed delegate matching ErrorDialog, so BeginInvoke can pass the buckets as its single
        /// argument.
        /// </summary>
        private delegate void ErrorDialogDelegate(DictionaryList<int, LocalImage> errorBuckets);
        private void ErrorDialog(DictionaryList<int, LocalImage> errorBuckets)
        {
            Meldatec.UI.MainWindow mainWindow = Meldatec.UI.MainWindow.FindMainWindow();

            string message = String.Empty;
            // Only flag 1 produces text; for any other flag the message stays empty.
            if (errorBuckets.ContainsKey(1))
            {
                int errorCount = errorBuckets[1].Count;
                // The count is joined into the format string and the limit goes into {0} as whole
                // minutes. For example, two flagged videos and a 600-second maximum give: 2 videos
                // could not be imported because they are over the limit of 10m, followed by the
                // rest of the sentence.
                message = String.Format(errorCount + ((errorCount == 1) ? " video" : " videos") + " could not be imported because " + ((errorCount == 1) ? "it is" : "they are") + " over the limit of {0}m. The videos are marked with error icons, and will not be uploaded.", (int)(CommonSettings.Global.MaximumVideoSeconds / 60f));
            }

            // This runs on the dispatcher after ExecuteCore has returned, so a failure here has to
            // be swallowed locally rather than by ExecuteCore.
            try
            {
                Meldatec.UI.TaskDialog.Show(mainWindow, "Unable to Import Items", message, "Meldatec", Meldatec.UI.TaskDialogButtons.OK);
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Unlike the other operations here, it requests no revalidation and defers entirely to the
        /// base failure handling.
        /// </summary>
        protected override FailureState OnFailure()
        {
            return base.OnFailure();
        }
    }
}
