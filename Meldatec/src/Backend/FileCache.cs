/*
 * Keeps a per-user on-disk cache of audio clips and image renditions, split into four FileBin
 * instances under a root folder derived from the user id. The constructor creates that root
 * directory before building the bins, so the bin properties and indexers rely on construction
 * having finished. Lookups ask each bin in turn whether it holds a clip or rendition and return
 * the first that does, while a rendition type maps to the bin that would store it. Static helpers
 * build and parse the on-disk file names, and OnFileRemoved raises FileRemoved with the bin and
 * ids.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Meldatec.ObjectModel;
using Meldatec.MediaService;

namespace Meldatec.Backend
{
    public class FileCache
    {
        /// <summary>
        /// Capacities are in bytes, for example 200 × 1048576 = 209715200.
        /// </summary>
        public const long ThumbnailBinCapacity = 209715200; // 200 MB
        public const long NormalFileBinCapacity = 524288000; // 500 MB
        public const long LargeFileBinCapacity = 1048576000; // 1000 MB

        public const int MinimumFreeSpace = 200 * 1024 * 1024; // 200 megs of free space on the drive required for caching to work

        FileBin[] _bins;
        private readonly long _userId;
        private readonly string _fileCacheRoot;

        public EventHandler<FileCacheWriteEventArgs> WriteCompleted;

        private void SetupBins()
        {
            // The named properties below index this array by position (0 Imports, 1 Thumbnails, 2
            // NormalFiles, 3 LargeFiles), so reordering it changes what they return; Imports gets
            // a null capacity, the others the constants above.
            _bins = new FileBin[] { 
                new FileBin(this, "Imports", FileAccessBehavior.Permanent, null, _fileCacheRoot),
                new FileBin(this, "Thumbnails", FileAccessBehavior.FrequentAccess, ThumbnailBinCapacity, _fileCacheRoot),
                new FileBin(this, "NormalFiles", FileAccessBehavior.FrequentAccess, NormalFileBinCapacity, _fileCacheRoot),
                new FileBin(this, "LargeFiles", FileAccessBehavior.LargeFiles, LargeFileBinCapacity, _fileCacheRoot)
            };
        }

        public FileBin Imports { get { return _bins[0]; } }
        public FileBin Thumbnails { get { return _bins[1]; } }
        public FileBin NormalFiles { get { return _bins[2]; } }
        public FileBin LargeFiles { get { return _bins[3]; } }

        public FileCache(long userId)
        {
            _userId = userId;
            // Each user id gets its own root folder, so caches of different users stay apart.
            _fileCacheRoot = Paths.GetFileCachePath(_userId);
            Paths.EnsureDirectoryExists(_fileCacheRoot);
            SetupBins();
        }

        public bool HasFreeSpace
        {
            get { return HasEnoughFreeSpace(0); }
        }

        public bool HasEnoughFreeSpace(long requiredSpace)
        {
            try
            {
                // The drive name is the first character of the path root, for example "C" from
                // "C:\"; an empty root makes the indexing throw, which the catch below handles.
                System.IO.DriveInfo di = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(_fileCacheRoot)[0].ToString());
                // The threshold is ThumbnailBinCapacity plus the request: asking for 50 MB needs
                // at least 250 MB free, and HasFreeSpace asks for 0, so it needs 200 MB.
                return (di.AvailableFreeSpace >= ThumbnailBinCapacity + requiredSpace);
            }
            catch (Exception)
            {
                // Any failure while reading drive information reports enough space, so caching
                // goes on.
                return true;
            }
        }

        /// <summary>
        /// Determines if a the specified file is cached.  Returns its FileBin or null.
        /// </summary>
        public FileBin this[long audioClipId]
        {
            get
            {
                // Bins are searched in array order, so a clip present in more than one bin is
                // reported in the earliest, with Imports first.
                foreach (FileBin bin in _bins)
                {
                    if (bin.Exists(audioClipId))
                    {
                        return bin;
                    }
                }

                return null;
            }
        }
        /// <summary>
        /// Determines which bin would be used for the specified rendition type.
        /// </summary>
        public FileBin this[ImageRenditionType renditionType]
        {
            get 
            {
                switch (renditionType)
                {
                    case ImageRenditionType.ThumbnailSmall:
                    case ImageRenditionType.Thumbnail:
                        return Thumbnails;

                    // The default label shares this group, so any rendition type not listed goes
                    // to NormalFiles.
                    default:
                    case ImageRenditionType.Web:
                    case ImageRenditionType.WebSmall:
                        return NormalFiles;

                    case ImageRenditionType.WebLarge:
                    case ImageRenditionType.Full:
                    case ImageRenditionType.FullFlv:
                        return LargeFiles;
                }
            }
        }

        public FileBin this[LocalImageRendition rendition]
        {
            get { return this[rendition.ImageID, rendition.UniqueID]; }
        }

        public FileBin this[long imageId, long renditionId]
        {
            get
            {
                // Same first-match order as the audio clip lookup.
                foreach (FileBin bin in _bins)
                {
                    if (bin.Exists(imageId, renditionId))
                    {
                        return bin;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Deletes all renditions cached for a specific image.
        /// </summary>
        public void DeleteAll(long imageId)
        {
            // The try surrounds the whole loop, so an exception from one bin stops deletion in the
            // bins after it and is swallowed without notice.
            try
            {
                foreach (FileBin bin in _bins)
                {
                    bin.Delete(imageId);
                }
            }
            catch { }
        }

        public static string GetAudioFileName(long audioClipId)
        {
            // For example, clip 42 becomes "AudioClip-42.mp3".
            return String.Format("AudioClip-{0}.{1}", audioClipId, "mp3");
        }

        public static string GetFileName(LocalImageRendition rendition)
        {
            return GetFileName(rendition.ImageID, rendition.UniqueID);
        }

        /// <summary>
        /// Calculates what a rendition's filename should be on the local disk.
        /// </summary>
        public static string GetFileName(long imageId, long renditionId)
        {
            // For example, image 7 rendition 3 becomes "Rendition-7.3.jpg", which
            // InferImageRendition parses back into 7 and 3.
            return String.Format("Rendition-{0}.{1}.{2}", imageId, renditionId, "jpg");
        }

        /// <summary>
        /// Calculates what a set of rendition's filenames should be on the local disk.
        /// </summary>
        public static string GetFileName(long imageId)
        {
            // Yields a wildcard such as "Rendition-7.*.jpg", which matches every rendition of
            // image 7 when used as a file search pattern.
            return String.Format("Rendition-{0}.*.{1}", imageId, "jpg");
        }

        public static bool InferImageRendition(string filename, out long imageId, out long renditionId)
        {
            // Both outputs are zeroed first, so callers see 0 for each on every false return.
            imageId = 0;
            renditionId = 0;

            // The pattern is not anchored and its dots are not escaped, so it can match inside a
            // longer name and any character may stand between the numbers.
            Match match = _renditionRegex.Match(filename);

            if (!match.Success)
            {
                return false;
            }

            // Attempt to glean the image and rendition ids
            if (!long.TryParse(match.Groups[1].Value, out imageId))
            {
                return false;
            }

            // A run of digits too long for a long, such as twenty digits, fails here and returns
            // false.
            if (!long.TryParse(match.Groups[2].Value, out renditionId))
            {
                return false;
            }

            return true;
        }

        public event FileRemovedEventHandler FileRemoved;
        /// <summary>
        /// Does nothing when no handler is attached; otherwise passes this cache as the sender.
        /// </summary>
        internal void OnFileRemoved(FileBin bin, long imageId, long renditionId)
        {
            if (FileRemoved != null)
            {
                FileRemoved(this, bin, imageId, renditionId);
            }
        }

        private static Regex _renditionRegex = new Regex(@"Rendition-([0-9]+).([0-9]+).jpg", RegexOptions.Compiled);
    }
}
