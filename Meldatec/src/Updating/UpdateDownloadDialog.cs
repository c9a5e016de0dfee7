/*
 * Downloads the pending update installer into a temporary file and shows its progress through
 * three dependency properties on this window. When the window loads, Begin is queued at idle
 * priority. Begin reads the target version from UpdateState, sets up a WebClient and starts an
 * asynchronous download, whose progress and completion handlers update the window. The flags
 * _canClose, _isClosing and _downloadCompleted are shared by the Closing handler, the cancel
 * button and the completion handler, so that a close attempt prompts the user unless the download
 * has already finished or been abandoned. On success the file path is stored in
 * UpdateState.UpdatePackageFile, and ModelAction reports ExitForUpdate.
 */
using System;
using System.Windows;
using System.Net;
using Meldatec.UI;
using System.Windows.Controls;
using System.IO;
using Meldatec.Utilities;

namespace Meldatec.Updating
{
    /// <summary>
    /// Interaction logic for UpdateDownloadDialog.xaml
    /// </summary>
    public partial class UpdateDownloadDialog : Window, IModelWindow
    {
        /// <summary>
        /// Set to true when any instance is constructed; this class never sets it back to false.
        /// </summary>
        public static bool IsShown;

        /// <summary>
        /// Temporary file that receives the installer; each call to Begin creates a new one.
        /// </summary>
        string _localFile;
        WebClient _client;
        /// <summary>
        /// True only after a download finished without error or cancellation; it makes ModelAction
        /// return ExitForUpdate.
        /// </summary>
        bool _downloadCompleted;
        /// <summary>
        /// Once true, the Closing handler lets the window close without prompting. It is set after
        /// success, after the user chooses to stop, and before either error-path shutdown.
        /// </summary>
        bool _canClose;
        /// <summary>
        /// True while the Closing handler is running its prompt, so that the completion handler and
        /// Cancel_Click do not call Close re-entrantly.
        /// </summary>
        bool _isClosing;

        public UpdateDownloadDialog()
        {
            IsShown = true;
            InitializeComponent();

            Loaded += UpdateDownloadDialog_Loaded;
            Closing += UpdateDownloadDialog_Closing;
            Topmost = true;
        }

        void UpdateDownloadDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Deferring Begin to ApplicationIdle lets the window finish loading before the
            // download starts.
            Dispatcher.BeginInvoke((DummyDelegate)Begin, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        void UpdateDownloadDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closes that follow a successful download or an accepted cancel pass straight
            // through.
            if (_canClose) { return; }
            try
            {
                _isClosing = true;
                // ShouldCancel may show a blocking prompt, and the download can complete while it
                // is open; that is why _isClosing is raised around the call.
                if (ShouldCancel())
                {
                    var application = Application.Current;
                    if (application != null)
                    {
                        // The user chose to continue later, so the whole application is shut down
                        // explicitly rather than only this window.
                        application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                        application.Shutdown();
                    }
                    return;
                }
                else
                {
                    // Keep the window open; the download carries on.
                    e.Cancel = true;
                }
            }
            finally
            {
                _isClosing = false;
            }

            // Reached only when the user chose to keep downloading. If the download completed
            // while the prompt was open, _canClose is now true and the close is allowed after all.
            if (_canClose) { e.Cancel = false; }
        }

        #region IModelWindow Members

        /// <summary>
        /// Tells the caller what to do after the window closes: ExitForUpdate once the installer is
        /// on disk, otherwise Exit.
        /// </summary>
        public ModelAction ModelAction
        {
            get
            {
                return _downloadCompleted ? ModelAction.ExitForUpdate : ModelAction.Exit;
            }
        }

        public Meldatec.Cache Cache
        {
            get { return null; }
        }

        public void UpdateRequired()
        {
        }

        #endregion

        #region Downloading

        static string GetPackageUrl(Version version)
        {
            return string.Format("{0}{1}/MeldatecSetup.exe", Meldatec.Properties.Settings.Default.UpdateURL, version);
        }

        void Begin()
        {
            // Nothing is downloaded unless a check ran and found a pending update; in that case
            // the window keeps its initial text.
            if (!UpdateState.HasChecked) { return; }
            if (!UpdateState.IsUpdatePending) { return; }

            var packageUrl = GetPackageUrl(UpdateState.LatestVersion);

            // Path.GetTempFileName creates an empty file, which DownloadFileAsync then overwrites.
            _localFile = Path.GetTempFileName();

            var proxySettings = UserSettings.Instance.NetworkSettings;
            IWebProxy proxy = null;
            // With no HTTP proxy configured, the client gets a null proxy, which WebClient treats
            // as a direct connection.
            if (proxySettings != null && proxySettings.HttpProxy != null)
            {
                proxy = new WebProxy(proxySettings.HttpProxy);
            }

            _client = new WebClient();
            _client.Proxy = proxy;
            _client.Credentials = CredentialCache.DefaultNetworkCredentials;

            _client.DownloadProgressChanged += _client_DownloadProgressChanged;
            _client.DownloadFileCompleted += _client_DownloadFileCompleted;
            // Returns at once; progress and the result arrive through the two handlers registered
            // above.
            _client.DownloadFileAsync(new Uri(packageUrl), _localFile);
        }

