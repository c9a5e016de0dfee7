namespace Meldatec
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Meldatec.Backend;
    using Meldatec.Diagnostics;
    using Meldatec.Shell;
    using Meldatec.UI;
    using Meldatec.UI.Dialogs;
    using Meldatec.Updating;

    /// <exclude/>
    public class App : Application
    {
        /// <summary>
        /// Set by the model loop while MainWindow is open. The application's Windows collection is
        /// read separately by CurrentModelWindow.
        /// </summary>
        public MainWindow RealMainWindow;

        ImportListener _importListener;

        /// <summary>
        /// Hooks the application lifetime events here, before Run is called, so Startup is not
        /// missed.
        /// </summary>
        public App()
        {
            Startup += this.App_Startup;
            Exit += this.App_Exit;
            SessionEnding += App_SessionEnding;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            Activated += App_Activated;
            Deactivated += App_Deactivated;
        }

        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment. This entry point creates the
        /// App and blocks in Run until the application exits.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            App app = new App();
            app.Run();
        }

        /// <summary>
        /// Loads the settings, starts the update check and the import hand-over, then runs the
        /// model windows one after another until one of them ends the program.
        /// </summary>
        void App_Startup(object sender, StartupEventArgs e)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Program.InSafeMode = Array.Exists(e.Args, arg => string.Equals(arg, "/safe", StringComparison.OrdinalIgnoreCase))
                || (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

            UserSettings.Load(Path.Combine(Paths.GetRootCachePath(), "UserSettings.xml"));
            UpdateState.Load();
            UpdateState.Detected += UpdateState_Detected;
            Reporter.CurrentVersionString = Cache.ClientVersion;
            Program.BeginUpdateDetection(Meldatec.Properties.Settings.Default.UpdateURL, Cache.AppVersion);

            // The still-image launch is registered with Windows' Sti.dll, which exists nowhere else.
            try { Acquisition.Register(); }
            catch (Exception) { }
            _importListener = new ImportListener(Launcher.PipeName);
            ImportListener.EnqueueCommandLine(e.Args);

            if (Program.InSafeMode)
                RunSafeMode();

            Connectivity.NetworkSettings = UserSettings.Instance.NetworkSettings;
            Connectivity.NetworkSettingsChanged += Connectivity_NetworkSettingsChanged;

            RunModelWindows(UpdateState.IsUpdatePending ? null : Program.AutoLogin());
            Shutdown();
        }

        /// <summary>
        /// Safe mode starts with the local caches: the one picked is opened in the diagnostics
        /// window or deleted, until the picker is cancelled; then the network settings.
        /// </summary>
        void RunSafeMode()
        {
            while (true)
            {
                DebugUserPicker picker = new DebugUserPicker();
                if (picker.ShowDialog() != true)
                    break;
                if (picker.Action == DebugUserAction.Delete)
                    DataManagement.DeleteUser(picker.UserID.Value);
                else
                    new DebugWindow(picker.UserID.Value).ShowDialog();
            }
            new NetworkTools().ShowDialog();
        }

        /// <summary>
        /// The model loop: the update download while an update is pending, else the sign-in
        /// dialog unless a cache is signed in, else MainWindow for that cache. After MainWindow
        /// its ModelAction says whether to exit, sign in again or download the update.
        /// </summary>
        void RunModelWindows(Cache cache)
        {
            while (!Dispatcher.HasShutdownStarted)
            {
                if (UpdateState.IsUpdatePending)
                {
                    if (cache != null)
                        cache.Dispose();
                    UpdateDownloadDialog download = new UpdateDownloadDialog();
                    download.ShowDialog();
                    // The package is the setup program, saved under a temporary name.
                    if (download.ModelAction == ModelAction.ExitForUpdate)
                        Process.Start(new ProcessStartInfo(UpdateState.UpdatePackageFile) { UseShellExecute = false });
                    return;
                }

                if (cache == null)
                {
                    LoginDialog login = new LoginDialog();
                    login.ShowDialog();
                    if (login.ModelAction == ModelAction.ShowMainWindow)
                        cache = login.Cache;
                    else if (login.ModelAction != ModelAction.DownloadUpdate)
                        return;
                    continue;
                }

                MainWindow main = new MainWindow(cache);
                RealMainWindow = main;
                MainWindow = main;
                main.ShowDialog();
                RealMainWindow = null;
                cache.Dispose();
                cache = null;
                if (main.ModelAction == ModelAction.Exit)
                    return;
            }
        }

        /// <summary>
        /// Runs on the update check's thread: a required update closes the open model window,
        /// which leads the loop to the update download.
        /// </summary>
        void UpdateState_Detected(object sender, UpdateDetectedEventArgs e)
        {
            if (!e.IsUpdateRequired)
                return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                IModelWindow window = CurrentModelWindow;
                if (window != null)
                    window.UpdateRequired();
            }));
        }

        /// <summary>
        /// Connectivity found other settings that reach the service; they are kept for the next
        /// start.
        /// </summary>
        void Connectivity_NetworkSettingsChanged(object sender, EventArgs e)
        {
            UserSettings.Instance.NetworkSettings = Connectivity.NetworkSettings;
            UserSettings.Instance.Save();
        }

        void App_Exit(object sender, ExitEventArgs e)
        {
            if (_importListener != null)
                _importListener.Dispose();
            if (UserSettings.Instance != null)
                UserSettings.Instance.Save();
        }

        void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
        }

        /// <summary>
        /// The handler leaves Handled unset, so an unhandled dispatcher exception still ends the
        /// process.
        /// </summary>
        void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Reporter.Report(ReportEvent.FromException(RealMainWindow != null ? RealMainWindow.Cache.Credentials : null,
                "App.DispatcherUnhandledException", e.Exception, false), false);
        }

        void App_Activated(object sender, EventArgs e)
        {
        }

        void App_Deactivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Returns the first open window that implements IModelWindow, in the order of the Windows
        /// collection. Returns null when no such window is open.
        /// </summary>
        public IModelWindow CurrentModelWindow
        {
            get
            {
                foreach (Window win in Windows)
                {
                    if (win is IModelWindow) return (IModelWindow)win;
                }
                return null;
            }
        }
    }
}

