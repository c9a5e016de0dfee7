/*
 * Cycles the dots after "Loading" while the timer runs. Setting Enabled, to either value, first
 * resets the text to three dots and then starts or stops a 400 ms background-priority timer. Each
 * tick advances the dot count, and unloading the label stops the timer.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Meldatec.UI.Controls
{
    /// <summary>
    /// A "Loading..." label whose dots move while Enabled is set.
    /// </summary>
    public class LoadingLabel : Label
    {
        private const string LoadingText = "Loading";

        private readonly DispatcherTimer _timer;
        private int _dots;

        public LoadingLabel()
        {
            Content = LoadingText + "...";
            _timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
            _timer.Interval = TimeSpan.FromMilliseconds(400);
            _timer.Tick += Timer_Tick;
            Unloaded += delegate { _timer.Stop(); };
        }

        public bool Enabled
        {
            get { return _timer.IsEnabled; }
            set
            {
                _dots = 3;
                Content = LoadingText + "...";
                _timer.IsEnabled = value;
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // The count wraps modulo 4, so starting from the reset value 3 the text runs
            // "Loading", "Loading.", "Loading..", "Loading..." and repeats.
            _dots = (_dots + 1) % 4;
            Content = LoadingText + new string('.', _dots);
        }
    }
}
