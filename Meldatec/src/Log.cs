using System;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace Meldatec
{
    /// <summary>
    /// Utility class for writing basic tracing information ot a text file.  Just use <see cref="Log.Write"/> anywhere
    /// to write to the log.
    /// </summary>
    public static class Log
    {
        private static object _syncRoot = new object();
        private static string _fileName = null;
        private static bool _firstWrite = true;
        private static bool _isEnabled = false;

        /// <summary>
        /// Gets the current trace log filename
        /// </summary>
        public static string FileName
        {
            // The path is resolved once and cached, so later changes to the cache root do not move
            // the trace file.
            get { return _fileName ?? (_fileName = Path.Combine(Paths.GetRootCachePath(), "MeldatecTrace.txt")); }
        }

        /// <summary>
        /// Gets the trace log from the last time we ran.  This file is a backup of the old <see cref="Log.FileName"/> when our store is synchronizing
        /// (throws an exception saying the file is in use).
        /// </summary>
        public static string LastFileName
        {
            get { return Path.Combine(Paths.GetRootCachePath(), "MeldatecTraceLast.txt"); }
        }

        /// <summary>
        /// Gets the name of the file that has old log files compressed within.
        /// </summary>
        public static string CompressedFileName
        {
            // Derived from FileName, so the archive sits beside the trace as "MeldatecTrace.gz".
            get { return Path.ChangeExtension(Log.FileName, ".gz"); }
        }

        /// <summary>
        /// Gets or sets whether the file is enabled
        /// </summary>
        public static bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        /// <summary>
        /// This method will compress any old log files into an archive.  This prevents a ton of log files from
        /// being initialized in 1.0.1. The consumer of this class should just call this once per session
        /// at startup.
        /// </summary>
        public static void Compress()
        {
            // Does nothing while tracing is off, so no empty archive is created.
            if (!IsEnabled) { return; }

            lock (_syncRoot)
            {
                try
                {
                    // A failed delete is ignored; OpenWrite below then overwrites the existing
                    // archive from the start rather than truncating it.
                    if (File.Exists(CompressedFileName)) { File.Delete(CompressedFileName); }
                }
                catch { } // We may not be able to delete if it is open, try again later

                using (FileStream archive = File.OpenWrite(CompressedFileName))
                using (System.IO.Compression.GZipStream gzipper = new System.IO.Compression.GZipStream(archive, System.IO.Compression.CompressionMode.Compress))
                {
                    byte[] buffer = new byte[4096];
                    int bytesRead = 0;
                    // The previous run's trace goes in first and the current trace second, so the
                    // archive reads oldest to newest as one gzip stream.
                    if (File.Exists(LastFileName))
                    {
                        using (FileStream last = File.OpenRead(LastFileName))
                        {
                            while ((bytesRead = last.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                gzipper.Write(buffer, 0, bytesRead);
                            }
                        }
                    }

                    if (File.Exists(FileName))
                    {
                        using (FileStream current = File.OpenRead(FileName))
                        {
                            while ((bytesRead = current.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                gzipper.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a message to the log.  Will timestamp the message with the current system date/time.
        /// </summary>
        /// <param name="message"></param>
        public static void Write(string message)
        {
            // Checked before taking the lock so a disabled log costs nothing.
            if (!_isEnabled) { return; }

            try
            {
                lock (_syncRoot)
                {
                    // Create/append static information at beginning of log
                    if (_firstWrite)
                    {
                        try
                        {
                            if (File.Exists(FileName))
                            {
                                // File.Move will not overwrite, so the old backup must be removed
                                // first.
                                if (File.Exists(LastFileName)) { File.Delete(LastFileName); }
                                File.Move(FileName, LastFileName);
                            }
                        }
                        catch
                        {
                            // Fail silently - back up log exists already.
                        }

                        // The banner uses the process start time in local time, while each entry
                        // below uses UTC in the "u" format, for example "2024-01-01 12:00:00Z".
                        File.AppendAllText(FileName, Environment.NewLine + "------------------------------------------------------------------------------" + Environment.NewLine +
                            String.Format("- Started at {0}", Process.GetCurrentProcess().StartTime) + Environment.NewLine);

                        _firstWrite = false;
                    }

                    // Any IO failure here is swallowed so tracing never throws into the caller.
                    File.AppendAllText(FileName, String.Format("{0}: {1}{2}", DateTime.UtcNow.ToString("u"), message, Environment.NewLine));   
                }
            }
            catch
            {
                // Total tracing failure - yikes!
            }
        }

        /// <summary>
        /// Writes information about an <see cref="Exception"/> to the log.
        /// </summary>
        /// <param name="source">identifier indicating where this exception was caught</param>
        /// <param name="ex">Exception</param>
        public static void WriteException(string source, Exception ex)
        {
            // A null exception writes nothing rather than an empty entry.
            if (ex == null) { return; }
            Write(String.Format("{0}: {1}", source, ex.ToString()));
        }
    }
}
