// Stand-in for the media service: the command line. It starts the server at the address and
// port of its settings (App.config: Address, Port; --address and --port override them) and sets
// up the accounts given as --user e-mail:password, then serves until Enter or Ctrl-C.
using System;
using System.Configuration;
using System.Net;
using System.Threading;

namespace MediaServiceStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string address = ConfigurationManager.AppSettings["Address"];
            string port = ConfigurationManager.AppSettings["Port"];
            MediaServiceServer server = null;
            try
            {
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    if (args[i] == "--address")
                        address = args[i + 1];
                    else if (args[i] == "--port")
                        port = args[i + 1];
                }
                if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(port))
                {
                    Console.Error.WriteLine("usage: MediaServiceStandIn.exe [--address A] [--port N] [--user e-mail:password]...  (defaults: App.config Address, Port)");
                    return 2;
                }
                server = new MediaServiceServer(IPAddress.Parse(address), int.Parse(port));
                server.Start();
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    if (args[i] != "--user")
                        continue;
                    int colon = args[i + 1].IndexOf(':');
                    long uid = server.Data.AddUser(args[i + 1].Substring(0, colon), args[i + 1].Substring(colon + 1));
                    Console.WriteLine("user {0}: {1}", uid, args[i + 1].Substring(0, colon));
                }
                Console.WriteLine("media service stand-in at {0}", server.ServiceUrl);
                Console.WriteLine("set DefaultServiceURL and MediaServiceURL in Meldatec.exe.config to that address; Enter or Ctrl-C stops it");

                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() => { if (Console.In.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
                return 0;
            }
            finally
            {
                if (server != null)
                    server.Stop();
            }
        }
    }
}
