using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.BinaryDB;
using Meldatec.Credentials;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Xunit;

namespace Meldatec.Tests
{
    /// <summary>
    /// A signed-in Cache with the layers beneath its screens, for the job tests. Cache.Login cannot
    /// run under Mono: Cache.Load goes on to build the ImageCache (and FullSizeQueue), whose
    /// constructors and worker threads name WPF types. So this signs in as Cache.Login does and
    /// then makes, in Load's order and into Cache's own fields, the parts Load makes before them:
    /// DataCache, FileCache, MiscCache, Importer, WorkQueue, the background task thread, Validator,
    /// DataTransfer, the thumbnail store, Exporter and SearchEngine; then goes online as Cache's Connected handler does (see Open).
    /// The jobs then run through Cache's own methods or, where one of those names WPF, through the
    /// operation its background task would queue.
    /// </summary>
    sealed class Engine : IDisposable
    {
        public readonly StandIn StandIn;
        public Cache Cache;
        static readonly string Root = Path.Combine(Path.GetTempPath(), "meldatec-engine-" + Guid.NewGuid().ToString("N"));

        public Engine()
        {
            // What App_Startup sets up before anyone signs in.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            FactoryImpl.Setup();
            UserSettings.Load(Path.Combine(Paths.GetRootCachePath(), "UserSettings.xml"));
            Connectivity.NetworkSettings = UserSettings.Instance.NetworkSettings;
            Program.UpdateDetectionCompleted = true;
            StandIn = new StandIn();
        }

        /// <summary>Cache.Login up to PostLoginLoad; then Open.</summary>
        public ReturnCode SignIn(string password)
        {
            Session session;
            long? userId;
            bool firstLogin, migrate;
            MeldatecNode home, media;
            ReturnCode code = Cache.GetLoginService().Authenticate(StandIn.Email, password, true, null, out session, out userId, out firstLogin, out home, out media, out migrate);
            if (code != ReturnCode.PFOk)
                return code;
            // Paths keeps the first cache root it was given, so tests share it; each stand-in
            // numbers its users alike, so a first sign-in starts from no local cache.
            if (Cache == null)
                DataManagement.DeleteUser(userId.Value);
            UserCredentials credentials = new UserCredentials(0, StandIn.Email);
            credentials.UserID = userId.Value;
            credentials.SessionCookie = session.session_cookie;
            Cache.AddUserCredentials(credentials);
            UserSettings.Instance.LastUserID = userId.Value;
            UserSettings.Instance.Save();
            Cache = new Cache(credentials);
            Cache.SetupService(home, media);
            return Open(true);
        }

        /// <summary>A new Cache for the saved user, signed in with LoginFromPreferences.</summary>
        public ReturnCode SignInAgain()
        {
            Close();
            Cache = new Cache(Cache.GetLastUser());
            LoginResult result = Cache.LoginFromPreferences();
            return result.Cache == null ? result.ReturnCode : Open(false);
        }

        // PostLoginLoad with Load cut short before the parts that need WPF.
        ReturnCode Open(bool canCreateNew)
        {
            bool created = false;
            if (DataManagement.QueryDatabaseFileStatus(Cache.UserID) == DatabaseFileStatus.Missing && canCreateNew)
            {
                DataManagement.CreateUser(Cache.UserID);
                created = true;
            }
            DataCache dataCache = new DataCache(Cache.UserID);
            dataCache.SessionCookie = Cache.SessionCookie;
            Set("_dataCache", dataCache);
            using (DataConnection dc = DataConnection.OneUse(dataCache))
                ApplicationSettings.FromDatabase(dc);
            Set("_fileCache", new FileCache(Cache.UserID));
            Set("_miscCache", new MiscCache(Cache.UserID));
            Set("_importer", new Importer(Cache));
            Set("_workQueue", new WorkQueue(Cache));
            Call("SetupTasks");
            Cache.Importer.LoadQueue();
            Cache.WorkQueue.Load();
            Set("_validator", new Validator(Cache));
            Set("_dataTransfer", new DataTransfer(Cache));
            Cache.GetLocalRoot().SortAlbums();
            BinaryDBConnection thumbnails = new BinaryDBConnection(new[] { 8 * 1024, 16384, 32 * 1024 }, 16384, 1024, 5120, true);
            if (thumbnails.Open(Path.Combine(Paths.GetFileCachePath(Cache.UserID), "Thumbnails.phandb"), true) == OpenResult.Success)
                Set("_bdb", thumbnails);
            Set("_exporter", new Exporter(Cache));
            Set("_searchEngine", new SearchEngine(Cache));
            if (created)
            {
                ReturnCode code = Cache.Validator.Validate();
                if (code != ReturnCode.OK)
                    return code;
            }
            // Online as Connectivity_Connected goes, but without queueing SetActive (which loads the
            // service's settings and queues a validation); a test that needs it queues it, as
            // ErrorPathJobTests does.
            Cache.IsActive = true;
            Cache.WorkQueue.Resume();
            return ReturnCode.OK;
        }

        void Set(string field, object value)
        {
            typeof(Cache).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Cache, value);
        }

        void Call(string method, params object[] args)
        {
            typeof(Cache).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Cache, args);
        }

        /// <summary>Waits until the background tasks and the work queue have stayed empty a while.</summary>
        public void Settle()
        {
            System.Collections.ICollection tasks = (System.Collections.ICollection)typeof(Cache).GetField("_pendingTasks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Cache);
            int quiet = 0;
            for (int i = 0; i < 600 && quiet < 6; i++)
            {
                Thread.Sleep(50);
                quiet = tasks.Count == 0 && Cache.WorkQueue.Count == 0 && !Cache.WorkQueue.IsProcessing ? quiet + 1 : 0;
            }
            if (quiet < 6)
                throw new TimeoutException("work queue still holds " + Cache.WorkQueue.Count);
        }

        void Close()
        {
            if (Cache == null || Cache.DataCache == null)
                return;
            Set("_isDisposed", true);
            Cache.WorkQueue.Dispose();
            Cache.Importer.Dispose();
            if (Cache.ThumbnailDB != null)
                Cache.ThumbnailDB.Dispose();
            ((AutoResetEvent)typeof(Cache).GetField("_taskRequest", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Cache)).Set();
        }

        public void Dispose()
        {
            Close();
            StandIn.Dispose();
        }
    }
}
