using System.Net;
using System.Net.Sockets;
using Meldatec.Backend;
using Xunit;

namespace Meldatec.Tests
{
    [Collection("Service settings")]
    public class ConnectivityTests
    {
        [Fact]
        public void IsOfflineWhenTheServiceUrlPointsAtAClosedPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Properties.Settings settings = Properties.Settings.Default;
            object saved = settings["DefaultServiceURL"];
            settings["DefaultServiceURL"] = "http://127.0.0.1:" + port + "/mediaservice/Service.asmx";
            try
            {
                Assert.False(Connectivity.TestIsOnline());
                Assert.False(Connectivity.IsOnlineFast);
            }
            finally
            {
                settings["DefaultServiceURL"] = saved;
            }
        }
    }
}
