using System.Configuration;

namespace Meldatec.Properties
{
    /// <summary>
    /// The program's settings, read from the applicationSettings section of its config file
    /// (App.config); the defaults below apply when the file has no value.
    /// </summary>
    public sealed partial class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// The service address Connectivity tests and a new MediaService uses. It keeps the
        /// ":80" that Connectivity replaces by the custom port.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://localhost:80/mediaservice/Service.asmx")]
        public string DefaultServiceURL
        {
            get
            {
                return (string)this["DefaultServiceURL"];
            }
        }

        /// <summary>
        /// The address of the sign-in service.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://localhost:80/mediaservice/Service.asmx")]
        public string MediaServiceURL
        {
            get
            {
                return (string)this["MediaServiceURL"];
            }
        }

        /// <summary>
        /// The update location: version.txt (see Program.DetectUpdate) and a folder per version
        /// holding MeldatecSetup.exe.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://localhost:80/updates/WindowsClient/")]
        public string UpdateURL
        {
            get
            {
                return (string)this["UpdateURL"];
            }
        }
    }
}
