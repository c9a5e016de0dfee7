using System.Threading;

namespace Meldatec
{
    /// <summary>
    /// The program's start-up state. Only what the engine reads is here; the start sets it.
    /// </summary>
    public static partial class Program
    {
        /// <summary>
        /// Set when the update check has finished. Until then a login and the first SetActive
        /// wait on UpdateDetectionEvent, which the start signals at the same time.
        /// </summary>
        public static bool UpdateDetectionCompleted;
        public static readonly ManualResetEvent UpdateDetectionEvent = new ManualResetEvent(false);
    }
}
