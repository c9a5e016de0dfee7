namespace Meldatec.Backend
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Threading;

    /// <summary>
    /// Takes the import requests that the shell wrapper sends (Meldatec.Shell.Launcher) and the
    /// "/import &lt;type&gt; &lt;path&gt;" arguments of the program's command line, and queues them with
    /// Acquisition.EnqueueImport. The listener serves one request at a time on a background thread
    /// until it is disposed.
    /// </summary>
    public class ImportListener : IDisposable
    {
        #region Data and Services

        readonly string _pipeName;
        volatile bool _disposed;
        NamedPipeServerStream _server;

        #endregion //Data and Services

        #region Constructors

        public ImportListener(string pipeName)
        {
            _pipeName = pipeName;
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Name = "ImportListener";
            thread.Start();
        }

        #endregion //Constructors

        #region Public Members

        /// <summary>
        /// Queues the import named by "/import &lt;type&gt; &lt;path&gt;" in args (type: folder or
        /// scanner, any case). Returns false when args hold no such request.
        /// </summary>
        public static bool EnqueueCommandLine(string[] args)
        {
            for (int i = 0; i + 2 < args.Length; i++)
            {
                ImportType type;
                if (string.Equals(args[i], "/import", StringComparison.OrdinalIgnoreCase) && Enum.TryParse(args[i + 1], true, out type))
                {
                    Acquisition.EnqueueImport(type, args[i + 2]);
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            _disposed = true;
            NamedPipeServerStream server = _server;
            if (server != null) server.Dispose();
        }

        #endregion //Public Members

        #region Implementation

        void Listen()
        {
            while (!_disposed)
            {
                NamedPipeServerStream server;
                try
                {
                    server = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1);
                }
                catch (IOException)
                {
                    // another instance of the program is listening already
                    return;
                }

                using (server)
                {
                    _server = server;
                    if (_disposed)
                        return;
                    try
                    {
                        server.WaitForConnection();
                        string line = new StreamReader(server).ReadLine();
                        bool taken = line != null && EnqueueCommandLine(line.Split('\t'));
                        StreamWriter writer = new StreamWriter(server);
                        writer.WriteLine(taken ? "OK" : "ERROR");
                        writer.Flush();
                    }
                    catch (Exception)
                    {
                        // a client that went away, or Dispose
                    }
                }
            }
        }

        #endregion //Implementation
    }
}
