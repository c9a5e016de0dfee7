using System;
using System.Diagnostics;

namespace Meldatec.Instrumentation
{
    /// <summary>
    /// A monotonic clock: Elapsed is the number of seconds since the timer was created.
    /// </summary>
    public class PerformanceTimer
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public double Elapsed
        {
            get
            {
                return _stopwatch.Elapsed.TotalSeconds;
            }
        }
    }
}
