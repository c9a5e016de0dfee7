/*
 * Keeps one application-wide settings object that XmlSerializer reads from and writes back to an
 * XML file. Load must run before Instance is used, and it falls back to defaults when the file is
 * missing or cannot be read. Per-user data lives in LocalSettings, and Local returns the entry for
 * LastUserID, creating and saving one on demand. Clear and GetLocalSettings write the file
 * immediately, while other changes persist only when a caller invokes Save.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using Meldatec.Credentials;
using Meldatec.UI;

namespace Meldatec
{
    [Serializable]
    public class UserSettings
    {
        public CredentialStore Credentials;

        public long LastUserID;
        public bool RememberMe;
        public bool AutoLogin;
        public bool IsFirstLogin;
        public bool NeedsMigrateWizard;
        public WindowPositions Positions;
        public NetworkSettings NetworkSettings;
        public List<UserLocalSettings> LocalSettings;

        [XmlIgnore]
        string _fileName;

        static UserSettings _instance;

        public static UserSettings Instance
        {
            get { return _instance; }
        }

        UserLocalSettings _localSettings;
        public UserLocalSettings Local
        {
            get
            {
                // The cached entry is replaced whenever LastUserID changes; switching from user 5
                // to user 7 looks up, or creates, the entry for 7.
                if (_localSettings == null || _localSettings.UserID != LastUserID) { _localSettings = GetLocalSettings(LastUserID); }
                return _localSettings;
            }
        }

        /// <summary>
        /// Used by XmlSerializer. Unlike the private constructor it sets no defaults, so fields
        /// absent from the file stay null or false.
        /// </summary>
        public UserSettings() { }

        UserSettings(string fileName)
        {
            _fileName = fileName;
            Positions = new WindowPositions();
            AutoLogin = true;
            RememberMe = true;
            LocalSettings = new List<UserLocalSettings>();
            NetworkSettings = new NetworkSettings();
        }

        /// <summary>
        /// Drops every stored session cookie and resets login and layout state, but keeps the
        /// credential entries, network settings and NeedsMigrateWizard.
        /// </summary>
        public void Clear()
        {
            foreach (var cred in Credentials.Users)
            {
                cred.SessionCookie = null;
            }

            LastUserID = 0;
            RememberMe = true;
            AutoLogin = true;
            IsFirstLogin = false;
            Positions = new WindowPositions();
            LocalSettings.Clear();
            _localSettings = null;

            Save();
        }

        public static void Load(string fileName)
        {
            // A missing file yields the defaults from the private constructor.
            if (!System.IO.File.Exists(fileName))
            {
                _instance = new UserSettings(fileName);
                return;
            }

            try
            {
                var xml = new XmlSerializer(typeof(UserSettings));
                using (var fs = System.IO.File.OpenRead(fileName))
                {
                    var settings = (xml.Deserialize(fs) as UserSettings);
                    settings._fileName = fileName;
                    _instance = settings;

                    // Positions is replaced with a fresh instance when the file has none.
                    if (settings.Positions == null)
                    {
                        settings.Positions = new WindowPositions();
                    }
                }
            }
            catch
            {
                // An unreadable or invalid file is deleted so the next save starts fresh; failures
                // to delete are ignored.
                try { System.IO.File.Delete(fileName); }
                catch { }
            }
            finally
            {
                // default case
                if(_instance == null) { _instance = new UserSettings(fileName); }
            }
        }

        public void Save()
        {
            // Locking on the instance stops concurrent Save calls from writing the file at the
            // same time. All write errors are swallowed, so a failed save goes unnoticed.
            lock (this)
            {
                try
                {
                    var xml = new XmlSerializer(typeof(UserSettings));
                    using (var tw = new System.Xml.XmlTextWriter(_fileName, Encoding.UTF8))
                    {
                        tw.Formatting = System.Xml.Formatting.Indented;
                        xml.Serialize(tw, this);
                    }
                }
                catch { }
            }
        }

        public UserLocalSettings GetLocalSettings(long userId)
        {
            // Creates the list if the file had none, then searches it linearly by UserID. An
            // unmatched ID gets a new entry, which is added and written to disk at once.
            if (LocalSettings == null) { LocalSettings = new List<UserLocalSettings>(); }
            foreach (var us in LocalSettings)
            {
                if (us.UserID == userId)
                {
                    return us;
                }
            }

            var local = new UserLocalSettings { UserID = userId };
            LocalSettings.Add(local);
            Save();
            return local;
        }
    }
}
