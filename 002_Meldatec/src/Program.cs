namespace Meldatec
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Threading;
    using Meldatec.UI;

    /// <exclude/>
    public class App : Application
    {
        /// <summary>
        /// Set by code outside this class. The application's Windows collection is read separately
        /// by CurrentModelWindow.
        /// </summary>
        public MainWindow RealMainWindow;


        /// <summary>
        /// Hooks the application lifetime events here, before Run is called, so Startup is not
        /// missed. The handlers below are currently empty.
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

        void App_Startup(object sender, StartupEventArgs e)
        {
        }

        void App_Exit(object sender, ExitEventArgs e)
        {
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
