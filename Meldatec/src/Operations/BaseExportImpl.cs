/*
 * Shared base for export operations. It reads an export entry's target file and modes on the UI
 * dispatcher, and reports the entry's outcome to the exporter when the operation completes or
 * fails.
 */
using Meldatec.Backend;
using Meldatec.ObjectModel;

using System.Windows.Threading;

namespace Meldatec.Operations
{
    public abstract class BaseExportImpl : OperationImpl
    {
        /// <summary>
        /// Never set in this class; when true, OnComplete reports the entry as cancelled instead of
        /// finished.
        /// </summary>
        protected bool _cancelled;
        protected ExportEntry _entry;

        public BaseExportImpl(Cache cache, Operation operation) : base(cache, operation)
        {
        }

        protected void ExtractEntryInfo(Dispatcher dispatcher, ExportEntry entry, out string targetFile, out ExportImageMode imageMode, out ExportVideoMode videoMode)
        {
            // Sync entry information from the UI thread
            string targetFileInner = null;
            ExportImageMode imageModeInner = ExportImageMode.Full;
            ExportVideoMode videoModeInner = ExportVideoMode.Video;
            // Invoke runs the delegate synchronously on the dispatcher's thread, so the inner
            // locals are filled before they are copied out. The locals are needed because an
            // anonymous method cannot capture out parameters.
            dispatcher.Invoke(DispatcherPriority.DataBind, new DummyDelegate(delegate
            {
                targetFileInner = entry.TargetFile;
                imageModeInner = entry.ImageMode;
                videoModeInner = entry.VideoMode;
            }));
            targetFile = targetFileInner;
            imageMode = imageModeInner;
            videoMode = videoModeInner;
        }

        protected override FailureState OnFailure()
        {
            Cache.Exporter.OnEntryFinished(_entry, false);
            RequestValidate<LocalRoot>();
            RequestValidate<LocalAlbum>();
            return FailureState.Recoverable;
        }

        public override void OnComplete(OperationResult result)
        {
            if (_cancelled)
                Cache.Exporter.OnEntryCancelled(_entry);
            else
                Cache.Exporter.OnEntryFinished(_entry, result == OperationResult.Success);
        }

        /// <summary>
        /// Returns false once the exporter reports the entry passed as tag as cancelled.
        /// </summary>
        protected bool DownloadShouldContinueCallback(object tag)
        {
            ExportEntry entry = tag as ExportEntry;
            return !Cache.Exporter.QueryEntryCancelled(entry);
        }

        private delegate void DummyDelegate();
    }
}
