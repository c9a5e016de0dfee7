using System;

namespace Meldatec
{
    /// <summary>
    /// How the client reaches the service: over HTTPS or plain HTTP, on a custom HTTP port, through
    /// a proxy per scheme, and with or without kept-alive connections (UseSmallData).
    /// Saved with the user settings, so it stays XML-serializable.
    /// </summary>
    [Serializable]
    public class NetworkSettings
    {
        public bool ForceHttps;
        public int? CustomPort;
        public string HttpProxy;
        public string HttpsProxy;
        public bool UseSmallData;

        public NetworkSettings()
        {
        }

        public NetworkSettings(bool forceHttps, int? customPort)
        {
            ForceHttps = forceHttps;
            CustomPort = customPort;
        }

        /// <summary>
        /// The settings Connectivity tries in turn when the current ones fail: a direct plain
        /// HTTP connection on the default port, then HTTPS.
        /// </summary>
        public static NetworkSettings[] GetTests()
        {
            return new NetworkSettings[] { new NetworkSettings(false, null), new NetworkSettings(true, null) };
        }

        public override string ToString()
        {
            return string.Format("ForceHttps={0}, CustomPort={1}, HttpProxy={2}, HttpsProxy={3}, UseSmallData={4}",
                ForceHttps, CustomPort, HttpProxy, HttpsProxy, UseSmallData);
        }
    }
}