namespace Meldatec.Backend
{
    using System;
    using System.Collections.Generic;
    using Meldatec.MediaService;

    #region Attributes

    public sealed class NoServiceRequiredAttribute : Attribute
    {
        public NoServiceRequiredAttribute() : base() { }
    }

    public sealed class ExclusiveAttribute : Attribute
    {
        public ExclusiveAttribute() : base() { }
    }

    public sealed class EphemeralAttribute : Attribute
    {
        public EphemeralAttribute() : base() { }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class SessionOnlyAttribute : Attribute
    {
        public SessionOnlyAttribute() : base() { }
    }

    #endregion //Attributes

    #region Service/Data Transfer

    /// <summary>
    /// Holds final results of an operation that is processing a list of images and creating a new image
    /// set, where the clients need to know which image set that is and the media service unique IDs.
    /// </summary>
    public class ImageSetResult
    {
        #region Fields

        /// <summary>
        /// Every constructor sets Code, and Successful depends on it alone. A non-OK ServiceCode or
        /// a stored Exception does not change Successful.
        /// </summary>
        public readonly DataTransferCode Code;
        public readonly ReturnCode ServiceCode;
        public readonly Exception Exception;
        public long[] ImageIDs;
        public bool Cancelled;

        #endregion //Fields

        #region Constructors

        /// <summary>
        /// Use this constructor when the call to the media service returns ReturnCode.OK or another
        /// positive value, or in client-side actions (batch downloads).
        /// </summary>
        /// <param name="code"></param>
        public ImageSetResult(DataTransferCode code)
        {
            Code = code;
            // The client-side path has no service call, so it records OK as the service code.
            ServiceCode = ReturnCode.OK;
        }

        /// <summary>
        /// Use this constructor for service transactions (FileUpload) in which created media objects
        /// are returned.
        /// </summary>
        /// <param name="code"></param>
        public ImageSetResult(DataTransferCode code, ReturnCode serviceCode)
        {
            Code = code;
            ServiceCode = serviceCode;
        }

        /// <summary>
        /// Use this constructor when there is an unexpected exception in an operation.
        /// </summary>
        /// <param name="code"></param>
        /// <param name="ex"></param>
        public ImageSetResult(DataTransferCode code, Exception ex)
        {
            Code = code;
            // An exception result still reports OK as the service code. Callers should check
            // Exception or Code rather than ServiceCode.
            ServiceCode = ReturnCode.OK;
            Exception = ex;
        }

        #endregion //Constructors

        #region Properties

        public bool Successful
        {
            get { return Code == DataTransferCode.Success; }
        }
        
        #endregion //Properties
    }

    public class DownloadImageSetOptions
    {
        #region Fields
        
        public DownloadShouldContinueCallback DownloadShouldContinue;
        public DownloadCompletedCallback DownloadCompleted;
        public DownloadProgressedCallback DownloadProgressed;
        public DownloadImageCompletedCallback DownloadImageCompleted;
        public object Tag;
        public bool DontMarkPresent;
        /// <summary>
        /// Maps one long ID to another, presumably service IDs to local unique IDs as the name
        /// suggests. Whether it may be null is not checked here.
        /// </summary>
        public Dictionary<long, long> ServiceToUniqueIDs;

        #endregion //Fields
    }

    #endregion //Service/Data Transfer
}
