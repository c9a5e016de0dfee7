using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace Meldatec.Shell
{
    /// <summary>
    /// Hands an import request to the running Meldatec program of the same user over a named pipe,
    /// or starts Meldatec.exe with it on the command line when no program is listening.
    /// </summary>
    public static class Launcher
    {
        /// <summary>
        /// The pipe the program listens on: one per user. A request is one line
        /// "/import\t&lt;type&gt;\t&lt;path&gt;", the same arguments as the program's command line;
        /// the program answers "OK" once it has taken it.
        /// </summary>
        public static string PipeName
        {
            get { return "Meldatec.Import." + Environment.UserName; }
        }

        const int ConnectTimeout = 2000;

        /// <summary>
        /// Returns true once the running program has taken the request, or once Meldatec.exe (next
        /// to this assembly) has been started with it; false on any failure.
        /// </summary>
        public static bool LaunchImport(ImportType type, string path)
        {
            string typeName = type.ToString().ToLowerInvariant();
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    try
                    {
                        pipe.Connect(ConnectTimeout);
                    }
                    catch (TimeoutException)
                    {
                        // no program is running
                        string exe = Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location), "Meldatec.exe");
                        ProcessStartInfo info = new ProcessStartInfo(exe, "/import " + typeName + " \"" + path + "\"");
                        info.UseShellExecute = false;
                        return Process.Start(info) != null;
                    }

                    StreamWriter writer = new StreamWriter(pipe);
                    writer.WriteLine("/import\t" + typeName + "\t" + path);
                    writer.Flush();
                    return new StreamReader(pipe).ReadLine() == "OK";
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return false;
            }
        }
    }
}
