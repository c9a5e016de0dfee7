using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Xunit;

namespace Meldatec.Tests
{
    /// <summary>
    /// The error paths the jobs rest on, through the signed-in Cache that Engine builds, against
    /// the media service stand-in.
    /// </summary>
    [Collection("Service settings")]
    public class ErrorPathJobTests
    {
        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 400 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        // Cache's Connected/Disconnected handlers, as Cache.Load hooks them onto Connectivity.
        static ConnectivityEventHandler Handler(Engine engine, string name)
        {
            return (ConnectivityEventHandler)Delegate.CreateDelegate(typeof(ConnectivityEventHandler), engine.Cache, typeof(Cache).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic));
        }

        [Fact]
        public void ChangesMadeWhileTheServiceIsDownWaitOfflineAndReachItWhenTheProgramComesBackOnline()
        {
            using (Engine engine = new Engine())
            {
                Assert.Equal(ReturnCode.OK, engine.SignIn(StandIn.Password));
                ConnectivityEventHandler connected = Handler(engine, "Connectivity_Connected"), disconnected = Handler(engine, "Connectivity_Disconnected");
                Connectivity.Connected += connected;
                Connectivity.Disconnected += disconnected;
                try
                {
                    Connectivity.ForceOnline(); // as Cache.Login does after signing in
                    engine.StandIn.Server.Stop();
                    LocalAlbum album = LocalAlbum.CreateDefault(engine.Cache.GetLocalRoot());
                    album.Name = "Made offline";
                    Assert.Equal(CacheResult.Success, engine.Cache.AddAlbum(album));

                    // The failed call took the program offline and its operation waits in the queue.
                    WaitFor(() => !engine.Cache.IsActive);
                    Assert.False(Connectivity.IsOnlineFast);
                    Assert.Equal(1, engine.Cache.WorkQueue.Count);
                    Assert.Null(album.ServiceID);

                    // Back online (forced, as Cache.Login does: the periodic test would need a network
                    // interface besides loopback); Cache's Connected handler replays the queue.
                    engine.StandIn.Server.Start();
                    Connectivity.ForceOnline();
                    Assert.True(engine.Cache.IsActive);
                    engine.Settle();
                    Assert.NotNull(album.ServiceID);
                    Album server;
                    using (MediaService.MediaService service = new MediaService.MediaService { Url = engine.StandIn.Server.ServiceUrl })
                        Assert.Equal(ReturnCode.Success, service.GetAlbum(engine.Cache.SessionCookie, engine.Cache.UserID, album.ServiceID.Value, true, out server));
                    Assert.Equal("Made offline", server.name);
                }
                finally
                {
                    Connectivity.Connected -= connected;
                    Connectivity.Disconnected -= disconnected;
                }
            }
        }
    }
}
