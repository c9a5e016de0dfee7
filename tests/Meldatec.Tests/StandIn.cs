using System;
using System.IO;
using System.Net;
using System.Net.Security;
using MediaServiceStandIn;

namespace Meldatec.Tests
{
    /// <summary>
    /// Starts the media service stand-in on a free loopback port with one account, points the
    /// program's service settings at it, loads user settings of its own (plain HTTP, no proxy) and trusts its certificate in this process; Dispose puts
    /// the settings back and stops it. Tests that use it, or change the service settings, share
    /// the "Service settings" collection so they do not run at the same time.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public const string Email = "owner@photos.example";
        public const string Password = "stand-in password";

        public readonly MediaServiceServer Server = new MediaServiceServer(IPAddress.Loopback, 0);
        public readonly long UserID;

        readonly object _defaultUrl, _mediaUrl;
        readonly RemoteCertificateValidationCallback _validation;
        readonly string _userSettings = Path.Combine(Path.GetTempPath(), "Meldatec.Settings." + Path.GetRandomFileName() + ".xml");

        public StandIn()
        {
            Server.Start();
            UserID = Server.Data.AddUser(Email, Password);

            Properties.Settings settings = Properties.Settings.Default;
            _defaultUrl = settings["DefaultServiceURL"];
            _mediaUrl = settings["MediaServiceURL"];
            settings["DefaultServiceURL"] = Server.ServiceUrl;
            settings["MediaServiceURL"] = Server.ServiceUrl;
            UserSettings.Load(_userSettings);

            _validation = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || (certificate != null && certificate.GetCertHashString() == Server.Certificate.GetCertHashString());
        }

        public void Dispose()
        {
            ServicePointManager.ServerCertificateValidationCallback = _validation;
            Properties.Settings.Default["DefaultServiceURL"] = _defaultUrl;
            Properties.Settings.Default["MediaServiceURL"] = _mediaUrl;
            Server.Stop();
            File.Delete(_userSettings);
        }
    }
}
