/*
 * Tracks whether the Meldatec server can be reached, keeps smoothed bandwidth estimates and sizes
 * upload chunks from them. The static constructor subscribes to operating-system network
 * availability changes and starts a repeating timer. Each timer tick, network change or
 * TestNow/BeginTestNow call runs TestIsOnline and passes the result to HandleTestResult, which
 * raises Connected, Disconnected and StateChanged and picks a direction that
 * AdjustPeriodicTestingInterval turns into the next timer interval. Callers report transfers
 * through UpdateDownloadBandwidth and UpdateUploadBandwidth; the estimates are cleared on
 * disconnection and hidden while IsOnlineFast is false. If a server probe fails, a test suite of
 * alternative network settings runs once per process and adopts the first setting that works.
 */
using System;
using System.Timers;
using System.Net;
using System.Net.NetworkInformation;
using System.Web.Services.Protocols;
using System.Runtime.CompilerServices;

using Meldatec.Utilities;

namespace Meldatec.Backend
{
    /// <summary>
    /// Provides assorted utilities for dealing with network connectivity.
    /// </summary>
    public static class Connectivity
    {
        #region Constants

        /// <summary>
        /// Chunk sizes are in bytes: the adaptive ceiling starts at 2 MiB, the suggestion with no
        /// speed estimate is 256 KiB, nothing goes below 128 KiB, and the ceiling moves in 64 KiB
        /// steps.
        /// </summary>
        public const int DefaultMaximumUploadChunkSize = 2 * 1024 * 1024;
        public const int DefaultUploadChunkSize = 256 * 1024;
        public const int MinimumUploadChunkSize = 128 * 1024;
        public const int UploadChunkSizeDelta = 64 * 1024;
        public const int AverageDesiredUploadTime = 30; // in seconds

        private const int PingTimeout = 5000; // in milliseconds

        /// <summary>
        /// The periodic test interval always stays between 30 and 240 seconds.
        /// </summary>
        private const double MaximumTestInterval = 4 * 60; // in seconds
        private const double MinimumTestInterval = 30; // in seconds
        private const double IntervalScaleRate = 2;

        #endregion

        #region Bandwidth variables

        /// <summary>
        /// A value of zero or less means there is no estimate yet; ResetBandwidth returns both
        /// speeds to this state.
        /// </summary>
        static double _downloadSpeed = 0;
        static double _uploadSpeed = 0;
        /// <summary>
        /// This is the ceiling that SuggestedUploadChunkSize clamps to;
        /// UpdateMaximumUploadChunkSize lowers it after failures and raises it after successes.
        /// </summary>
        static int _maximumUploadChunkSize = DefaultMaximumUploadChunkSize;

        public static event EventHandler EstimatedSpeedChanged;

        public static int MaximumUploadChunkSize => _maximumUploadChunkSize;
        /// <summary>
        /// The ceiling moves by 64 KiB and is then clamped to the 128 KiB to 2 MiB range. For
        /// example, a failure at 2048 KiB gives 1984 KiB, a success at 2048 KiB stays at 2048 KiB,
        /// and a failure at 128 KiB stays at 128 KiB.
        /// </summary>
        public static void UpdateMaximumUploadChunkSize(bool failed)
        {
            int delta;
            if (!failed)
            {
                delta = UploadChunkSizeDelta;
            }
            else
            {
                delta = -UploadChunkSizeDelta;
            }

            _maximumUploadChunkSize = Math.Min(_maximumUploadChunkSize + delta, DefaultMaximumUploadChunkSize);
            _maximumUploadChunkSize = Math.Max(_maximumUploadChunkSize, MinimumUploadChunkSize);
        }

