/*
 * Stores per-user preferences and remembered paths, keyed by UserID, inside the serialized
 * UserSettings file.
 */
using System;

namespace Meldatec
{
    [Serializable]
    public class UserLocalSettings
    {
        public long UserID;
        public bool ShowStraightenGrid;
        public bool SearchFilePaths;
        public string LastImportPath;
        public string LastExportPath;
        public string LastAudioPath;
        public long LastAlbumID;
        public int[] ExpandedYears;
        public long? ThumbnailsSizeQuota;
        public long? NormalFilesSizeQuota;
        public long? LargeFilesSizeQuota;

        /// <summary>
        /// The straighten grid is shown unless a stored value says otherwise.
        /// </summary>
        public UserLocalSettings()
        {
            ShowStraightenGrid = true;
        }
    }
}