        void _client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            var received = e.BytesReceived;
            var total = e.TotalBytesToReceive;
            // The values are applied through the window's Dispatcher so the dependency properties
            // are set on its thread. For 512 of 2048 bytes the text reads "Downloading 512/2048
            // bytes...".
            Dispatcher.Invoke((DummyDelegate)(() =>
            {
                ProgressValue = received;
                ProgressMaximum = total;
                ProgressText = String.Format("Downloading {0}/{1} bytes...", received, total);
            }), System.Windows.Threading.DispatcherPriority.DataBind);
        }

        void _client_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // A cancelled download comes from ShouldCancel, which has already set _canClose.
            if (e.Cancelled) { return; }
            if (e.Error != null)
            {
                var result = TaskDialog.Show(this, "Error downloading updates",
                    "Meldatec was unable to download required updates. Please make sure you are connected to the internet and try again. If you continue to experience problems, please contact support.",
                    "Meldatec Update", "More Details", e.Error != null ? e.Error.ToString() : "Unknown",
                    TaskDialogButtons.None, TaskDialogIcon.Error, true,
                    new TaskDialogButtonData[]
                    {
                        new TaskDialogButtonData(0, "Try Again", true),
                        new TaskDialogButtonData(1, "Contact Support"),
                        new TaskDialogButtonData(2, "Close Meldatec")
                    });

                // A dismissed dialog counts as Close Meldatec. Both exit paths set _canClose
                // first, so the window close caused by the shutdown is not intercepted by the
                // prompt.
                if(result == null || result.ButtonData == null || result.ButtonData.Value == 2)
                {
                    _canClose = true;
                    var application = Application.Current;
                    if(application != null)
                    {
                        application.Shutdown(-1);
                    }
                }
                else if(result.ButtonData.Value == 1)
                {
                    BrowserUtils.Launch(BrowserUtils.ContactUri, true);
                    _canClose = true;
                    var application = Application.Current;
                    if (application != null)
                    {
                        application.Shutdown(-1);
                    }
                }
                else
                {
                    // Try Again restarts from scratch with a new temporary file and a new
                    // WebClient.
                    Begin();
                }
                return;
            }

            _downloadCompleted = true;
            _canClose = true;
            UpdateState.UpdatePackageFile = _localFile;
            // If the Closing handler is already running, its final check sees _canClose and lets
            // that close proceed, so Close is not called again here.
            if (_isClosing) { return; }
            try { Close(); }
            catch { }
        }

        private void Support_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            BrowserUtils.Launch(BrowserUtils.SupportUri);
        }

        bool ShouldCancel()
        {
            // No prompt is shown when closing is already permitted or when the application is
            // shutting down.
            if (_canClose) { return true; }
            var application = Application.Current;
            if (application != null && application.Dispatcher.HasShutdownStarted) { return true; }
            try
            {
                var result = TaskDialog.Show(this, "Continue download later?", "You will not be able to run Meldatec until you have downloaded the update. It is strongly recommended that you do not cancel this download.",
                    "Meldatec Update", TaskDialogButtons.None, TaskDialogIcon.Question, true,
                    new TaskDialogButtonData[]
                    {
                        new TaskDialogButtonData(0, "Keep Downloading", true),
                        new TaskDialogButtonData(1, "Continue Later")
                    });

                // Keep Downloading, a dismissed dialog and a dialog that throws all leave the
                // download running.
                if (result == null || result.ButtonData == null || result.ButtonData.Value == 0) { return false; }
            }
            catch (Exception)
            {
                return false;
            }
            _canClose = true;
            // Cancelling raises DownloadFileCompleted with Cancelled set, and that handler returns
            // at once.
            _client.CancelAsync();
            return true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            
            var shouldCancel = ShouldCancel();
            if (!shouldCancel) { return; }

            // Avoids calling Close while the Closing handler is already running.
            if (_isClosing) { return; }
            try { Close(); }
            catch { }
        }

        /// <summary>
        /// The defaults show 0 of a maximum of 1 with "Starting download..." until the first
        /// progress event.
        /// </summary>
        public static readonly DependencyProperty ProgressValueProperty = DependencyProperty.Register("ProgressValue", typeof(double),
            typeof(UpdateDownloadDialog), new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty ProgressMaximumProperty = DependencyProperty.Register("ProgressMaximum", typeof(double),
            typeof(UpdateDownloadDialog), new UIPropertyMetadata(1.0));

        public static readonly DependencyProperty ProgressTextProperty = DependencyProperty.Register("ProgressText", typeof(string),
            typeof(UpdateDownloadDialog), new UIPropertyMetadata("Starting download..."));

        public double ProgressValue
        {
            get { return (double)GetValue(ProgressValueProperty); }
            set { SetValue(ProgressValueProperty, value); }
        }

        public double ProgressMaximum
        {
            get { return (double)GetValue(ProgressMaximumProperty); }
            set { SetValue(ProgressMaximumProperty, value); }
        }

        public string ProgressText
        {
            get { return (string)GetValue(ProgressTextProperty); }
            set { SetValue(ProgressTextProperty, value); }
        }
        #endregion

        /// <summary>
        /// Parameterless delegate type that lets method groups and lambdas be passed to
        /// Dispatcher.BeginInvoke and Dispatcher.Invoke.
        /// </summary>
        delegate void DummyDelegate();
    }
}