        /// <summary>
        /// Sizes a chunk to about 30 seconds of upload at the estimated speed, rounded down to a 64
        /// KiB multiple and clamped to the current ceiling and the 128 KiB floor. For example, at
        /// 50,000 bytes/s: 30 × 50,000 = 1,500,000; 1,500,000 / 65,536 = 22; 22 × 65,536 =
        /// 1,441,792, which is under a 2 MiB ceiling and is returned.
        /// </summary>
        public static int SuggestedUploadChunkSize
        {
            get
            {
                int calculated = MaximumUploadChunkSize;
                double? uploadSpeed = EstimatedUploadSpeed;
                if (!uploadSpeed.HasValue)
                {
                    calculated = DefaultUploadChunkSize;
                }
                else
                {
                    // MinimumTestInterval (30) serves here as the number of seconds of upload a
                    // chunk should take.
                    calculated = (int)(MinimumTestInterval * uploadSpeed.Value);
                    // Integer division drops the remainder, so the result is a multiple of 64 KiB.
                    // Values under 64 KiB become zero and are then raised to the floor below.
                    calculated = ((calculated / UploadChunkSizeDelta) * UploadChunkSizeDelta);
                }

                // With no estimate, the 256 KiB default still goes through these clamps, so a
                // ceiling lowered below 256 KiB by failures wins.
                calculated = Math.Min(calculated, MaximumUploadChunkSize);
                calculated = Math.Max(calculated, MinimumUploadChunkSize);

                return calculated;
            }
        }

        public static double? EstimatedDownloadSpeed
        {
            get
            {
                // The stored speed is kept while the connected flag is false but is not reported;
                // OnDisconnected also clears it.
                if (!IsOnlineFast)
                    return null;

                if (_downloadSpeed <= 0)
                    return null;

                return _downloadSpeed;
            }
        }

        public static double? EstimatedUploadSpeed
        {
            get
            {
                if (!IsOnlineFast)
                    return null;

                if (_uploadSpeed <= 0)
                    return null;

                return _uploadSpeed;
            }
        }

        static void ResetBandwidth()
        {
            _downloadSpeed = 0;
            _uploadSpeed = 0;

            OnEstimatedSpeedChanged();
        }

        /// <summary>
        /// Keeps an exponential average that gives the new sample and the old estimate equal
        /// weight. For example, an estimate of 100,000 and a sample of 60,000 give 80,000. The
        /// first positive sample replaces a missing estimate outright.
        /// </summary>
        public static void UpdateDownloadBandwidth(long bytesTransferred, double duration)
        {
            // A zero or negative duration is replaced with a tiny one to avoid dividing by zero,
            // which gives a very large sample for that transfer.
            if (duration <= 0)
                duration = .0001;

            double speed = (double)bytesTransferred / duration;
            if (_downloadSpeed <= 0)
                _downloadSpeed = speed;
            else
                _downloadSpeed = (_downloadSpeed / 2) + (speed / 2);

            OnEstimatedSpeedChanged();
        }

        public static void UpdateUploadBandwidth(long bytesTransferred, double duration)
        {
            if (duration <= 0)
                duration = .0001;

            double speed = (double)bytesTransferred / duration;
            if (_uploadSpeed <= 0)
                _uploadSpeed = speed;
            else
                _uploadSpeed = (_uploadSpeed / 2) + (speed / 2);

            OnEstimatedSpeedChanged();
        }

        /// <summary>
        /// Raised with a null sender because the class is static; every bandwidth update or reset
        /// fires it.
        /// </summary>
        static void OnEstimatedSpeedChanged()
        {
			if (EstimatedSpeedChanged != null)
				EstimatedSpeedChanged(null, EventArgs.Empty);
        }

        #endregion

        #region Connect/Disconnect events

        public static event ConnectivityEventHandler Connected;
        public static event ConnectivityEventHandler Disconnected;

        public static event EventHandler<ConnectivityEventArgs> StateChanged;

        public static event EventHandler PeriodicStillConnected;

        public static event EventHandler NetworkSettingsChanged;

        #endregion

        #region Connectivity members

        /// <summary>
        /// The last known connection result; IsOnlineFast reads this, and only OnConnected and
        /// OnDisconnected change it.
        /// </summary>
        static bool _oldConnectedState = false;
        /// <summary>
        /// When false, an online result does not raise Connected, and a disconnection moves to
        /// WorkingOffline instead of AttemptingToConnect.
        /// </summary>
        static bool _allowRetries = true;
        static ConnectionState _state;
        public static NetworkSettings NetworkSettings;

        public static bool AllowRetries 
        { 
            get { return _allowRetries; } 
            set { _allowRetries = value; } 
        }

        /// <summary>
        /// Calculates whether it is possible to connect to the meldatec server
        /// atthe current time with the current network settings.
        /// </summary>
        /// <returns></returns>
        public static bool TestIsOnline()
        {
            return TestIsOnline(NetworkSettings);
        }

