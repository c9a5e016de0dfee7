using System;
using System.Diagnostics;
using System.Text;

namespace Meldatec.Utilities
{
    /// <summary>
    /// The web pages of the service and the calls that open them in the system browser. A page
    /// opened with the user's session cookie goes through the site's session page, which signs
    /// the browser in and then shows the page.
    /// </summary>
    public static class BrowserUtils
    {
        private const string WebsiteRoot = "http://albums.meldatec.com/";

        public static string NewUserUri { get { return WebsiteRoot + "signup"; } }
        public static string ForgotPasswordUri { get { return WebsiteRoot + "account/forgotpassword"; } }
        public static string SettingsUri { get { return WebsiteRoot + "account/settings"; } }
        public static string UpgradeToPremiumUri { get { return WebsiteRoot + "account/upgrade"; } }
        public static string SupportUri { get { return WebsiteRoot + "support"; } }
        public static string ContactUri { get { return WebsiteRoot + "support/contact"; } }
        public static string ConnectionsUri { get { return WebsiteRoot + "connections"; } }
        public static string ViewInvitesUri { get { return WebsiteRoot + "connections/invitations"; } }
        public static string CommentsUri { get { return WebsiteRoot + "comments"; } }
        public static string ReportsUri { get { return WebsiteRoot + "reports"; } }

        #region Launch

        /// <summary>
        /// Opens the address in the system browser. False when no browser could be started.
        /// </summary>
        public static bool Launch(string uri)
        {
            return Launch(uri, false);
        }

        /// <summary>
        /// With wait set, returns only once the browser has started up, for callers that close
        /// the program right afterwards.
        /// </summary>
        public static bool Launch(string uri, bool wait)
        {
            if (String.IsNullOrEmpty(uri))
                return false;

            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }))
                {
                    if (wait && process != null)
                    {
                        try { process.WaitForInputIdle(10000); }
                        catch (InvalidOperationException) { }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.WriteException("BrowserUtils.Launch", e);
                return false;
            }
        }

        /// <summary>
        /// Opens the address signed in with the session cookie; without a cookie the page opens
        /// as it is.
        /// </summary>
        public static bool Launch(string uri, string sessionCookie)
        {
            return Launch(GetSessionUri(uri, sessionCookie));
        }

        public static void LaunchDashboard(string sessionCookie)
        {
            Launch(WebsiteRoot + "dashboard", sessionCookie);
        }

        public static void LaunchAlbum(string sessionCookie, long userId, string vanityUrl, long albumId)
        {
            Launch(GetAlbumUri(userId, vanityUrl, albumId), sessionCookie);
        }

        public static void LaunchImage(string sessionCookie, long userId, string vanityUrl, long albumId, long sectionId, long imageId)
        {
            Launch(GetAlbumUri(userId, vanityUrl, albumId) + "/section/" + sectionId + "/image/" + imageId, sessionCookie);
        }

        public static void LaunchOrderPrints(string sessionCookie, long userId, long albumId)
        {
            Launch(WebsiteRoot + "prints?user=" + userId + "&album=" + albumId, sessionCookie);
        }

        public static void LaunchSendMessage(string sessionCookie, long userId, long albumId)
        {
            Launch(WebsiteRoot + "messages/new?user=" + userId + "&album=" + albumId, sessionCookie);
        }

        public static void LaunchEditGroup(string sessionCookie, long groupId)
        {
            Launch(WebsiteRoot + "groups/" + groupId + "/edit", sessionCookie);
        }

        public static void LaunchGroupMembers(string sessionCookie, long groupId)
        {
            Launch(WebsiteRoot + "groups/" + groupId + "/members", sessionCookie);
        }

        public static void LaunchFriendOrFamilyMembers(string sessionCookie, bool friends, bool family)
        {
            Launch(ConnectionsUri + "?friends=" + (friends ? 1 : 0) + "&family=" + (family ? 1 : 0), sessionCookie);
        }

        /// <summary>
        /// The bug report form, filled in with the name and e-mail address that are known.
        /// </summary>
        public static void LaunchBugForm(string name, string emailAddress)
        {
            StringBuilder uri = new StringBuilder(SupportUri + "/bug");
            char separator = '?';
            if (!String.IsNullOrEmpty(name))
            {
                uri.Append(separator).Append("name=").Append(Uri.EscapeDataString(name));
                separator = '&';
            }
            if (!String.IsNullOrEmpty(emailAddress))
                uri.Append(separator).Append("email=").Append(Uri.EscapeDataString(emailAddress));
            Launch(uri.ToString());
        }

        #endregion

        #region Addresses

        /// <summary>
        /// The link that shows one album to anyone who has it, through the album's system password.
        /// </summary>
        public static string GetIsolatedUri(long userId, string systemPassword, long albumId)
        {
            return WebsiteRoot + "user/" + userId + "/album/" + albumId + "?key=" + Uri.EscapeDataString(systemPassword ?? String.Empty);
        }

        /// <summary>
        /// The page that plays one video of the signed-in user on the given background colour.
        /// </summary>
        public static string GetVideoPreviewUri(string sessionCookie, long albumId, long sectionId, long imageId, string backgroundColor)
        {
            return GetSessionUri(WebsiteRoot + "video/preview?album=" + albumId + "&section=" + sectionId + "&image=" + imageId
                + "&bgcolor=" + Uri.EscapeDataString(backgroundColor ?? String.Empty), sessionCookie);
        }

        private static string GetAlbumUri(long userId, string vanityUrl, long albumId)
        {
            string site = String.IsNullOrEmpty(vanityUrl) ? "user/" + userId : Uri.EscapeDataString(vanityUrl);
            return WebsiteRoot + site + "/album/" + albumId;
        }

        public static string GetSessionUri(string uri, string sessionCookie)
        {
            if (String.IsNullOrEmpty(sessionCookie))
                return uri;
            return WebsiteRoot + "session?cookie=" + Uri.EscapeDataString(sessionCookie) + "&redirect=" + Uri.EscapeDataString(uri);
        }

        #endregion
    }
}
