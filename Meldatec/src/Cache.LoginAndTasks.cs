/*
 * Handles the client's login sequence, the loading of the local cache afterwards, a single-thread
 * queue for background work, and the stored user credentials held in the user settings.
 * LoginFromPreferences marks the saved session active on the login service and then sets up the
 * service. PostLoginLoad then loads the cache, creating it again when allowed, and brings
 * connectivity online. EnqueueBackgroundTask puts work on a queue that one worker thread, started
 * by SetupTasks, runs in order. The static credential helpers create the store when it is missing
 * and save settings after changing it. ImageCacheEventArgs carries one image rendition and its
 * bitmap to event handlers.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Security.Cryptography;
using System.IO;
using System.Xml.Serialization;

using Meldatec.ObjectModel;
using Meldatec.MediaService;
using Meldatec.Utilities;
using Meldatec.Backend;
using Meldatec.Imaging;
using Meldatec.Credentials;
using Meldatec.Diagnostics;

namespace Meldatec
{
    public partial class Cache : IDisposable, ISink
    {
        /// <summary>
        /// Signature of every unit of queued work: it receives the parameters array stored with it
        /// in BackgroundTask and reports a CacheResult.
        /// </summary>
        private delegate CacheResult OperationBackgroundTask(object[] parameters);
        private delegate void DummyDelegate();
        private delegate void ReorderObjectDelegate(DataConnection dc);

        /// <summary>
        /// Pairs a queued operation with its arguments; both fields are readonly, so an entry does
        /// not change while it waits in the queue.
        /// </summary>
        private class BackgroundTask
        {
            public readonly OperationBackgroundTask Task;
            public readonly object[] Parameters;
            public BackgroundTask(OperationBackgroundTask task, object[] parameters)
            {
                Task = task;
                Parameters = parameters;
            }
        }

        /// <summary>
        /// Resumes a saved session without asking for a password, by marking the stored session
        /// cookie active on the login service.
        /// </summary>
        public LoginResult LoginFromPreferences()
        {
            UserCredentials credentials = _credentials;
            // Without a saved session cookie there is nothing to resume, so the method returns
            // InvalidUser before any network call.
            if (credentials.SessionCookie == null)
            {
                return new LoginResult(false, ReturnCode.InvalidUser, null, false, CacheLoadResult.Ok, null, null);
            }
            string sessionCookie = credentials.SessionCookie;
            MediaService.MediaService service = GetLoginService();
            MeldatecNode primaryNode = null;
            MeldatecNode optNode = null;
            ReturnCode code = ReturnCode.NotCurrentLicense;
            // The bounds 0..3 give up to four attempts; only an exception triggers a retry, and
            // any returned code, good or bad, ends the loop at the break.
            for (int i = 0; i <= 3; i++)
            {
                try
                {
                    code = service.SetActive(sessionCookie, ClientVersion, true, out primaryNode, out optNode);
                }
                catch
                {
                    if (i != 3)
                    {
                        continue;
                    }
                    // Reached only when the fourth attempt also throws; the call never succeeded,
                    // so failure is reported as NotCurrentLicense.
                    return new LoginResult(false, ReturnCode.NotCurrentLicense, null, false, CacheLoadResult.Ok, null, null);
                }
                break;
            }

            bool cacheFresh;
            if (ReturnCode.OK == code)
            {
                // SetupService decides which result is returned: when it reports true, the
                // credentials are attached to the result and its fourth argument is true.
                cacheFresh = SetupService(primaryNode, optNode);
                if (cacheFresh)
                {
                    return new LoginResult(true, ReturnCode.OK, this, true, CacheLoadResult.Ok, null, _credentials);
                }

                return new LoginResult(true, ReturnCode.OK, this, false, CacheLoadResult.Ok, null, null);
            }

            // Clearing LastUserID makes GetLastUser return null from now on, so a rejected session
            // is not offered again at the next start.
            UserSettings.Instance.LastUserID = 0;
            UserSettings.Instance.Save();
            return new LoginResult(true, code, null, false, CacheLoadResult.Ok, null, null);
        }

        /// <summary>
        /// Tells the server that this session is no longer active, without blocking the caller.
        /// </summary>
        public void BeginSetInactive()
        {
            MediaService.MediaService service = GetService(false);
            // With no service there is nothing to notify, and IsActive is left as it was.
            if (service == null)
            {
                return;
            }

            // IsActive is cleared at once on the calling thread, before the server call completes
            // or even starts.
            IsActive = false;
            Thread thread = new Thread(SetInactiveWorker);
            thread.Name = "Cache SetInactive Worker";
            thread.Start(service);
        }

        /// <summary>
        /// Runs on its own thread; the service comes in as the thread's start argument. Exceptions
        /// are swallowed, because nobody waits for the result.
        /// </summary>
        private void SetInactiveWorker(object state)
        {
            MediaService.MediaService service = state as MediaService.MediaService;

            try
            {
                MeldatecNode primaryNode, optNode;
                service.SetActive(SessionCookie, ClientVersion, false, out primaryNode, out optNode);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads the local cache after login and keeps going until each case has set succeeded to
        /// true or false.
        /// </summary>
        public LoginResult PostLoginLoad(bool canCreateNew, bool networkKnownGood)
        {
            bool? succeeded = null;
            bool wasCreated = false;
            string message = null;
            CacheLoadResult loadResult = CacheLoadResult.Ok;
            // A null value means the load should run again. TryAgain leaves it null, and so does a
            // CreateUser that succeeds, so the loop calls Load again on the fresh cache.
            while (succeeded == null)
            {
                try
                {
                    loadResult = Load();
                }
                catch (Exception exc)
                {
                    Reporter.Report(ReportEvent.FromException(Credentials, "Cache.PostLoginLoad", exc, true), false);
                    message = exc.Message;
                    succeeded = false;
                    // Setting succeeded before the continue ends the loop, because the while
                    // condition is checked next.
                    continue;
                }

                switch (loadResult)
                {
                    case CacheLoadResult.Ok:
                        succeeded = true;
                        break;
                    case CacheLoadResult.NotFound:
                        if (canCreateNew)
                        {
                            try
                            {
                                DataManagement.CreateUser(UserID);
                                wasCreated = true;
                            }
                            catch (Exception exc)
                            {
                                Reporter.Report(ReportEvent.FromException(Credentials, "Cache.PostLoginLoad", exc, true), false);
                                message = exc.Message;
                                succeeded = false;
                            }
                        }
                        else
                        {
                            message = "Your local Meldatec cache is missing. Please login again.";
                            succeeded = false;
                        }
                        break;

                    case CacheLoadResult.NewerSchema:
                        message = "Your local Meldatec cache is from a newer version. Please run that version.";
                        succeeded = false;
                        break;

                    case CacheLoadResult.Corrupt:
                        // A corrupt cache is always deleted, whether or not a new one may be
                        // created.
                        DataManagement.DeleteUser(UserID);
                        if (canCreateNew)
                        {
                            try
                            {
                                DataManagement.CreateUser(UserID);
                                wasCreated = true;
                            }
                            catch (Exception exc)
                            {
                                Reporter.Report(ReportEvent.FromException(Credentials, "Cache.PostLoginLoad", exc, true), false);
                                message = exc.Message;
                                succeeded = false;
                            }
                        }
                        else
                        {
                            message = "Your local Meldatec cache was corrupt. Login again.";
                            succeeded = false;
                        }
                        break;

                    case CacheLoadResult.LowFreeSpace:
                        {
                            // The message names the drive that holds the cache root. For example,
                            // a path of D:\Data\Cache gives the root D:\. When no root path is
                            // known, C:\ is used.
                            string path = Paths.GetRootCachePath();
                            if (path == null)
                            {
                                path = @"C:\";
                            }
                            string drive = System.IO.Path.GetPathRoot(path);
                            message = string.Format("Less than 200MB is available on your {0} drive.", drive);
                            succeeded = false;
                            break;
                        }

                    case CacheLoadResult.TryAgain:
                        break;
                }
            }

            // Connectivity work and validation happen only after a successful load; failures skip
            // straight to the final result.
            if (succeeded == true)
            {
                if (wasCreated)
                {
                    // A freshly created cache is validated first. If validation fails, the client
                    // goes offline and the result carries the validation code and the credentials.
                    ReturnCode validationResult = Validator.Validate();
                    if (validationResult != ReturnCode.OK)
                    {
                        Connectivity.ForceOffline();
                        return new LoginResult(true, validationResult, this, true, CacheLoadResult.Ok, null, Credentials);
                    }
                }

                if (networkKnownGood)
                {
                    // When the connection already looks usable, the connected handler runs at
                    // once. Otherwise a known good network forces online, and an unknown one
                    // starts a connectivity test.
                    if (Connectivity.IsOnlineFast)
                    {
                        Connectivity_Connected(true);
                    }
                    else
                    {
                        Connectivity.ForceOnline();
                    }
                }
                else
                {
                    if (Connectivity.IsOnlineFast)
                    {
                        Connectivity_Connected(true);
                    }
                    else
                    {
                        Connectivity.BeginTestNow();
                    }
                }
            }
            // The code is OK whatever happened here. The outcome is carried by succeeded, the load
            // result and the message, and succeeded cannot be null once the loop ends.
            return new LoginResult(true, ReturnCode.OK, this, succeeded.Value, loadResult, message, null);
        }

        ///////////////////////////////////////////////////////////////////
        // Background Tasks - Single background thread & task queue
        ///////////////////////////////////////////////////////////////////

        private void SetupTasks()
        {
            // Must run before any call to EnqueueBackgroundTask, which locks _syncRoot and uses
            // the queue and event created here. 200 is only the queue's starting capacity.
            _syncRoot = new object();
            _pendingTasks = new Queue<BackgroundTask>(200);
            _taskRequest = new AutoResetEvent(false);

            Thread thread = new Thread(BackgroundTaskWorker);
            thread.Start();
        }

        /// <summary>
        /// Adds work to the queue under the lock, then wakes the worker. The wake-up comes after
        /// the lock is released, so the worker can take the task right away.
        /// </summary>
        private void EnqueueBackgroundTask(OperationBackgroundTask task, params object[] parameters)
        {
            lock (_syncRoot)
            {
                _pendingTasks.Enqueue(new BackgroundTask(task, parameters));
            }
            // An AutoResetEvent folds several Set calls into one wake-up. No task is lost, because
            // the worker empties the queue before it waits again.
            _taskRequest.Set();
        }

        /// <summary>
        /// The single consumer of _pendingTasks, so tasks run one at a time in the order they were
        /// queued. _isDisposed is checked only between tasks or after a wake-up.
        /// </summary>
        private void BackgroundTaskWorker()
        {
            Thread currentThread = Thread.CurrentThread;
            currentThread.Name = "Background Task Worker";
            currentThread.IsBackground = true;
            currentThread.Priority = ThreadPriority.Normal;

            while (!_isDisposed)
            {
                try
                {
                    BackgroundTask task = null;
                    lock (_syncRoot)
                    {
                        if (_pendingTasks.Count > 0)
                        {
                            task = _pendingTasks.Dequeue();
                        }
                    }

                    if (task == null)
                    {
                        // While idle the thread is a background thread, so it does not keep the
                        // process alive.
                        currentThread.IsBackground = true;
                        if (!_taskRequest.WaitOne())
                        {
                            continue;
                        }
                        continue;
                    }

                    // While a task runs the thread is a foreground thread, so the process does not
                    // end until the task returns.
                    currentThread.IsBackground = false;
                    RunTask(task);
                }
                catch (ThreadAbortException)
                {
                }
                catch (ThreadInterruptedException)
                {
                }
                catch (Exception exc)
                {
                    // A failing task is reported and the loop goes on, so one bad task does not
                    // stop the tasks after it.
                    Reporter.Report(ReportEvent.FromException(Credentials, "Cache.BackgroundTaskWorker", exc, true), false);
                }
            }
        }

        /// <summary>
        /// Returns true only when the task reports CacheResult.Success; the worker does not use
        /// this return value.
        /// </summary>
        private bool RunTask(BackgroundTask task)
        {
            CacheResult result = task.Task(task.Parameters);
            return result == CacheResult.Success;
        }

        private class RemoveAudioClipsParams
        {
            public ObjectChange[] AccountInfoChanges;
            /// <summary>
            /// Both lists start empty, so callers can add entries without a null check.
            /// </summary>
            public List<long> DeadClips = new List<long>();
            public List<long> DeadSizes = new List<long>();
        }

        public class AddImageEntry
        {
            public readonly LocalImage Image;
            public readonly LocalImageExif Exif;
            public readonly object Tag;
            /// <summary>
            /// Unlike the readonly fields, RenditionIDs can be assigned after the entry is built.
            /// </summary>
            public long[] RenditionIDs;
            public AddImageEntry(LocalImage image, LocalImageExif exif, object tag)
            {
                Image = image;
                Exif = exif;
                Tag = tag;
            }
        }

        private class RetrievalWaiter
        {
            public readonly Type Type;
            public readonly long UniqueID;
            /// <summary>
            /// Starts unsignaled. A ManualResetEvent stays signaled once set, so every thread
            /// waiting for this Type and UniqueID is released together.
            /// </summary>
            public readonly ManualResetEvent Event;
            public RetrievalWaiter(Type type, long uniqueId)
            {
                Type = type;
                UniqueID = uniqueId;
                Event = new ManualResetEvent(false);
            }
        }

        public event EventHandler CredentialsChanged
        {
            // Synchronized on an instance accessor locks the Cache object, so concurrent add and
            // remove calls cannot lose a handler.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _credentialsChanged += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _credentialsChanged -= value;
            }
        }

        public static UserCredentials[] GetAllCredentials()
        {
            UserSettings settings = UserSettings.Instance;
            // A missing store is created and saved, so callers get an empty array rather than an
            // exception.
            if (settings.Credentials == null)
            {
                settings.Credentials = new CredentialStore();
                settings.Save();
            }

            return settings.Credentials.Users.ToArray();
        }

        public static CredentialStore GetCredentialStore()
        {
            UserSettings settings = UserSettings.Instance;
            if (settings.Credentials == null)
            {
                settings.Credentials = new CredentialStore();
                settings.Save();
            }
            return settings.Credentials;
        }

        public static UserCredentials GetLastUser()
        {
            UserSettings settings = UserSettings.Instance;
            long lastUserID = settings.LastUserID;
            // Zero means no last user is recorded; LoginFromPreferences sets this value after a
            // rejected session.
            if (lastUserID == 0)
            {
                return null;
            }

            CredentialStore store = GetCredentialStore();
            if (store == null)
            {
                return null;
            }

            UserCredentials credentials = store[lastUserID];
            return credentials;
        }

        public static UserCredentials AddUserCredentials(UserCredentials credentials)
        {
            UserSettings settings = UserSettings.Instance;
            if (settings.Credentials == null)
            {
                settings.Credentials = new CredentialStore();
            }

            UserCredentials found = null;
            // At most one entry per UserID is kept. An existing entry with the same ID is
            // replaced, and the new credentials go to the end of the list.
            foreach (UserCredentials item in settings.Credentials.Users)
            {
                if (item.UserID == credentials.UserID)
                {
                    found = item;
                    break;
                }
            }

            if (found != null)
            {
                settings.Credentials.Users.Remove(found);
            }
            settings.Credentials.Users.Add(credentials);
            settings.Save();
            return credentials;
        }

        public static void RemoveUserCredentials(long userId)
        {
            UserSettings settings = UserSettings.Instance;
            if (settings.Credentials == null)
            {
                settings.Credentials = new CredentialStore();
            }

            // The loop stops right after Remove, so the enumeration does not go on over the
            // changed collection. Only the first matching entry is removed, and settings are saved
            // even if no entry matched.
            foreach (UserCredentials item in settings.Credentials.Users)
            {
                if (item.UserID == userId)
                {
                    settings.Credentials.Users.Remove(item);
                    break;
                }
            }

            settings.Save();
        }

        public static void UpdateUserCredentials(UserCredentials credentials)
        {
            UserSettings settings = UserSettings.Instance;
            if (settings.Credentials == null)
            {
                settings.Credentials = new CredentialStore();
            }

            settings.Save();
        }

        internal void OnCredentialsChanged()
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // after the null check cannot cause a call through null.
            EventHandler handler = _credentialsChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}

namespace Meldatec.Imaging
{
    public class ImageCacheEventArgs : EventArgs
    {
        public readonly long ImageID;
        public readonly long RenditionID;
        public readonly LocalImageRendition Rendition;
        public readonly BitmapSource Bitmap;
        /// <summary>
        /// The rendition must not be null, because the constructor reads ImageID and UniqueID from
        /// it to fill the two ID fields.
        /// </summary>
        public ImageCacheEventArgs(LocalImageRendition rendition, BitmapSource bitmap)
        {
            this.ImageID = rendition.ImageID;
            this.RenditionID = rendition.UniqueID;
            this.Rendition = rendition;
            this.Bitmap = bitmap;
        }
    }
}