        /// <summary>
        /// Calculates whether it is possible to connect to the meldatec server
        /// at the current time with the given network settings.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static bool TestIsOnline(NetworkSettings settings)
        {
            // Skips the slower server call when no network interface is up.
            if (!IsConnected)
                return false;

            // The URL is built from the configured default: the scheme is switched first, then the
            // ":80" port text is rewritten below.
            string url = Properties.Settings.Default.DefaultServiceURL;
            if (settings != null && settings.ForceHttps)
            {
                url = url.Replace("http://", "https://");
            }

            using (Meldatec.MediaService.MediaService service = new Meldatec.MediaService.MediaService())
            {
                service.CookieContainer = new CookieContainer();
                service.EnableDecompression = true;
                IWebProxy proxy = null;

                if (settings != null)
                {
                    if (!settings.ForceHttps && settings.CustomPort != null)
                    {
                        url = url.Replace(":80", ":" + settings.CustomPort.Value.ToString());
                    }
                    else
                    {
                        url = url.Replace(":80", string.Empty);
                    }

                    // The proxy matches the chosen scheme. If the matching proxy is not set, the
                    // proxy stays null.
                    if (settings.ForceHttps && settings.HttpsProxy != null)
                    {
                        proxy = new WebProxy(settings.HttpsProxy);
                    }
                    if (!settings.ForceHttps && settings.HttpProxy != null)
                    {
                        proxy = new WebProxy(settings.HttpProxy);
                    }
                }
                else
                {
                    url = url.Replace(":80", string.Empty);
                }

                service.Proxy = proxy;
                service.Timeout = 20000;
                service.Url = url;
                service.Credentials = CredentialCache.DefaultNetworkCredentials;

                try
                {
                    DateTime? serverTime;
                    // Any successful call counts as online; the returned server time is not used.
                    service.MeldatecTime(out serverTime);
                }
                catch (Exception e)
                {
                    Log.Write("Connectivity::TestIsOnline: failed, " + e);
                    // The suite's own probes reach this line with the flag already set, so they
                    // return false instead of starting the suite again.
                    return _hasRunTestSuite ? false : RunTestSuite(service);
                }
            }

            return true;
        }

        static bool _hasRunTestSuite = false;
        static bool RunTestSuite(Meldatec.MediaService.MediaService service)
        {
            // The flag is set before the loop, so nested TestIsOnline calls cannot re-enter the
            // suite, and it never runs a second time in the process.
            _hasRunTestSuite = true;
            Log.Write("Connectivity::RunTestSuite: failed to connect, running test suite...");

            NetworkSettings[] settings = NetworkSettings.GetTests();
            foreach (NetworkSettings s in settings)
            {
                Log.Write("Connectivity::RunTestSuite: running test " + s + "...");
                bool success = TestIsOnline(s);
                if (success)
                {
                    Log.Write("Connectivity::RunTestSuite: worked! Saving settings " + s);
                    // The working settings replace the current ones for every later TestIsOnline()
                    // call, and listeners are notified.
                    NetworkSettings = s;
                    if (NetworkSettingsChanged != null)
                        NetworkSettingsChanged(null, EventArgs.Empty);
                    return true;
                }
            }

            Log.Write("Connectivity::RunTestSuite: no test worked - really offline");
            return false;
        }

        /// <summary>
        /// Gets a value indicating whether this system is connected to the internet
        /// at the network interface level. This should return false if using a VPN but
        /// it may be unreliable (sometimes it doesn't return false when not connected).
        /// Use a background keepalive thread for responsiveness useful for updating UI. 
        /// And, use TestIsOnline() when timeliness is more important than responsiveness.
        /// </summary>
        public static bool IsOnlineFast => _oldConnectedState;

        /// <summary>
        /// Runs on first use of any Connectivity member, so touching the class starts background
        /// testing.
        /// </summary>
        static Connectivity()
        {
            NetworkChange.NetworkAvailabilityChanged +=
                new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);

            BeginPeriodicTesting();
        }

        /// <summary>
        /// Re-enables retries and, only when currently disconnected, applies an online result
        /// flagged as forced without probing the server.
        /// </summary>
        public static void ForceOnline()
        {
            AllowRetries = true;
            if (!_oldConnectedState)
            {
                IntervalDirection interval = HandleTestResult(true, true);
                AdjustPeriodicTestingInterval(interval);
            }
        }

