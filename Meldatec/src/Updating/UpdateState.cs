/*
 * Holds the process-wide result of the update check and stores the pending flag and version under
 * HKEY_CURRENT_USER, so a required update survives a restart. OnDetection records a check result
 * and saves it, Load restores it at startup, and Save writes or removes the registry values. All
 * three guard the shared fields with SyncRoot. Subscribers to Detected learn after each check
 * whether an update is required.
 */
using System;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace Meldatec.Updating
{
    public static class UpdateState
    {
        public static object SyncRoot = new object();

        const string RegistryRoot = @"Software\Meldatec2";
        const string UpdateLockKey = "UpdateLock";
        const string UpdateVersionKey = "UpdateVersion";

        /// <summary>
        /// Becomes true after a check, or when Load finds a saved version.
        /// </summary>
        public static bool HasChecked;

        public static Version LatestVersion;

        public static event EventHandler<UpdateDetectedEventArgs> Detected;
        public static bool IsUpdatePending;
        public static string UpdatePackageFile;

        internal static void OnDetection(Version latestVersion, bool updateRequired)
        {
            lock (SyncRoot)
            {
                HasChecked = true;
                LatestVersion = latestVersion;
                IsUpdatePending = updateRequired;
                // Saving inside the lock keeps the registry in step with the fields set just
                // above.
                Save();
            }

            // The event is raised outside the lock from a local copy, so handlers run without
            // holding SyncRoot.
            var dg = Detected;
            if (dg != null) { dg(null, new UpdateDetectedEventArgs(updateRequired)); }
        }

        public static void Load()
        {
            string locked = null;

            string versionString = null;

            // The registry is read before the lock is taken; a missing key leaves both strings
            // null.
            using (var rk = Registry.CurrentUser.OpenSubKey(RegistryRoot, false))
            {
                if (rk != null)
                {
                    locked = rk.GetValue(UpdateLockKey, null) as string;
                    versionString = rk.GetValue(UpdateVersionKey, null) as string;
                }
            }

            lock (SyncRoot)
            {
                // Any non-empty UpdateLock value counts as pending. The version is restored only
                // together with it, and an unparsable string makes the Version constructor throw.
                IsUpdatePending = !string.IsNullOrEmpty(locked);
                if (IsUpdatePending && !string.IsNullOrEmpty(versionString))
                {
                    HasChecked = true;
                    LatestVersion = new Version(versionString);
                }
            }
        }

        public static void Save()
        {
            lock (SyncRoot)
            {
                using (var rk = Registry.CurrentUser.CreateSubKey(RegistryRoot))
                {
                    // With no pending update both values are removed; deleting a value that is
                    // already absent is not an error, because throwOnMissingValue is false.
                    if (!IsUpdatePending)
                    {
                        rk.DeleteValue(UpdateLockKey, false);
                        rk.DeleteValue(UpdateVersionKey, false);
                    }
                    else
                    {
                        rk.SetValue(UpdateLockKey, "1");
                        if (HasChecked)
                        {
                            rk.SetValue(UpdateVersionKey, LatestVersion.ToString());
                        }
                        else
                        {
                            rk.DeleteValue(UpdateVersionKey, false);
                        }
                    }
                }
            }
        }
    }

    public class UpdateDetectedEventArgs : EventArgs
    {
        public readonly bool IsUpdateRequired;

        public UpdateDetectedEventArgs(bool updateRequired)
        {
            IsUpdateRequired = updateRequired;
        }
    }
}
