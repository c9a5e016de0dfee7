using System;
using System.Net;
using System.Threading;
using Meldatec.Updating;

namespace Meldatec
{
    /// <summary>
    /// The start-up state that the rest of the program reads: safe mode, and the update check
    /// that signing in and SetActive wait for.
    /// </summary>
    public static partial class Program
    {
        /// <summary>
        /// Set by App at start (/safe on the command line, or Shift held). AlbumsPage then shows
        /// its Debug menu.
        /// </summary>
        public static bool InSafeMode;

        public static volatile bool UpdateDetectionCompleted;
        public static readonly ManualResetEvent UpdateDetectionEvent = new ManualResetEvent(false);

        /// <summary>
        /// Runs DetectUpdate on a background thread.
        /// </summary>
        public static void BeginUpdateDetection(string updateUrl, Version currentVersion)
        {
            Thread thread = new Thread(() => DetectUpdate(updateUrl, currentVersion));
            thread.IsBackground = true;
            thread.Name = "Update Detection";
            thread.Start();
        }

        /// <summary>
        /// Reads version.txt at the update location: the newest client version on its first line,
        /// the oldest version that may still run on its second. An update is required when this
        /// version is older than that. Without an answer the update state stays as UpdateState.Load
        /// read it. The event is set in every case, so nothing waits longer than the check.
        /// </summary>
        internal static void DetectUpdate(string updateUrl, Version currentVersion)
        {
            try
            {
                string text;
                using (WebClient client = new WebClient())
                {
                    NetworkSettings network = UserSettings.Instance != null ? UserSettings.Instance.NetworkSettings : null;
                    if (network != null && network.HttpProxy != null)
                        client.Proxy = new WebProxy(network.HttpProxy);
                    text = client.DownloadString(updateUrl + "version.txt");
                }

                string[] lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Version latestVersion = new Version(lines[0].Trim());
                Version minimumVersion = new Version(lines[1].Trim());
                UpdateState.OnDetection(latestVersion, currentVersion < minimumVersion);
            }
            catch (Exception ex)
            {
                Log.Write("Program::DetectUpdate: no update information, " + ex.Message);
            }
            finally
            {
                UpdateDetectionCompleted = true;
                UpdateDetectionEvent.Set();
            }
        }
    }
}