        /// <summary>
        /// Only acts when currently connected. Because AllowRetries is left unchanged, the new
        /// state depends on its current value.
        /// </summary>
        public static void ForceOffline()
        {
            if (_oldConnectedState)
            {
                IntervalDirection interval = HandleTestResult(false, true);
                AdjustPeriodicTestingInterval(interval);
            }
        }

        /// <summary>
        /// Performs a blocking server probe on the thread that delivered the network event.
        /// </summary>
        static void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            bool online = TestIsOnline();
            IntervalDirection interval = HandleTestResult(online, false);
            AdjustPeriodicTestingInterval(interval);
        }

        enum IntervalDirection { Minimum, Shorter, Longer, Maximum }

        /// <summary>
        /// An online result always yields the maximum interval; Connected is raised only on a
        /// disconnected-to-online transition with retries allowed. An offline result while already
        /// disconnected and not WorkingOffline lengthens the interval without events. Any other
        /// offline result goes through OnDisconnected and resets to the minimum interval.
        /// </summary>
        static IntervalDirection HandleTestResult(bool isOnline, bool forced)
        {
            if (isOnline)
            {
                if (!_oldConnectedState)
                {
                    // With retries disabled, a reachable server leaves the flag and state
                    // untouched, so it keeps testing at the longest interval.
                    if(!_allowRetries)
                        return IntervalDirection.Maximum;

                    OnConnected(forced);
                    return IntervalDirection.Maximum;
                }
                // still connected
                return IntervalDirection.Maximum;
            }

            // When working offline, a failed result also runs OnDisconnected, which moves the
            // state to AttemptingToConnect once retries are allowed again.
            if (!_oldConnectedState && _state != ConnectionState.WorkingOffline)
                // still not connected
                return IntervalDirection.Longer;

            OnDisconnected(forced, _allowRetries ? ConnectionState.AttemptingToConnect : ConnectionState.WorkingOffline);
            return IntervalDirection.Minimum;
        }

        /// <summary>
        /// The flag is set before the handlers run so they see IsOnlineFast as true; Connected
        /// fires before StateChanged.
        /// </summary>
        static void OnConnected(bool forced)
        {
            _oldConnectedState = true;
            if (Connected != null)
                Connected(forced);

            ConnectionState oldState = _state;
            _state = ConnectionState.Connected;
            if (StateChanged != null)
                StateChanged(null, new ConnectivityEventArgs(oldState, ConnectionState.Connected));
        }

        /// <summary>
        /// Bandwidth is cleared before the handlers run, so they already see no speed estimates.
        /// </summary>
        static void OnDisconnected(bool forced, ConnectionState newState)
        {
            _oldConnectedState = false;
            ResetBandwidth();
            if (Disconnected != null)
                Disconnected(forced);

            ConnectionState oldState = _state;
            _state = newState;
            if (StateChanged != null)
                StateChanged(null, new ConnectivityEventArgs(oldState, newState));
        }

        static void OnPeriodicStillConnected()
        {
            if (PeriodicStillConnected != null)
                PeriodicStillConnected(null, EventArgs.Empty);
        }

        #endregion

        #region Periodic Testing

        /// <summary>
        /// The monitor marks a test in progress; TestNow and BeginTestNow check it to skip
        /// overlapping requests.
        /// </summary>
        static SimpleMonitor _periodicTestMonitor;
        static Timer _periodicTestTimer;
        /// <summary>
        /// Tests start at the 30-second minimum until the first result picks a direction.
        /// </summary>
        static double _periodicTestInterval = MinimumTestInterval;
        // in seconds

        static void BeginPeriodicTesting()
        {
            if (_periodicTestTimer != null)
                // only start the thread once
                return;

            _periodicTestMonitor = new SimpleMonitor();
            _periodicTestTimer = new Timer(_periodicTestInterval * 1000);
            // AutoReset makes the timer fire repeatedly rather than once.
            _periodicTestTimer.AutoReset = true;

            _periodicTestTimer.Elapsed += new ElapsedEventHandler(_periodicTestTimer_Elapsed);

            _periodicTestTimer.Start();
        }

        static void _periodicTestTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            PeriodicTest();
        }

        /// <summary>
        /// Doubling or halving stays inside the 30–240 second range. For example, repeated offline
        /// results go 30, 60, 120, 240, 240.
        /// </summary>
        static void AdjustPeriodicTestingInterval(IntervalDirection direction)
        {
            switch (direction)
            {
                case IntervalDirection.Minimum:
                    _periodicTestInterval = MinimumTestInterval;
                    break;
                case IntervalDirection.Maximum:
                    _periodicTestInterval = MaximumTestInterval;
                    break;
                case IntervalDirection.Shorter:
                    _periodicTestInterval = Math.Max(MinimumTestInterval, _periodicTestInterval / 2);
                    break;
                case IntervalDirection.Longer:
                    _periodicTestInterval = Math.Min(MaximumTestInterval, _periodicTestInterval * 2);
                    break;
            }

            // This second clamp keeps the interval in range whatever direction value arrives.
            _periodicTestInterval = Math.Max(MinimumTestInterval, _periodicTestInterval);
            _periodicTestInterval = Math.Min(MaximumTestInterval, _periodicTestInterval);

            _periodicTestTimer.Interval = _periodicTestInterval * 1000;
            // Stopping and starting restarts the countdown, so the next test is a full new
            // interval after this result.
            _periodicTestTimer.Stop();
            _periodicTestTimer.Start();
        }

        /// <summary>
        /// Starts Connectivity testing in the background, running on a thread pool
        /// thread. Use this if the test should happen immediately, but your
        /// process shouldn't block waiting for it to happen.
        /// </summary>
        public static void BeginTestNow()
        {
            // If a test is already running, no new one is queued.
            if (_periodicTestMonitor.IsBusy) // ignore redundant calls
                return;

            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ThreadPoolThunk));
        }

        static void ThreadPoolThunk(object state)
        {
            PeriodicTest();
        }

        /// <summary>
        /// Immediately runs test code to determine if the server can reached, and 
        /// updates Online status accordingly.
        /// </summary>
        public static void TestNow()
        {
            if (_periodicTestMonitor.IsBusy)
                return;

            // The test runs on the caller's thread and blocks it. The timer is paused so it cannot
            // fire during the test.
            _periodicTestTimer.Stop();
            PeriodicTest();
            _periodicTestTimer.Start();
        }

        /// <summary>
        /// The returned monitor is disposed by the using block in PeriodicTest, which ends the
        /// exclusive section.
        /// </summary>
        static IMonitor BeginExclusiveTest()
        {
            _periodicTestMonitor.Enter();
            return _periodicTestMonitor;
        }

        static void PeriodicTest()
        {
            using (BeginExclusiveTest())
            {
                // Exceptions are swallowed so a failed test cannot escape the timer or thread-pool
                // callback.
                try
                {
                    // The state is captured before HandleTestResult changes it. This way
                    // PeriodicStillConnected fires only when the state was already Connected and
                    // the server still answers, not on a new connection.
                    ConnectionState oldState = _state;
                    bool isOnline = TestIsOnline();
                    IntervalDirection interval = HandleTestResult(isOnline, false);
                    AdjustPeriodicTestingInterval(interval);

                    if (oldState == ConnectionState.Connected)
                    {
                        if (isOnline)
                            OnPeriodicStillConnected();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Returns a value indicating whether this device is currently connected to some network.
        /// </summary>
        /// <returns></returns>
        public static bool IsConnected => System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

        /// <summary>
        /// Ping the given host with a timeout of 5s.
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns>True if the host was contacted.</returns>
        public static bool CanContactHost(string hostName)
        {
            // Only a Success status counts. Timeouts after 5 seconds, other statuses and any
            // exception, such as an unresolvable host, all return false.
            using (Ping p = new Ping())
            {
                try
                {
                    PingReply result = p.Send(hostName, PingTimeout, BitConverter.GetBytes(0xDEADBABE));
                    if (result.Status == IPStatus.Success)
                        return true;
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Carries the state before and after a transition; OnConnected and OnDisconnected create it
    /// for StateChanged.
    /// </summary>
    public class ConnectivityEventArgs : EventArgs
    {
        public readonly ConnectionState OldState;
        public readonly ConnectionState NewState;

        public ConnectivityEventArgs(ConnectionState oldState, ConnectionState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }
}

#region event delegates

/// <summary>
/// Defines a method that handles Connectivity.Connected and Connectivity.Disconnected events.
/// </summary>
public delegate void ConnectivityEventHandler(bool forced);
#endregion
