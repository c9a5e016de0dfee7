using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Meldatec.Updating;
using Xunit;

namespace Meldatec.Tests
{
    /// <summary>
    /// The update check at start: what it reads at the update location decides whether the model
    /// loop shows the update download, and sign-in waits on its event.
    /// </summary>
    public class UpdateDetectionTests : IDisposable
    {
        readonly string _url;
        readonly HttpListener _listener = new HttpListener();
        string _versionText;
        bool? _detectedRequired;

        public UpdateDetectionTests()
        {
            // Binding to port 0 and stopping again yields a port that was free a moment ago.
            // Nothing reserves it until Serve starts the listener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with "/".
            _url = "http://127.0.0.1:" + port + "/updates/WindowsClient/";
            UpdateState.Detected += UpdateState_Detected;
            // These flags and the event are static and would carry over from the previous test, so
            // each test starts undetected.
            Program.UpdateDetectionCompleted = false;
            Program.UpdateDetectionEvent.Reset();
        }

        public void Dispose()
        {
            UpdateState.Detected -= UpdateState_Detected;
            if (_listener.IsListening)
                _listener.Close();
            // UpdateState is saved, so the pending flag is cleared and saved here to keep this
            // test's update from reaching later tests.
            UpdateState.IsUpdatePending = false;
            UpdateState.HasChecked = false;
            UpdateState.Save();
        }

        void UpdateState_Detected(object sender, UpdateDetectedEventArgs e)
        {
            _detectedRequired = e.IsUpdateRequired;
        }

        void Serve()
        {
            _listener.Prefixes.Add(_url);
            _listener.Start();
            // Exactly one request is answered; a second request would get no reply.
            ThreadPool.QueueUserWorkItem(state =>
            {
                HttpListenerContext context = _listener.GetContext();
                // Only a path ending in version.txt gets 200 with the text; any other path gets
                // 404 with an empty body.
                byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath.EndsWith("/version.txt") ? _versionText : "");
                context.Response.StatusCode = context.Request.Url.AbsolutePath.EndsWith("/version.txt") ? 200 : 404;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
        }

        [Fact]
        public void AnOlderVersionThanTheOldestAllowedMakesTheUpdatePending()
        {
            _versionText = "3.1.0.0\r\n3.0.0.0\r\n";
            Serve();

            Program.DetectUpdate(_url, new Version(2, 5, 0, 0));

            Assert.True(Program.UpdateDetectionCompleted);
            Assert.True(Program.UpdateDetectionEvent.WaitOne(0));
            Assert.True(UpdateState.IsUpdatePending);
            Assert.Equal(new Version(3, 1, 0, 0), UpdateState.LatestVersion);
            Assert.True(_detectedRequired);
        }

        [Fact]
        public void WithoutAnAnswerSignInIsReleasedAndNothingIsPending()
        {
            // Nothing listens at _url, so the request fails; detection must still complete and set
            // the event so sign-in does not wait forever.
            Program.DetectUpdate(_url, new Version(2, 5, 0, 0));

            Assert.True(Program.UpdateDetectionCompleted);
            Assert.True(Program.UpdateDetectionEvent.WaitOne(0));
            Assert.False(UpdateState.IsUpdatePending);
            Assert.Null(_detectedRequired);
        }
    }
}
