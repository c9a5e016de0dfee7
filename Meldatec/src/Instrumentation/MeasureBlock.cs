/*
 * Measures the time elapsed since construction against a PerformanceTimer owned by the current
 * thread, created lazily by the first block built on it. Read Elapsed on that same thread.
 */
using System;

namespace Meldatec.Instrumentation
{
    public class MeasureBlock : IDisposable
    {
        [ThreadStatic]
        private static PerformanceTimer _timer;

        private readonly double _startTime;

        public MeasureBlock( string blockName )
        {
            if( _timer == null )
            {
                _timer = new PerformanceTimer();
            }

            _startTime = _timer.Elapsed;
        }

        public double Elapsed
        {
            get
            {
                return _timer.Elapsed - _startTime;
            }
        }

        public void Dispose()
        {
        }
    }
}
