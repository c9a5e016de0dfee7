using Meldatec.Credentials;

namespace Meldatec
{
    public static partial class Program
    {
        /// <summary>
        /// The sign-in at start with the last user's saved session, when the user asked for it
        /// (UserSettings.AutoLogin). The session is checked with the service first; a session the
        /// service refuses leads to the sign-in dialog, while no network loads the local cache to
        /// work offline, as a click on a saved account in the sign-in dialog does. Returns the
        /// loaded cache, or null when the sign-in dialog is to be shown.
        /// </summary>
        public static Cache AutoLogin()
        {
            if (!UserSettings.Instance.AutoLogin)
                return null;

            UserCredentials credentials = Cache.GetLastUser();
            if (credentials == null || credentials.SessionCookie == null)
                return null;

            Cache cache = new Cache(credentials);
            LoginResult result = cache.LoginFromPreferences();
            if (result.NetworkFound && !result.Successful)
                return null;

            result = cache.PostLoginLoad(false, result.NetworkFound);
            if (!result.Successful)
                return null;

            UserSettings.Instance.IsFirstLogin = false;
            UserSettings.Instance.Save();
            return result.Cache;
        }
    }
}
