using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Meldatec.Tests
{
    /// <summary>
    /// Windows Forms under Mono needs an X display. When DISPLAY is not set, one Xvfb is started
    /// for this test process on a free display number; a shell beside it stops it once this
    /// process has gone.
    /// </summary>
    static class XDisplay
    {
        static readonly object _lock = new object();

        public static void Ensure()
        {
            lock (_lock)
            {
                if (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                    return;

                for (int n = 90; n < 190; n++)
                {
                    if (File.Exists("/tmp/.X" + n + "-lock") || File.Exists("/tmp/.X11-unix/X" + n))
                        continue;

                    string script = "Xvfb :" + n + " -nolisten tcp -screen 0 1024x768x24 2>/dev/null & x=$!; "
                        + "while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null && kill -0 $x 2>/dev/null; do sleep 1; done; kill $x 2>/dev/null";
                    var info = new ProcessStartInfo("sh", "-c \"" + script + "\"");
                    info.UseShellExecute = false;
                    Process xvfb = Process.Start(info);
                    for (int i = 0; i < 100 && !xvfb.HasExited; i++)
                    {
                        if (File.Exists("/tmp/.X11-unix/X" + n))
                        {
                            Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
                            return;
                        }
                        Thread.Sleep(100);
                    }
                }
                throw new InvalidOperationException("Xvfb could not be started");
            }
        }
    }
}
