/*
 * Imports picked photo and video files into an album in two phases, then finishes each item on
 * background threads. PreimportFiles checks the chosen paths, pairs videos with .thm sidecars and
 * tests album, section and account limits without writing to the database. ImportFiles then
 * creates the image records through the cache. Image IDs are queued, from LoadQueue or Enqueue,
 * and pulled by worker threads, or claimed directly by EnsurePopulated; either way PopulateCore
 * runs PopulateItem inside one transaction. PopulateItem copies the source into the import store,
 * reads metadata through WPF, rotates JPEGs losslessly and writes the original, resized and
 * thumbnail renditions.
 */
namespace Meldatec.Backend.Queues
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Runtime.CompilerServices;

    using MeldatecUtilities;
    using MeldatecUtilities.Metadata;

    using Meldatec.BinaryDB;
    using Meldatec.Diagnostics;
    using Meldatec.Instrumentation;
    using Meldatec.ObjectModel;
    using Meldatec.Utilities;

    using Seltazo;

    using IPCMedia = Meldatec.MediaService;

    #region Importer

    /// <summary>
    /// Provides a queue capable of automatically completing a LocalImage.
    /// </summary>
    public class Importer : IQueue, IDisposable
    {
        #region Constants
        /// <summary>
        /// Upper bound on caption length in characters. ReadMetadata cuts metadata captions to it,
        /// and PopulateItem truncates the final caption to it again, which also covers the EXIF
        /// fallback caption that skips the first cut.
        /// </summary>
        private const int MaximumCaptionLength = 2000;
        /// <summary>
        /// Number of worker threads started by SetupQueue, reduced to one on a single-processor
        /// machine. It also sizes the processing list and sets how many times LoadQueue and Dispose
        /// signal the request event.
        /// </summary>
        private const int ImportWorkerCount = 2;
        #endregion

        #region Fields
        /// <summary>
        /// Account-level banned caption fragments, stored lowercased so IsBannedCaption can run a
        /// case-insensitive substring test. The list object is its own lock, because
        /// UpdateBannedAutoCaptions rebuilds it on the importing thread while workers may be
        /// reading it.
        /// </summary>
        private List<string> _bannedAutoCaptions = new List<string>();
        /// <summary>
        /// Starts true, so metadata captions are applied if no account root is ever found.
        /// UpdateBannedAutoCaptions overwrites it together with _shouldAutoCaptionFromFilename, and
        /// at most one of the two ends up true.
        /// </summary>
        private bool _shouldAutoCaption = true;
        private bool _shouldAutoCaptionFromFilename;
        /// <summary>
        /// Built-in camera and library strings that ReadMetadata treats as non-captions. They are
        /// matched case-insensitively as literal text anywhere in the caption, independent of the
        /// account's own list.
        /// </summary>
        private string[] bannedAutocaptionStrings = new string[] { "Intel(R) JPEG Library", "OLYMPUS DIGITAL CAMERA", "AppleMark" };
        private readonly Cache _cache;
        /// <summary>
        /// Guards _pendingImports and _processing. Every change to either list happens under this
        /// lock; IsProcessing is the one reader that checks a count without it.
        /// </summary>
        private object _syncRoot;
        /// <summary>
        /// FIFO of image IDs waiting to be populated. Enqueue appends, Dequeue removes index 0, and
        /// Enqueue, Dequeue and EnsurePopulated each keep an ID out of this list while it sits in
        /// _processing.
        /// </summary>
        private List<long> _pendingImports;
        private List<long> _processing;
        /// <summary>
        /// Auto-reset signal that wakes one idle worker per Set. Enqueue and LoadQueue set it when
        /// work arrives, and Dispose sets it to release workers at shutdown.
        /// </summary>
        private AutoResetEvent _processingRequest;
        /// <summary>
        /// Set by Complete after each item finishes, so EnsurePopulated callers waiting on a
        /// specific ID can check _processing again.
        /// </summary>
        private AutoResetEvent _processingCompleteEvent;
        /// <summary>
        /// Count of threads blocked inside EnsurePopulated. It is raised and lowered only while
        /// _syncRoot is held, and Dispose uses it to decide how many times to set
        /// _processingCompleteEvent.
        /// </summary>
        private int _waiters;
        private bool _isRunning;
        /// <summary>
        /// Paused workers block on this event; Resume and Dispose set it.
        /// </summary>
        private AutoResetEvent _runningEvent;
        private List<Thread> _threads;
        private bool _isDisposed;

        /// <summary>
        /// One buffer per thread, created on first use in PopulateCore, so each worker and each
        /// EnsurePopulated caller reuses its own. It carries file bytes between the copy, decode,
        /// rotate and encode steps of a single item.
        /// </summary>
        [ThreadStatic]
        private static ThreadBuffer _threadBuffer;
        #endregion

        /// <summary>
        /// Initializes a new instance of the importer class.
        /// </summary>
        /// <param name="cache">The cache.</param>
        public Importer(Cache cache)
        {
            // SetupQueue starts the worker threads at once, so the queue is live as soon as the
            // constructor returns. The pending list stays empty until LoadQueue or Enqueue fills
            // it.
            _cache = cache;

            SetupQueue();
        }

        /// <summary>
        /// Updates the banned auto captions.
        /// </summary>
        /// <remarks>
        /// The list of banned auto captions is stored as a user setting, but
        /// we really need it to be fast on import, so we pull it out each
        /// time we import instead.
        /// </remarks>
        private void UpdateBannedAutoCaptions()
        {
            // The settings are read again on every ImportFiles call. With no local root, the flags
            // and the list keep their previous values.
            LocalRoot root = _cache.GetLocalRoot();

            if (root == null)
            {
                return;
            }

            // The two modes are made exclusive. If the account has both AutoCaption and
            // AutoCaptionFromFilename on, both flags end false, and neither metadata nor filename
            // captions are applied. With only AutoCaption on, _shouldAutoCaption is true and the
            // filename flag is false.
            _shouldAutoCaption = root.AccountInfo.AutoCaption
                && !root.AccountInfo.AutoCaptionFromFilename;
            _shouldAutoCaptionFromFilename = root.AccountInfo.AutoCaptionFromFilename
                && !root.AccountInfo.AutoCaption;

            lock (_bannedAutoCaptions)
            {
                _bannedAutoCaptions.Clear();

                if (!string.IsNullOrEmpty(root.AccountInfo.BannedAutoCaptionStrings))
                {
                    // The setting holds fragments separated by 'æ', each lowercased before it is
                    // stored. For example, "Sample æPREVIEW" becomes the two entries "sample " and
                    // "preview".
                    string[] bannedAutoCaptions = root.AccountInfo.BannedAutoCaptionStrings.Split('æ');
                    foreach (string bannedAutocaption in bannedAutoCaptions)
                    {
                        _bannedAutoCaptions.Add(bannedAutocaption.ToLowerInvariant());
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether a caption is banned.
        /// </summary>
        /// <remarks>
        /// The list of banned auto captions is stored as a user setting, but
        /// we really need it to be fast on import, so we pull it out each
        /// time we import instead.
        /// </remarks>
        /// <param name="caption">The caption.</param>
        /// <returns>
        /// <c>true</c> if the specified caption is banned; otherwise, <c>false</c>.
        /// </returns>
        private bool IsBannedCaption(string caption)
        {
            // Null and empty captions are never banned. Any other caption is lowercased once and
            // matches when a stored fragment occurs anywhere inside it, so the fragment "dsc" bans
            // "DSC_0042 beach".
            if (string.IsNullOrEmpty(caption))
            {
                return false;
            }
            string loweredCaption = caption.ToLowerInvariant();

            lock (_bannedAutoCaptions)
            {
                foreach (string bannedAutoCaption in _bannedAutoCaptions)
                {
                    if (loweredCaption.Contains(bannedAutoCaption))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// "Preimport" is a user step that is required between our PickFiles
        /// screen and our Edit Metadata screen. Its job is to create (in-memory)
        /// the ObjectModel.Image objects necessary to populate the database,
        /// extract metadata for it, but delay the actual grunt work of
        /// converting, copying, recording dimensions until later – the
        /// idea being we dont want to wait for all that work before we
        /// show the "Edit Metadata" screen.
        /// 
        /// The method arguments are the target album to which images will be import.
        /// This is required in order to deal with potential soft or hard failures
        /// with regard to the album and its available limits.
        /// </summary>
        /// <param name="album">The album.</param>
        /// <param name="fileNames">Full path names to the actual files the user
        /// has selected (e.g. "F:\DCIM\DSCN0001.jpg").
        /// </param>
        public PreimportResult PreimportFiles(LocalAlbum album, LocalSection section, string[] fileNames)
        {
            PreimportResult result = new PreimportResult();

            Dictionary<string, PreimportFile> deferThmBecauseMoveToAboveMayNotAlreadyExist = new Dictionary<string, PreimportFile>();
            Dictionary<string, string> thmFiles = new Dictionary<string, string>();
            FastLookupList<string> videoExtensions = new FastLookupList<string>(CommonSettings.WindowsClient.VideoExtensions);
            FastLookupList<string> imageExtensions = new FastLookupList<string>(CommonSettings.WindowsClient.ImageExtensions);

            long estimatedSize = 0;

            // The status checks run in order: existence, then extension, then size. Each check
            // runs only while the file is still Success, so a file keeps the first failure it
            // meets.
            foreach (string fileName in fileNames)
            {
                string extension = Path.GetExtension(fileName).ToLowerInvariant();

                // .thm sidecars are not imported as items of their own. Each one is keyed by its
                // full path without the extension, so a video with the same base path can claim it
                // after the loop; C:\Pics\MVI_0001.THM is keyed as C:\Pics\MVI_0001.
                if (extension == ".thm")
                {
                    string mediaName = fileName.Substring(0, fileName.LastIndexOf('.'));
                    if (mediaName.Length == 0)
                    {
                        continue;
                    }
                    thmFiles[mediaName] = fileName;
                    continue;
                }

                PreimportFile file = new PreimportFile(fileName);

                // Any exception raised while checking the path counts the same as a missing file.
                try
                {
                    if (!File.Exists(fileName))
                    {
                        file.Status = PreimportFileStatus.FileError;
                    }
                }
                catch
                {
                    file.Status = PreimportFileStatus.FileError;
                }

                if (file.Status == PreimportFileStatus.Success)
                {
                    // extension still has its leading dot here, so a length of 1 or less means no
                    // usable extension. The dot is removed before the lookup, so names are looked
                    // up bare, as in "jpg". A name found in both lists marks the file as both
                    // image and video.
                    if (extension.Length > 1)
                    {
                        extension = extension.Substring(1);
                        file.IsImage = imageExtensions.Contains(extension);
                        file.IsVideo = videoExtensions.Contains(extension);
                        if (!file.IsImage && !file.IsVideo)
                        {
                            file.Status = PreimportFileStatus.UnknownExtension;
                        }
                    }
                    else
                    {
                        file.Status = PreimportFileStatus.UnknownExtension;
                    }
                }

                if (file.Status == PreimportFileStatus.Success)
                {
                    // Videos are registered by base path, so a sidecar met anywhere in fileNames,
                    // before or after the video, can be attached once the loop ends.
                    if (file.IsVideo)
                    {
                        string mediaName = fileName.Substring(0, fileName.LastIndexOf('.'));
                        if (mediaName.Length == 0)
                        {
                            continue;
                        }
                        deferThmBecauseMoveToAboveMayNotAlreadyExist[mediaName] = file;
                    }
                    try
                    {
                        // estimatedSize adds every file that exists and has a known extension,
                        // before the size check. Files later marked ExceedsSize therefore still
                        // count toward the capacity test below.
                        file.FileInfo = new FileInfo(file.FileName);
                        estimatedSize += file.FileInfo.Length;
                    }
                    catch
                    {
                        file.Status = PreimportFileStatus.FileError;
                    }
                }

                if (file.Status == PreimportFileStatus.Success)
                {
                    // Images and videos have separate byte limits. A file counts as a video
                    // whenever its extension is in the video list, even if the image list has it
                    // too.
                    if ((file.IsVideo && file.FileInfo.Length > CommonSettings.Global.MaximumVideoBytes)
                        || (!file.IsVideo && file.FileInfo.Length > CommonSettings.Global.MaximumImageBytes)
                        )
                    {
                        file.Status = PreimportFileStatus.ExceedsSize;
                    }
                }

                if (file.Status == PreimportFileStatus.Success)
                {
                    result.Files.Add(file);
                }
                else
                {
                    result.FailedFiles.Add(file);
                }
            }

            result.EstimatedSize = estimatedSize;

            // Pairs sidecars picked by the user with videos that have exactly the same base path.
            // The dictionary uses the default ordinal comparison, so base paths that differ only
            // in case do not pair here.
            foreach (KeyValuePair<string, string> thmEntry in thmFiles)
            {
                PreimportFile mediaFile;
                if (deferThmBecauseMoveToAboveMayNotAlreadyExist.TryGetValue(thmEntry.Key, out mediaFile))
                {
                    mediaFile.AttachedFileName = thmEntry.Value;
                }
            }

            // A video still without a sidecar gets one from disk when a file with the same name
            // and a .thm extension sits in the same folder. Lookup errors simply leave the video
            // without one.
            foreach (KeyValuePair<string, PreimportFile> videoEntry in deferThmBecauseMoveToAboveMayNotAlreadyExist)
            {
                if (videoEntry.Value.AttachedFileName == null)
                {
                    string expectedThmName = Path.Combine(Path.GetDirectoryName(videoEntry.Value.FileName), Path.GetFileNameWithoutExtension(videoEntry.Value.FileName) + ".thm");
                    try
                    {
                        if (File.Exists(expectedThmName))
                        {
                            videoEntry.Value.AttachedFileName = expectedThmName;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Both lists are sorted with PreimportFileComparer, so camera photos and clips with
            // matching numbers end up next to each other.
            result.Files.Sort(new PreimportFileComparer());
            result.FailedFiles.Sort(new PreimportFileComparer());

            // Limit checks run in order, and later ones overwrite the status. An album or section
            // overflow gives ExceedsItemLimit, account capacity then overrides it, and FailedFiles
            // is used only if nothing else failed. Only accepted files count: importing 10 files
            // into an album that holds AlbumMaximumImages - 5 items gives ExceedsItemLimit.
            int total = result.Files.Count + album.TotalItemCount;
            if (total > CommonSettings.Client.AlbumMaximumImages)
            {
                result.Status = PreimportStatus.ExceedsItemLimit;
            }

            int sectionTotal = result.Files.Count + section.Images.Count;
            if (sectionTotal > CommonSettings.Client.SectionMaximumImages)
            {
                result.Status = PreimportStatus.ExceedsItemLimit;
            }

            LocalRoot root = _cache.GetLocalRoot();
            // Capacity applies only to users who are not PrimaryMember. The check adds this
            // batch's estimated bytes to the account's used space.
            if (root.UserGlobal.Type != IPCMedia.RegisteredUserType.PrimaryMember
                && (estimatedSize + root.TotalSpaceUsed > CommonSettings.User.Capacity))
            {
                result.Status = PreimportStatus.ExceedsAccountCapacity;
            }

            // FailedFiles is reported only while the status is still Success, so a limit failure
            // takes precedence over single rejected files.
            if (result.Status == PreimportStatus.Success && result.FailedFiles.Count > 0)
            {
                result.Status = PreimportStatus.FailedFiles;
            }

            return result;
        }

        /// <summary>
        /// PreimportFileComparer lexically sorts preimport files.
        /// </summary>
        public class PreimportFileComparer : IComparer<PreimportFile>
        {
            /// <summary>
            /// Compares two objects and returns a value indicating whether
            /// one is less than, equal to, or greater than the other.
            /// </summary>
            /// <param name="x">The first object to compare.</param>
            /// <param name="y">The second object to compare.</param>
            /// <returns>
            /// Value Condition Less than zero <paramref name="x" /> is less than
            /// <paramref name="y" />. Zero<paramref name="x" /> equals
            /// <paramref name="y" />. Greater than zero<paramref name="x" /> is
            /// greater than <paramref name="y" />.
            /// </returns>
            public int Compare(PreimportFile x, PreimportFile y)
            {
                // Both paths are lowercased before comparing. The camera-prefix rule applies only
                // when both full paths have the same length over 4 and the same directory, which
                // also makes the file names the same length. Every other case falls back to a
                // plain string comparison.
                string xFileName = x.FileName.ToLowerInvariant();
                string yFileName = y.FileName.ToLowerInvariant();

                if (xFileName.Length == yFileName.Length && xFileName.Length > 4)
                {
                    string xDirectory = Path.GetDirectoryName(xFileName);
                    string yDirectory = Path.GetDirectoryName(yFileName);
                    if (xDirectory == yDirectory)
                    {
                        xFileName = Path.GetFileName(xFileName);
                        yFileName = Path.GetFileName(yFileName);

                        // Special logic to sort Nikon DSCn0000.jpg images with Canon MOV_0000.avi videos. 
                        if ((xFileName.StartsWith("dsc") && yFileName.StartsWith("mov"))
                            || (xFileName.StartsWith("mov") && yFileName.StartsWith("dsc"))
                            || (xFileName.StartsWith("img") && yFileName.StartsWith("mvi"))
                            || (xFileName.StartsWith("mvi") && yFileName.StartsWith("img"))
                            )
                        {
                            // Skipping the first three characters compares only the numbering and
                            // the extension. dsc_0012.jpg against mov_0011.avi compares _0012.jpg
                            // with _0011.avi, so the clip sorts first; dsc_0011.jpg then lands
                            // right after mov_0011.avi because "avi" sorts before "jpg".
                            return string.Compare(xFileName, 3, yFileName, 3, xFileName.Length - 3);
                        }

                        return string.Compare(xFileName, yFileName);
                    }

                    return string.Compare(xFileName, yFileName);
                }

                return string.Compare(xFileName, yFileName);
            }
        }

        /// <summary>
        /// ImportFiles is the second (and final) step of the
        /// "import file" process. It follows Preimport and consumes its
        /// results. ImportFiles will import the contents of the preimport
        /// process into the target album (we never actually write to the
        /// database during the preimport process in case the user later
        /// cancels the action) and enqueue the appropriate items for
        /// asynchronous processing.
        /// </summary>
        /// <param name="album">The album.</param>
        /// <param name="preimportResult">The preimport result.</param>
        /// <param name="copyLocalNow">if set to <c>true</c> the files will be copied
        /// locally when the method returns. If set to false the file copy be
        /// performed on the regular background queue.</param>
        public List<LocalImage> ImportFiles(LocalAlbum album, LocalSection section, int? targetOrdinal, PreimportResult preimportResult, bool copyLocalNow)
        {
            // Refreshes the auto-caption flags and the banned list before any record is created.
            // PopulateItem, which runs later on a worker, then uses the settings read by this
            // call.
            this.UpdateBannedAutoCaptions();

            List<Cache.AddImageEntry> entries = new List<Cache.AddImageEntry>(preimportResult.Files.Count);
            // We need to create an image object here on the UI thread
            // because when we return our image objects we need them to actually
            // have a unique ID (required for thumbnails, etc).

            foreach (PreimportFile preimportFile in preimportResult.Files)
            {
                string attachedFileName = preimportFile.AttachedFileName;

                LocalImage image = Factory.Create<LocalImage>(_cache.DataCache);
                // Only what preimport already knows is set here. Dimensions, hash, renditions and
                // the image's own metadata are left for PopulateItem.
                image.OriginalFilename = preimportFile.FileName;
                image.OriginalFileSize = preimportFile.FileInfo.Length;
                image.IsVideo = preimportFile.IsVideo;
                image.UploadDate = DateTime.UtcNow;

                LocalImageExif exif = Factory.Create<LocalImageExif>(_cache.DataCache);

                // Metadata at this stage comes only from a video's attached .thm file. Image files
                // are read later, on the worker thread.
                if (preimportFile.IsVideo && attachedFileName != null)
                {
                    ReadAttachedMetadata(attachedFileName, image, exif);
                }

                entries.Add(new Cache.AddImageEntry(image, exif, preimportFile));
            }

            // All entries go to the cache in a single AddImages call, together with the section
            // and the optional target position. Each entry carries its PreimportFile along.
            _cache.AddImages(album, section, targetOrdinal, entries);
            return null;
        }

        /// <summary>
        /// The WPF decoding of a video's attached .thm file, in a method of its own so ImportFiles
        /// loads where WPF is absent. A .thm that cannot be decoded is ignored.
        /// </summary>
        private void ReadAttachedMetadata(string attachedFileName, LocalImage image, LocalImageExif exif)
        {
            // Only the first frame is decoded, with BitmapCacheOption.None. Any decode error
            // leaves attachedFrame null, and the image and exif stay untouched.
            BitmapFrame attachedFrame = null;
            try
            {
                BitmapDecoder attachedDecoder = BitmapDecoder.Create(new Uri(attachedFileName), BitmapCreateOptions.None, BitmapCacheOption.None);
                attachedFrame = attachedDecoder.Frames[0];
            }
            catch
            {
            }

            if (attachedFrame != null)
            {
                string caption = null;
                Rotation rotation = Rotation.Rotate0;
                string exifText = null;
                DateTime? dateTaken = null;

                BitmapMetadata metadata = attachedFrame.Metadata as BitmapMetadata;
                double longitude = 0;
                double latitude = 0;
                if (metadata != null)
                {
                    // The .thm path is passed as the file name, so ReadMetadata also reads EXIF
                    // properties and GPS from the sidecar file itself.
                    ReadMetadata(metadata, attachedFileName, out caption, out rotation, out exifText, out dateTaken, out latitude, out longitude);
                }
                // When the frame has no WPF metadata, the defaults above are written: a null
                // caption, text and date, and coordinates of zero.
                exif.ExifText = exifText;
                exif.ExifDate = dateTaken;

                image.Caption = caption;
                image.ImageDate = dateTaken;
                image.Latitude = latitude;
                image.Longitude = longitude;
            }
        }

        /// <summary>
        /// Looks up a metadata value, first through the policy name (Vista and later),
        /// then through each of the given query paths.
        /// </summary>
        /// <typeparam name="T">The expected value type.</typeparam>
        /// <param name="metadata">The metadata.</param>
        /// <param name="policyName">The metadata policy name.</param>
        /// <param name="paths">The query paths to try in order.</param>
        /// <returns>The value found, or the default value of <typeparamref name="T"/>.</returns>
        private static T LookupMetadata<T>(BitmapMetadata metadata, string policyName, string[] paths)
        {
            // Policy names such as System.Comment are tried only when the OS major version is 6 or
            // higher. On older systems, or when the policy query returns nothing or throws, the
            // explicit query paths are used instead.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                try
                {
                    object policyValue = metadata.GetQuery(policyName);
                    if (policyValue != null)
                    {
                        // Date policies come back as a COM FILETIME. The low word is masked to 32
                        // bits so a negative int does not sign-extend over the high word: high 1
                        // with low -1 gives 0x1FFFFFFFF, not -1.
                        if (policyValue.GetType() == typeof(System.Runtime.InteropServices.ComTypes.FILETIME))
                        {
                            System.Runtime.InteropServices.ComTypes.FILETIME fileTime = (System.Runtime.InteropServices.ComTypes.FILETIME)policyValue;
                            long fileTimeValue = ((long)fileTime.dwHighDateTime << 32) | (fileTime.dwLowDateTime & 0xFFFFFFFFL);
                            return (T)(object)new DateTime?(DateTime.FromFileTime(fileTimeValue));
                        }
                        // A value of the wrong type throws InvalidCastException here. The catch
                        // below swallows it, so the query paths are still tried.
                        return (T)policyValue;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Paths are tried in order, and the first non-null value that is already of type T
            // wins. An exception on any path ends the search, so later paths are skipped and
            // default(T) is returned.
            foreach (string path in paths)
            {
                try
                {
                    object pathValue = metadata.GetQuery(path);
                    if (pathValue != null && pathValue is T)
                    {
                        return (T)pathValue;
                    }
                }
                catch (Exception)
                {
                    break;
                }
            }

            // default(T) is null for strings, arrays and DateTime?, and 0 for ushort, which
            // ReadMetadata treats as no rotation.
            return default(T);
        }

        /// <summary>
        /// Reads the metadata.
        /// </summary>
        /// <param name="metadata">The metadata.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="caption">The caption.</param>
        /// <param name="rotation">The rotation.</param>
        /// <param name="exifText">The exif text.</param>
        /// <param name="dateTaken">The date taken.</param>
        public bool ReadMetadata(BitmapMetadata metadata, string fileName, out string caption, out Rotation rotation, out string exifText, out DateTime? dateTaken, out double gpsLatitude, out double gpsLongitude)
        {
            // gpsLatitude and gpsLongitude stay 0 unless EXIF GPS data is found. rotation,
            // dateTaken and exifText are assigned on every path below.
            caption = null;
            gpsLatitude = 0;
            gpsLongitude = 0;
            // Caption sources are tried in priority order: the System.Comment policy first, then
            // the listed XMP, IPTC and EXIF locations.
            string mCaption = LookupMetadata<string>(metadata,
                "System.Comment",
                new string[] {
                    "/xmp/<xmpalt>exif:ImageDescription",
                    "/xmp/<xmpalt>exif:UserComment",
                    "/app13/irb/8bimiptc/iptc/caption",
                    "/app1/ifd/exif/{ushort=37510}",
                    "/app1/ifd/{ushort=40092}",
                    "/xmp/<xmpalt>dc:description",
                    "/app1/ifd/{ushort=40095}"
                }
            );


            // An empty caption becomes null, and a long one is cut to MaximumCaptionLength. A
            // caption containing any built-in camera string is then dropped entirely, so "olympus
            // digital camera" is cleared in any case.
            if (string.IsNullOrEmpty(mCaption))
            {
                mCaption = null;
            }
            else if (mCaption.Length > MaximumCaptionLength)
            {
                mCaption = mCaption.Substring(0, MaximumCaptionLength);
            }

            if (mCaption != null)
            {
                foreach (string displayname in bannedAutocaptionStrings)
                {
                    if (Regex.IsMatch(mCaption, Regex.Escape(displayname), RegexOptions.IgnoreCase))
                    {
                        mCaption = null;
                        break;
                    }
                }
            }

            // Date sources, in order: the System.Photo.DateTaken policy, the XMP original and
            // modified dates, the EXIF original date, then the IPTC creation date.
            dateTaken = LookupMetadata<DateTime?>(metadata,
                "System.Photo.DateTaken",
                new string[] {
                    "/xmp/exif:DateTimeOriginal",
                    "/xmp/exif:DateTime",
                    "/app1/ifd/exif/{ushort=36867}",
                    "/app13/irb/8bimiptc/iptc/date created"
                }
            );

            if (dateTaken != null)
            {
                // SpecifyKind relabels the value as UTC without shifting the clock time. Any year
                // up to 1900 is discarded and treated as no date.
                dateTaken = DateTime.SpecifyKind(dateTaken.Value, DateTimeKind.Utc);
                if (dateTaken.Value.Year <= 1900)
                {
                    dateTaken = null;
                }
            }

            ushort rotationCode = LookupMetadata<ushort>(metadata,
                "System.Photo.Orientation",
                new string[] {
                    "/xmp/tiff:Orientation",
                    "/app1/ifd/{ushort=274}"
                }
            );

            // EXIF orientation 3 maps to 180 degrees, 6 to 90 and 8 to 270. A missing tag (0) and
            // every other code, including the mirrored ones, become Rotate0.
            switch (rotationCode)
            {
                case 3:
                    rotation = Rotation.Rotate180;
                    break;

                case 6:
                    rotation = Rotation.Rotate90;
                    break;

                case 8:
                    rotation = Rotation.Rotate270;
                    break;

                default:
                    rotation = Rotation.Rotate0;
                    break;
            }

            // caption takes the filtered metadata caption, and the EXIF fallback below runs only
            // when that is still null.
            caption = mCaption;
            if (string.IsNullOrEmpty(caption))
            {
                caption = null;
            }

            // Keywords become a single "Keywords: a, b" line that is passed to GetExifText along
            // with the properties. With no keywords, a null line is passed.
            string[] keywords = LookupMetadata<string[]>(metadata,
                "System.Keywords",
                new string[]{
                    "/xmp/<xmpbag>dc:subject"
                }
            );
            string keywordsString = null;
            if (keywords != null && keywords.Length > 0)
            {
                keywordsString = "Keywords: " + string.Join(", ", keywords);
            }

            if (fileName != null)
            {
                // EXIF properties are read straight from the file at fileName, not from the
                // BitmapMetadata. They fill the gaps the WPF queries left.
                ExifPropertyItem[] exifProperties = ExifMetadata.GetExifProperties(fileName);
                // The exif text gives us a read on things like exposure, flash, dots per inch, color profile, etc.
                if (exifProperties != null)
                {
                    ExifPropertyItem exifDateTaken = null;
                    ExifPropertyItem exifDateTime = null;
                    ExifPropertyItem exifDescription = null;
                    ExifPropertyItem exifUserComment = null;
                    // For each of the four IDs, only the last property seen is kept.
                    foreach (ExifPropertyItem exifProperty in exifProperties)
                    {
                        switch ((KnownEXIFIDCodes)exifProperty.Id)
                        {
                            case KnownEXIFIDCodes.ExifDTOrig:
                                exifDateTaken = exifProperty;
                                continue;
                            case KnownEXIFIDCodes.DateTime:
                                exifDateTime = exifProperty;
                                continue;
                            case KnownEXIFIDCodes.ImageDescription:
                                exifDescription = exifProperty;
                                continue;
                            case KnownEXIFIDCodes.ExifUserComment:
                                exifUserComment = exifProperty;
                                continue;
                            default:
                                continue;
                        }
                    }

                    // EXIF dates are used only when no earlier date was found. The original date
                    // is tried before the modified date, and each is discarded if its year is 1900
                    // or earlier.
                    if (dateTaken == null)
                    {
                        if (exifDateTaken != null)
                        {
                            dateTaken = exifDateTaken.Convert().ParsedDate;
                            if (dateTaken.Value.Year <= 1900)
                            {
                                dateTaken = null;
                            }
                        }
                        if (dateTaken == null && exifDateTime != null)
                        {
                            dateTaken = exifDateTime.Convert().ParsedDate;
                            if (dateTaken.Value.Year <= 1900)
                            {
                                dateTaken = null;
                            }
                        }
                    }

                    // This fallback caption is checked against the built-in camera strings, but
                    // not the 2000-character limit. PopulateItem still applies the account's
                    // banned list and truncates the caption.
                    if (caption == null)
                    {
                        if (exifDescription != null)
                        {
                            caption = exifDescription.Convert().ReturnString();
                        }
                        else if (exifUserComment != null)
                        {
                            caption = exifUserComment.Convert().ReturnString();
                        }

                        // All built-in strings are escaped and joined into one alternation, so a
                        // match on any of them clears the fallback caption.
                        if (string.IsNullOrEmpty(caption) || Regex.IsMatch(caption, string.Join("|", Array.ConvertAll(bannedAutocaptionStrings, Regex.Escape)), RegexOptions.IgnoreCase))
                        {
                            caption = null;
                        }
                    }


                    // exifText is built from the whole property set plus the keywords line.
                    // PopulateItem stores it as the image's EXIF text.
                    exifText = ExifMetadata.GetExifText(exifProperties, new[] { keywordsString });

                    // Lets try to read in some GPS Stuff
                    try
                    {
                        // GPS values arrive as unsigned degrees with hemisphere flags. Southern
                        // latitudes and western longitudes are negated, so 33.5 with north false
                        // becomes -33.5. Any failure here keeps both values at 0.
                        GpsInfo gpsInfo = ExifMetadata.GetExifGPS(exifProperties);
                        if (gpsInfo != null)
                        {
                            gpsLatitude = gpsInfo.latitude;
                            gpsLongitude = gpsInfo.longitude;
                            if (!gpsInfo.north)
                            {
                                gpsLatitude *= -1;
                            }
                            if (!gpsInfo.east)
                            {
                                gpsLongitude *= -1;
                            }
                        }
                    }
                    catch
                    {
                    }

                }
                else
                {
                    exifText = null;
                }
            }
            else
            {
                exifText = null;
            }
            return true;
        }
        #region Queue Operations

        /// <summary>
        /// Initializes queue fields.
        /// </summary>
        private void SetupQueue()
        {
            // The queue starts in the running state with the request event unsignaled, so workers
            // idle until work arrives.
            _syncRoot = new object();
            _pendingImports = new List<long>(200);
            _processing = new List<long>(ImportWorkerCount + 3);
            _processingRequest = new AutoResetEvent(false);
            _processingCompleteEvent = new AutoResetEvent(false);

            _isRunning = true;
            _runningEvent = new AutoResetEvent(false);

            int workerCount = ImportWorkerCount;

            // Single-processor machines get one worker instead of ImportWorkerCount.
            if (Environment.ProcessorCount == 1)
            {
                workerCount = 1;
            }

            _threads = new List<Thread>();
            for (int i = 0; i < workerCount; i++)
            {
                // Workers start immediately. Each sets its own name, background flag and lowest
                // priority, so the workers do not keep the process alive.
                Thread thread = new Thread(ImportWorker);
                thread.Start();
                _threads.Add(thread);
            }
        }

        /// <summary>
        /// Disposes the queue and aborts pending threads.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing. The first call sets _isDisposed before signalling, so
            // every thread that wakes sees the flag and leaves its loop.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            // The three events are set to release paused workers, idle workers and EnsurePopulated
            // callers. Interrupt then breaks any blocking wait a worker is still in.
            _runningEvent.Set();
            for (int i = 0; i < ImportWorkerCount + 2; i++)
            {
                _processingRequest.Set();
            }
            for (int i = 0; i < _waiters; i++)
            {
                _processingCompleteEvent.Set();
            }

            foreach (Thread thread in _threads)
            {
                thread.Interrupt();
            }

            // Threads are not joined; each one exits on its own once its loop sees _isDisposed.
            _threads.Clear();
        }

        /// <summary>
        /// Pauses the queue.
        /// </summary>
        public void Pause()
        {
            // Takes effect at the top of each worker's next loop; an item that is already running
            // finishes first.
            _isRunning = false;
        }

        /// <summary>
        /// Resumes the queue.
        /// </summary>
        public void Resume()
        {
            // Setting the event wakes a paused worker so it reads _isRunning again.
            _isRunning = true;
            _runningEvent.Set();
        }

        /// <summary>
        /// Gets a value indicating whether the queue is processing an item.
        /// </summary>
        public bool IsProcessing
        {
            get
            {
                return _processing.Count > 0;
            }
        }

        /// <summary>
        /// Loads the queue with images currently stored in the cache.
        /// </summary>
        public void LoadQueue()
        {
            // Rebuilds the queue from the database. Every image row with PendingImport=1 is queued
            // in the order returned, any in-flight IDs are forgotten, and the workers are then
            // signalled ImportWorkerCount times.
            using (DataConnection dc = DataConnection.FromThreadContext(_cache.DataCache))
            {
                lock (_syncRoot)
                {
                    _pendingImports.Clear();
                    _processing.Clear();

                    List<LocalImage> images = _cache.DataCache.GetObjects<LocalImage>(dc, "PendingImport=1", 0);
                    foreach (LocalImage image in images)
                    {
                        _pendingImports.Add(image.UniqueID);
                    }

                    for (int i = 0; i < ImportWorkerCount; i++)
                    {
                        _processingRequest.Set();
                    }
                }
            }

            UpdateState();
        }

        /// <summary>
        /// Enqueues a new import by unique ID.
        /// </summary>
        /// <param name="uniqueId">The unique ID.</param>
        public void Enqueue(long uniqueId)
        {
            // Duplicate IDs, whether queued or in flight, are ignored, so enqueuing the same image
            // twice populates it only once.
            lock (_syncRoot)
            {
                if (_processing.Contains(uniqueId))
                {
                    return;
                }

                if (_pendingImports.Contains(uniqueId))
                {
                    return;
                }

                _pendingImports.Add(uniqueId);
                _processingRequest.Set();
            }

            // State is recomputed outside the lock. The State setter raises StateChanged, which
            // therefore runs on the enqueuing thread.
            UpdateState();
        }

        /// <summary>
        /// Dequeues an import by unique ID.
        /// </summary>
        /// <returns></returns>
        private long? Dequeue()
        {
            // Moves the oldest pending ID into _processing within one lock, so no other thread can
            // take the same ID. Returns null when nothing is pending.
            long uniqueId;

            lock (_syncRoot)
            {
                if (_pendingImports.Count == 0)
                {
                    return null;
                }
                uniqueId = _pendingImports[0];
                _pendingImports.RemoveAt(0);
                _processing.Add(uniqueId);
            }

            return uniqueId;
        }

        /// <summary>
        /// Mark an import as complete by unique ID.
        /// </summary>
        /// <param name="uniqueId">The unique ID.</param>
        /// <returns>True if successful, False if failure.</returns>
        private bool Complete(long uniqueId)
        {
            lock (_syncRoot)
            {
                // The ID is removed under the lock, and the completion event then wakes one
                // waiting EnsurePopulated caller, which checks its own ID again. The result is
                // always true.
                _processing.Remove(uniqueId);
            }

            _processingCompleteEvent.Set();

            return true;
        }

        /// <summary>
        /// Aborts all pending import requests.
        /// </summary>
        public void AbortAll()
        {
            // Only queued IDs are dropped; items already in _processing run to completion.
            lock (_syncRoot)
            {
                _pendingImports.Clear();
            }

            UpdateState();
        }

        /// <summary>
        /// The background import worker thread.
        /// </summary>
        private void ImportWorker()
        {
            Thread currentThread = Thread.CurrentThread;

            currentThread.Name = "Import Worker";
            currentThread.IsBackground = true;
            currentThread.Priority = ThreadPriority.Lowest;

            // The loop ends only when Dispose sets _isDisposed. Pausing parks the worker on
            // _runningEvent, and an interrupted wait just restarts the loop.
            while (!_isDisposed)
            {
                // Encapsulate so our thread doesnt go away if, e.g. there is an exception,
                // or the thread is abort()ed asychronously.
                try
                {
                    if (!_isRunning)
                    {
                        try
                        {
                            _runningEvent.WaitOne();
                        }
                        catch (ThreadInterruptedException)
                        {
                        }

                        continue;
                    }

                    bool hasPending;

                    // Pending work is checked first, so a worker skips waiting while items are
                    // queued. The request event is used only when the list is empty.
                    lock (_syncRoot)
                    {
                        hasPending = _pendingImports.Count > 0;
                    }

                    if (!hasPending)
                    {
                        try
                        {
                            // WaitOne without a timeout returns once signalled. RunOne then
                            // returns at once if another worker has already taken the item.
                            if (!_processingRequest.WaitOne())
                            {
                                continue;
                            }
                        }
                        catch (ThreadInterruptedException)
                        {
                            continue;
                        }
                    }

                    RunOne();
                }
                catch (ThreadAbortException)
                {
                }
                catch (ThreadInterruptedException)
                {
                    // These exceptions are likely raised by Dispose.
                    // We should exit immediately if this is the case.
                }
                catch (Exception e)
                {
                    // Any other exception is reported, and the loop goes on to the next pass.
                    Reporter.Report(ReportEvent.FromException(_cache.Credentials, "Importer.ImportWorker", e, true), false);
                }

                // State is refreshed after every pass, including passes that only woke up or
                // failed.
                UpdateState();
            }
        }

        /// <summary>
        /// Updates the queue state.
        /// </summary>
        private void UpdateState()
        {
            QueueState newState;

            lock (_syncRoot)
            {
                // Processing takes priority over Waiting, and Finished means both lists are empty.
                if (_processing.Count > 0) newState = QueueState.Processing;
                else if (_pendingImports.Count > 0) newState = QueueState.Waiting;
                else newState = QueueState.Finished;
            }

            // Assigned after the lock is released, so StateChanged handlers run without _syncRoot
            // held.
            State = newState;
        }

        /// <summary>
        /// Runs a single import, blocking the caller until its completion.
        /// </summary>
        /// <returns>True if successful, False if failure.</returns>
        internal bool RunOne()
        {
            // Returns true when the queue is empty. Otherwise the result is true only if
            // PopulateCore succeeded, since Complete always returns true.
            long? uniqueId = Dequeue();

            if (uniqueId == null)
            {
                return true;
            }

            // State becomes Processing before the populate runs; Complete and UpdateState settle
            // it afterwards.
            State = QueueState.Processing;

            bool populateResult = PopulateCore(uniqueId.Value);
            bool completeResult = Complete(uniqueId.Value);

            UpdateState();

            return populateResult && completeResult;
        }

        /// <summary>
        /// Ensures that a specific image is populated, and blocks the caller
        /// if set.
        /// </summary>
        /// <param name="uniqueId">The unique ID.</param>
        /// <param name="waitUntilDone">if set to <c>true</c> [wait until done].</param>
        /// <returns>
        /// True if the image is populated, False if there was an error.
        /// </returns>
        public bool EnsurePopulated(long uniqueId, bool waitUntilDone)
        {
            // Monitor calls are used instead of a lock block because the lock is released around
            // each wait and taken again afterwards.
            Monitor.Enter(_syncRoot);
            if (_processing.Contains(uniqueId))
            {
                // Another thread owns this ID. The caller waits up to one second at a time for a
                // completion signal and checks the list each round, because a signal may belong to
                // a different item. _waiters is raised before the lock is released, so Dispose can
                // count this caller.
                while (_processing.Contains(uniqueId))
                {
                    _waiters++;
                    Monitor.Exit(_syncRoot);
                    _processingCompleteEvent.WaitOne(1000, true);
                    if (_isDisposed)
                    {
                        return false;
                    }
                    Monitor.Enter(_syncRoot);
                    _waiters--;
                }

                Monitor.Exit(_syncRoot);
                // The other thread has finished. True here means only that the ID left
                // _processing, not that its population succeeded.
                return true;
            }

            // Otherwise the caller claims the ID. Moving it from the pending list into _processing
            // stops workers and Enqueue from running it at the same time, and the populate then
            // runs on the calling thread.
            if (_pendingImports.Contains(uniqueId))
            {
                _pendingImports.Remove(uniqueId);
            }

            _processing.Add(uniqueId);
            Monitor.Exit(_syncRoot);

            bool populateResult = PopulateCore(uniqueId);
            bool completeResult = Complete(uniqueId);

            UpdateState();

            return populateResult && completeResult;
        }

        /// <summary>
        /// This method actually populates a specific image.
        /// </summary>
        /// <param name="uniqueId">The unique ID.</param>
        /// <returns>True if populated, False if failed.</returns>
        private bool PopulateCore(long uniqueId)
        {
            // Each populate uses the thread's data connection and a single transaction. The
            // transaction is committed only when success is set right before a true return, and
            // rolled back on every false return or exception.
            using (DataConnection dc = DataConnection.FromThreadContext(_cache.DataCache))
            {
                LocalImage image = _cache.DataCache.GetObject<LocalImage>(dc, uniqueId, 1);
                // An ID whose record no longer exists fails before any transaction is opened.
                if (image == null)
                {
                    return false;
                }

                using (IDbTransaction transaction = dc.BeginTransaction())
                {
                    bool success = false;
                    try
                    {
                        // An image treated as already done is handed to the work queue with its
                        // existing renditions and EXIF record, and the file work is skipped. That
                        // is an image with a full import rendition, or with a full rendition plus
                        // a normal one.
                        if (image.Renditions.Count > 0)
                        {
                            if (image.FullImportRendition != null)
                            {
                                LocalImageExif existingExif = _cache.DataCache.GetObject<LocalImageExif>(dc, uniqueId, 0);
                                _cache.WorkQueue.UpdateAddImagesImpl(dc, image.UniqueID, image, image.Renditions.ToArray(), existingExif);
                                success = true;
                                return true;
                            }
                            else if (image.FullRendition != null || image.FullImportRendition != null)
                            {
                                if (image.NormalRendition != null || image.NormalImportRendition != null)
                                {
                                    LocalImageExif existingExif = _cache.DataCache.GetObject<LocalImageExif>(dc, uniqueId, 0);
                                    _cache.WorkQueue.UpdateAddImagesImpl(dc, image.UniqueID, image, image.Renditions.ToArray(), existingExif);
                                    success = true;
                                    return true;
                                }
                            }
                        }

                        try
                        {
                            // The buffer is created once per thread and kept for later items on
                            // that thread.
                            if (_threadBuffer == null)
                            {
                                _threadBuffer = new ThreadBuffer();
                            }

                            bool result;
                            using (MeasureBlock block = new MeasureBlock("Importer PopulateItem"))
                            {
                                result = PopulateItem(dc, image, _threadBuffer);
                            }
                            if (!result)
                            {
                                if (_cache.DataCache.GetObject<LocalImage>(dc, image.UniqueID, 0) == null)
                                {
                                    return false;
                                }
                                return false;
                            }

                            success = true;
                            return true;
                        }
                        catch (Exception)
                        {
                            // Exceptions from PopulateItem become a false result and a rolled-back
                            // transaction instead of reaching the worker loop.
                            return false;
                        }
                    }
                    finally
                    {
                        if (success)
                            transaction.Commit();
                        else
                            transaction.Rollback();
                    }
                }
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Occurs when the state changes.
        /// </summary>
        public event EventHandler<QueueEventArgs> StateChanged;

        /// <summary>
        /// Gets the state of the queue.
        /// </summary>
        /// <value>The state.</value>
        public QueueState State
        {
            get
            {
                return _state;
            }
            private set
            {
                QueueState hold = _state; // thread safety
                // Setting the same state again raises nothing. Otherwise handlers receive the old
                // and new states on whichever thread made the change, often a worker.
                if (hold == value)
                {
                    return;
                }

                _state = value;

                if (StateChanged != null)
                {
                    StateChanged(this, new QueueEventArgs(hold, value));
                }
            }
        }
        /// <summary>
        /// Backing field for State; it holds the enum's default value until the first UpdateState.
        /// </summary>
        private QueueState _state;
        #endregion






        #region Media Import

        /// <summary>
        /// Rotates a JPEG without requiring decompression by applying an exif rotate operation.
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="image"></param>
        /// <param name="rotation"></param>
        /// <param name="buffer"></param>
        /// <param name="exifText"></param>
        /// <returns></returns>
        internal static int LosslessRotate(Cache cache, LocalImage image, long renditionId, Rotation rotation, ThreadBuffer buffer, out string exifText)
        {
            // Picks the System.Drawing Encoder.Transformation value for the wanted rotation. Any
            // other rotation gets the same value as Rotate90, but PopulateItem only calls this
            // method for a rotation other than Rotate0.
            long exifOp;

            switch (rotation)
            {
                case Rotation.Rotate90:
                    exifOp = 13;
                    break;

                case Rotation.Rotate180:
                    exifOp = 14;
                    break;

                case Rotation.Rotate270:
                    exifOp = 15;
                    break;

                default:
                    exifOp = 13;
                    break;
            }


            // The buffer must already hold the JPEG bytes copied by PopulateItem, and
            // System.Drawing decodes them from a stream over the whole array.
            using (MemoryStream memstream = new MemoryStream(buffer.Buffer, true))
            {
                System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Transformation;
                System.Drawing.Imaging.EncoderParameters encoderParameters;
                encoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
                encoderParameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(encoder, exifOp);

                System.Drawing.Imaging.ImageCodecInfo jpegEncoder = ImgGraphics.JpegCodec;

                using (System.Drawing.Image transformImage = System.Drawing.Image.FromStream(memstream))
                {
                    // Output goes to a separate growable stream because the rotated file can be
                    // larger than the input. It is copied back into the buffer afterwards.
                    using (MemoryStream jpegMemstream = new MemoryStream(5000000))
                    {
                        System.Drawing.Imaging.PropertyItem pixelXDimension = null;
                        System.Drawing.Imaging.PropertyItem pixelYDimension = null;

                        // The orientation tag is reset to 1 so viewers do not apply the turn a
                        // second time. The pixel dimension tags are kept aside for swapping.
                        foreach (System.Drawing.Imaging.PropertyItem property in transformImage.PropertyItems)
                        {
                            if (property.Id == 0x0112)
                            {
                                property.Value = BitConverter.GetBytes((ushort)1);
                                transformImage.SetPropertyItem(property);
                            }
                            else if (property.Id == 0xA002)
                            {
                                pixelXDimension = property;
                            }
                            else if (property.Id == 0xA003)
                            {
                                pixelYDimension = property;
                            }
                        }

                        // A 90 or 270 degree turn swaps width and height, so the stored pixel
                        // dimension tags are exchanged; 4000 by 3000 becomes 3000 by 4000. A 180
                        // degree turn keeps them as they are.
                        if (rotation != Rotation.Rotate180 && pixelXDimension != null && pixelYDimension != null)
                        {
                            byte[] valueHold = pixelYDimension.Value;
                            pixelYDimension.Value = pixelXDimension.Value;
                            pixelXDimension.Value = valueHold;
                            transformImage.SetPropertyItem(pixelXDimension);
                            transformImage.SetPropertyItem(pixelYDimension);
                        }

                        // The EXIF text is taken after the tag edits, so it reports the reset
                        // orientation and the swapped dimensions.
                        exifText = ExifMetadata.GetExifText(transformImage.PropertyItems);
                        transformImage.Save(jpegMemstream, jpegEncoder, encoderParameters);

                        // The rotated bytes are copied back into the thread buffer, grown first if
                        // needed, so callers can decode and hash the result from it. The return
                        // value is the byte count, because the buffer may be longer than the data.
                        buffer.EnsureCapacity((int)jpegMemstream.Length);
                        Array.Copy(jpegMemstream.GetBuffer(), buffer.Buffer, jpegMemstream.Length);
                        int result = (int)jpegMemstream.Length;

                        // The import file for this rendition is deleted, then rewritten with the
                        // rotated bytes.
                        cache.FileCache.Imports.Delete(image.UniqueID, renditionId);

                        cache.FileCache.Imports.Write(image.UniqueID, renditionId, buffer.Buffer, 0, result);
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the source file of an image into the import store, reads its metadata,
        /// applies its rotation and creates the missing renditions of the image.
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="image"></param>
        /// <param name="buffer"></param>
        public bool PopulateItem(DataConnection dc, LocalImage image, ThreadBuffer buffer)
        {
            // A source that has disappeared since preimport fails the item. PopulateCore then
            // rolls back, and the image keeps its PendingImport flag.
            string srcPath = image.OriginalFilename;
            if (!File.Exists(srcPath))
            {
                return false;
            }

            FileInfo srcInfo = new FileInfo(srcPath);

            bool needCreate = true;

            // needCreate decides only whether a new rendition ID is allocated. The ID is reused
            // when the full import rendition, or failing that the full rendition, already has a
            // stored file at least as large as the source. For example, a 3,000,000-byte source
            // with a 3,000,000-byte stored file reuses the ID.
            if (image.FullRendition != null || image.FullImportRendition != null)
            {
                LocalImageRendition imageRendition = image.FullImportRendition;

                if (imageRendition != null)
                {
                    long length = _cache.FileCache.Imports.GetFileSize(imageRendition);

                    if (length != 0 && length >= srcInfo.Length)
                    {
                        needCreate = false;
                    }
                }
                else
                {
                    imageRendition = image.FullRendition;
                    if (imageRendition != null)
                    {
                        long length = _cache.FileCache.Imports.GetFileSize(imageRendition);

                        if (length != 0 && length >= srcInfo.Length)
                        {
                            needCreate = false;
                        }
                    }
                }
            }

            long? recycledRenditionId = null;

            bool bufferValid = false;
            string hash = null;
            if (needCreate)
            {
                recycledRenditionId = _cache.AllocateID();
            }
            else
            {
                // The stored file is deleted, so the copy below writes it again under the same ID.
                LocalImageRendition imageRendition = image.FullImportRendition ?? image.FullRendition;
                // We can rebuild over an existing rendition
                recycledRenditionId = imageRendition.UniqueID;
                _cache.FileCache.Imports.Delete(image.UniqueID, imageRendition.UniqueID);
            }

            FileCopyResult copyResult;
            if (!image.IsVideo)
            {
                // Images are copied through the thread buffer, so their bytes stay in memory for
                // decoding. Videos pass no buffer; VideoImporter reads them later from the source
                // path.
                copyResult = _cache.FileCache.Imports.CopyFrom(image.UniqueID, recycledRenditionId.Value, srcPath, true, buffer);
            }
            else
            {
                copyResult = _cache.FileCache.Imports.CopyFrom(image.UniqueID, recycledRenditionId.Value, srcPath, true, null);
            }

            // A failed copy fails the item. A successful one supplies the hash of the copied bytes
            // and says whether the buffer holds the whole file.
            if (copyResult.Code == FileCopyResultCode.Success)
            {
                hash = copyResult.Hash;
                bufferValid = copyResult.IsBufferValid;
            }
            else
            {
                return false;
            }

            System.Drawing.Bitmap bitmap = null;

            double aspectRatio = 0;
            double videoDuration = 0;
            int videoWidth = 0;
            int videoHeight = 0;
            if (image.IsVideo)
            {
                // On success the video's size, duration and thumbnail bitmap are kept; 1920 by
                // 1080 gives an aspect ratio of about 1.78, and a zero width or height gives 0.
                // Every error case leaves bitmap null, which the video branch below handles.
                VideoImportResult importResult = VideoImporter.Import(srcPath, true, true, true, false, true);

                switch (importResult.Error)
                {
                    case VideoImportError.Success:
                        if (importResult.Width != 0 && importResult.Height != 0)
                        {
                            aspectRatio = (double)importResult.Width / (double)importResult.Height;
                        }
                        else
                        {
                            aspectRatio = 0; // Zero/Zero
                        }
                        videoDuration = importResult.Duration;
                        videoWidth = importResult.Width;
                        videoHeight = importResult.Height;
                        bitmap = importResult.Thumbnail as System.Drawing.Bitmap;
                        break;

                    case VideoImportError.ImportMissingFile:
                    case VideoImportError.ImportInvalidFile:
                    case VideoImportError.CannotOpenFile:
                    case VideoImportError.OpenExceptions:
                    case VideoImportError.CannotSaveFile:
                    case VideoImportError.SaveExceptions:
                    default:
                        break;
                }
            }
            else
            {
                try
                {
                    // Decoding happens only when the buffer holds the whole file. .psd files go
                    // through PhotoshopImporter, and others through System.Drawing with embedded
                    // colour management and data validation turned on. A decode failure leaves
                    // bitmap null, and the item then fails below.
                    if (bufferValid)
                    {
                        if (Path.GetExtension(image.OriginalFilename).ToLowerInvariant() == ".psd")
                        {
                            using (MemoryStream psdStream = new MemoryStream(buffer.Buffer, false))
                            {
                                bitmap = PhotoshopImporter.ImportFromStream(new BinaryReader(psdStream)) as System.Drawing.Bitmap;
                            }
                        }
                        else
                        {
                            MemoryStream stream = new MemoryStream(buffer.Buffer, false);
                            bitmap = System.Drawing.Image.FromStream(stream, true, true) as System.Drawing.Bitmap;
                        }
                    }
                }
                catch
                {
                }
            }

            // We need to extract EXIF and IPTC information for:
            // * Captions (IPTC/XMP)
            // * Rotating images
            // * Setting correct date information
            DateTime? exifDateTaken = null;
            // caption starts from the value set at import, which for videos is the .thm caption.
            // For images, ReadMetadataAndRotate overwrites it when metadata is present.
            string caption = image.Caption;
            int imageWidth = 0;
            int imageHeight = 0;
            double imageLatitude = 0;
            double imageLongitude = 0;
            List<LocalImageRendition> newRenditions = new List<LocalImageRendition>();
            LocalImageExif imageExif = null;

            if (bitmap != null)
            {
                string exifText = null;
                if (!image.IsVideo)
                {
                    // Metadata and any rotation come from the buffered bytes. After a rotation,
                    // bitmap, srcInfo and hash all describe the rotated import file rather than
                    // the source.
                    ReadMetadataAndRotate(image, srcPath, recycledRenditionId, buffer, ref caption, ref exifText, ref exifDateTaken, ref imageLatitude, ref imageLongitude, ref srcInfo, ref hash, ref bitmap);
                }

                // The EXIF record created at import is updated here. A date found now replaces the
                // stored one; otherwise the stored date, which for videos comes from the .thm, is
                // carried on to the image below.
                imageExif = dc.DataCache.GetObject<LocalImageExif>(dc, image.UniqueID, 0);
                if (imageExif != null)
                {
                    using (UpdateContext context = new UpdateContext(imageExif))
                    {
                        if (exifDateTaken != null)
                            imageExif.ExifDate = exifDateTaken;

                        exifDateTaken = imageExif.ExifDate;
                        if (exifText != null)
                        {
                            imageExif.ExifText = exifText;
                        }
                        context.Commit<LocalImageExif>(dc);
                    }
                }

                imageWidth = bitmap.Width;
                imageHeight = bitmap.Height;
                // Size tiers are based on the longer side. AlternateFull is never made for videos,
                // but a video's thumbnail frame can still get the smaller renditions.
                int greaterDimension = bitmap.Width > bitmap.Height ? bitmap.Width : bitmap.Height;
                bool largerThanWeb = greaterDimension > ImageConstants.WebSize && !image.IsVideo;
                bool largerThanSmallWeb = greaterDimension > ImageConstants.SmallWebSize;
                bool largerThanSmallThumbnail = greaterDimension > ImageConstants.SmallThumbnailSize;

                // The Original rendition record describes the copied file under the ID used for
                // the copy, with the size of the decoded bitmap.
                if (image.FullRendition == null && image.FullImportRendition == null)
                {
                    LocalImageRendition rendition = Factory.Create<LocalImageRendition>(_cache.DataCache);
                    rendition.UniqueID = recycledRenditionId.HasValue ? recycledRenditionId.Value : _cache.AllocateID();
                    rendition.ImageID = image.UniqueID;
                    rendition.RenditionType = IPCMedia.ImageRenditionType.Original;
                    rendition.Width = bitmap.Width;
                    rendition.Height = bitmap.Height;
                    rendition.FileSize = srcInfo.Length;
                    rendition.IsPresent = true;

                    if (!image.IsVideo)
                    {
                        rendition.MediaType = IPCMedia.RenditionMediaType.Image;
                    }

                    bool result = dc.DataCache.AddObject(dc, rendition);
                    if (!result)
                    {
                        return false;
                    }
                    newRenditions.Add(rendition);
                }

                // newBitmap is passed through each CreateRendition call, which disposes its input
                // and returns the resized copy. Each smaller rendition is therefore made from the
                // previous one.
                System.Drawing.Bitmap newBitmap = bitmap;

                if (largerThanWeb && image.FindRendition(IPCMedia.ImageRenditionType.AlternateFull) == null)
                {
                    LocalImageRendition rendition = Factory.Create<LocalImageRendition>(_cache.DataCache);
                    rendition.UniqueID = _cache.AllocateID();
                    rendition.ImageID = image.UniqueID;
                    rendition.RenditionType = IPCMedia.ImageRenditionType.AlternateFull;
                    rendition.MediaType = IPCMedia.RenditionMediaType.Image;

                    // AlternateFull is limited to 1400 pixels on its longer side, at quality 80.
                    bool success = CreateRendition(dc, image.AlbumID, rendition, newBitmap, 1400, 80, buffer, out newBitmap);
                    if (!success)
                    {
                        return false;
                    }

                    newRenditions.Add(rendition);
                }

                if (largerThanSmallWeb || largerThanSmallThumbnail)
                {
                    IPCMedia.ImageRenditionType renditionType;
                    float resolution;
                    int quality;
                    // At most one middle tier is made. AlternateThumbnail at SmallWebSize is used
                    // when the image exceeds only the small thumbnail size; otherwise
                    // AlternateNormal at WebSize.
                    if (!largerThanSmallWeb && largerThanSmallThumbnail)
                    {
                        // Thumb renditions
                        renditionType = IPCMedia.ImageRenditionType.AlternateThumbnail;
                        resolution = ImageConstants.SmallWebSize;
                        quality = ImageConstants.SmallWebJpegQuality;
                    }
                    else
                    {
                        renditionType = IPCMedia.ImageRenditionType.AlternateNormal;
                        resolution = ImageConstants.WebSize;
                        quality = ImageConstants.WebJpegQuality;
                    }

                    // A rendition of that type that already exists is not made again.
                    if (image.FindRendition(renditionType) == null)
                    {
                        LocalImageRendition rendition = Factory.Create<LocalImageRendition>(_cache.DataCache);
                        rendition.UniqueID = _cache.AllocateID();
                        rendition.ImageID = image.UniqueID;
                        rendition.MediaType = IPCMedia.RenditionMediaType.Image;
                        rendition.RenditionType = renditionType;

                        bool success = CreateRendition(dc, image.AlbumID, rendition, newBitmap, resolution, quality, buffer, out newBitmap);
                        if (!success)
                        {
                            return false;
                        }

                        newRenditions.Add(rendition);
                    }
                }

                // A thumbnail is made whenever one is missing, however small the image.
                // CreateRendition resizes only when the bitmap exceeds ThumbnailSize.
                if (image.ThumbnailRendition == null)
                {
                    LocalImageRendition rendition = Factory.Create<LocalImageRendition>(_cache.DataCache);
                    rendition.UniqueID = _cache.AllocateID();
                    rendition.ImageID = image.UniqueID;
                    rendition.RenditionType = IPCMedia.ImageRenditionType.Thumbnail;
                    rendition.MediaType = IPCMedia.RenditionMediaType.Image;

                    bool success = CreateRendition(dc, image.AlbumID, rendition, newBitmap, ImageConstants.ThumbnailSize, ImageConstants.ThumbnailJpegQuality, buffer, out newBitmap);
                    if (!success)
                    {
                        return false;
                    }

                    newRenditions.Add(rendition);
                }

                // Only the last bitmap in the chain is still undisposed here, or the original
                // bitmap if no rendition was made.
                if (newBitmap != null)
                {
                    newBitmap.Dispose();
                }

                newBitmap = null;
            }
            else if (image.IsVideo)
            {
                // A video whose thumbnail frame could not be read still gets an Original rendition
                // record, marked as an import, with the dimensions VideoImporter reported, which
                // may be 0.
                if (image.FullRendition == null && image.FullImportRendition == null)
                {
                    LocalImageRendition rendition = Factory.Create<LocalImageRendition>(_cache.DataCache);
                    rendition.UniqueID = recycledRenditionId.HasValue ? recycledRenditionId.Value : _cache.AllocateID();
                    rendition.ImageID = image.UniqueID;
                    rendition.RenditionType = IPCMedia.ImageRenditionType.Original;
                    rendition.IsImport = true;
                    rendition.Width = videoWidth;
                    rendition.Height = videoHeight;
                    rendition.FileSize = srcInfo.Length;
                    rendition.IsPresent = true;

                    bool result = dc.DataCache.AddObject(dc, rendition);
                    if (!result)
                    {
                        return false;
                    }
                    newRenditions.Add(rendition);
                }
            }
            else
            {
                // We dont know what we're dealing with.
                return false;
            }
            #region Update Image

            // All image fields change inside one UpdateContext and are written by its Commit. The
            // new renditions are attached to the image only after that commit succeeds.
            using (UpdateContext context = new UpdateContext(image))
            {
                if (image.IsVideo)
                {
                    image.VideoAspectRatio = aspectRatio;
                    image.VideoDuration = videoDuration;
                    // Videos longer than MaximumVideoSeconds are still imported, but they are
                    // flagged with ErrorFlag 1, which is pushed through UpdateImage after the work
                    // queue update.
                    if (videoDuration > CommonSettings.Global.MaximumVideoSeconds)
                    {
                        image.ErrorFlag = 1;
                    }
                }

                // The path is truncated to 512 characters. Width and height stay 0 for videos
                // without a thumbnail frame.
                image.OriginalFilename = StringUtils.truncate(image.OriginalFilename, 512);
                image.OriginalFileSize = srcInfo.Length;
                image.OriginalWidth = imageWidth;
                image.OriginalHeight = imageHeight;
                image.OriginalHash = hash;



                image.ImageDate = exifDateTaken;
                image.Latitude = imageLatitude;
                image.Longitude = imageLongitude;


                // In auto-caption mode, a metadata caption is applied unless the account list bans
                // it, truncated to MaximumCaptionLength. Otherwise, in filename mode, the caption
                // becomes the file name without its extension, so C:\Pics\Beach day.jpg gives
                // "Beach day".
                if (caption != null && _shouldAutoCaption)
                {
                    if (!IsBannedCaption(caption))
                    {
                        image.Caption = StringUtils.truncate(caption, MaximumCaptionLength);
                    }
                }
                else if (_shouldAutoCaptionFromFilename)
                {
                    image.Caption = Path.GetFileNameWithoutExtension(image.OriginalFilename);
                }
                // PendingImport is cleared in the same commit, so LoadQueue does not queue this
                // image again.
                image.PendingImport = false;

                // We commit the changes to the Image...
                bool success = context.Commit<LocalImage>(dc);
                if (!success)
                {
                    return false;
                }
                image.Renditions.AddRange(newRenditions);

                // Import renditions are created after the new renditions are attached. The work
                // queue then receives the full set together with the updated EXIF record, which is
                // null for items without a bitmap.
                image.CreateImportRenditions(dc, dc.DataCache, _cache.FileCache);
            }
            #endregion

            _cache.WorkQueue.UpdateAddImagesImpl(dc, image.UniqueID, image, image.Renditions.ToArray(), imageExif);

            if (image.ErrorFlag > 0)
            {
                _cache.UpdateImage(image,
                    new ObjectChange("ErrorFlag", image.ErrorFlag)
                );
            }

            image.Invalidate();

            return true;
        }







        /// <summary>
        /// The WPF metadata read of PopulateItem and the lossless rotation it asks for, in a
        /// method of its own so PopulateItem loads where WPF is absent. Called for images only.
        /// </summary>
        private void ReadMetadataAndRotate(LocalImage image, string srcPath, long? recycledRenditionId, ThreadBuffer buffer, ref string caption, ref string exifText, ref DateTime? exifDateTaken, ref double imageLatitude, ref double imageLongitude, ref FileInfo srcInfo, ref string hash, ref System.Drawing.Bitmap bitmap)
        {
            BitmapMetadata metadata = null;
            Rotation rotation = Rotation.Rotate0;
            // The out arguments of ReadMetadata forward to the caller's ref locals, so the
            // caption, date, text and coordinates land directly in PopulateItem. A failure before
            // ReadMetadata runs leaves them unchanged and rotation at Rotate0.
            if (!image.IsVideo)
            {
                try
                {
                    MemoryStream jpegMemstream = new MemoryStream(buffer.Buffer, false);
                    // WPF reads the metadata from the buffered bytes, ignoring the colour profile
                    // and caching nothing. The EXIF property pass inside ReadMetadata reads the
                    // source file on disk instead.
                    BitmapFrame frame = BitmapFrame.Create(jpegMemstream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
                    metadata = frame.Metadata as BitmapMetadata;
                    if (metadata != null)
                    {
                        ReadMetadata(metadata, srcPath, out caption, out rotation, out exifText, out exifDateTaken, out imageLatitude, out imageLongitude);
                    }
                }
                catch
                {
                }
            }



            // A lossless rotation changes the import file, so its FileInfo, its hash over the
            // returned byte count and the bitmap are all rebuilt from the rotated bytes. exifText
            // is replaced by the text LosslessRotate produced.
            if (!image.IsVideo && rotation != Rotation.Rotate0)
            {
                int size = LosslessRotate(_cache, image, recycledRenditionId.Value, rotation, buffer, out exifText);
                srcInfo = new FileInfo(_cache.FileCache.Imports.GetFilePath(image.UniqueID, recycledRenditionId.Value));
                hash = Convert.ToBase64String(Hash.HashByteArray(buffer.Buffer, 0, size));

                MemoryStream rotatedMemstream = new MemoryStream(buffer.Buffer, false);
                bitmap = System.Drawing.Image.FromStream(rotatedMemstream, true, true) as System.Drawing.Bitmap;
            }
        }

        /// <summary>
        /// Used by the common PopulateItem path, this method creates a rendition without having
        /// to duplicate the common rendition code.
        /// </summary>
        /// <param name="albumID"></param>
        /// <param name="rendition"></param>
        /// <param name="bitmap"></param>
        /// <param name="desiredWidth"></param>
        /// <param name="desiredHeight"></param>
        /// <param name="desiredQuality"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        private bool CreateRendition(DataConnection dc, long albumId, LocalImageRendition rendition, System.Drawing.Bitmap bitmap, float desiredWidth, int desiredQuality, ThreadBuffer buffer, out System.Drawing.Bitmap newBitmap)
        {
            // desiredWidth bounds both sides, so the longer side sets the scale: a 3000 by 4000
            // portrait with a 1400 target is scaled by its height.
            int width = bitmap.Width;
            int height = bitmap.Height;
            long result = 0;
            newBitmap = bitmap;

            // Once the resized or normalized copy exists, the input bitmap is disposed and
            // newBitmap points to the copy. The caller must not use the input afterwards.
            System.Drawing.Bitmap altBitmap = bitmap;
            bool mustResize = width > desiredWidth || height > desiredWidth;
            try
            {
                if (mustResize)
                {
                    // Resize the current bitmap down first.
                    Seltazo.ImgGraphics.ScaleMode scaleMode = (height > width) ? Seltazo.ImgGraphics.ScaleMode.Height : Seltazo.ImgGraphics.ScaleMode.Width;
                    altBitmap = Seltazo.ImgGraphics.Scale(altBitmap, (int)Math.Round(desiredWidth), scaleMode) as System.Drawing.Bitmap;
                    bitmap.Dispose();
                }
                else
                {
                    // A bitmap already within bounds is redrawn into 24-bit RGB at the same
                    // resolution, which gives the JPEG encoder a fixed pixel format without alpha.
                    System.Drawing.Bitmap normalizedBitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    normalizedBitmap.SetResolution(altBitmap.HorizontalResolution, altBitmap.VerticalResolution);
                    using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(normalizedBitmap))
                    {
                        graphics.DrawImageUnscaled(altBitmap, 0, 0);
                    }
                    bitmap.Dispose();
                    altBitmap = normalizedBitmap;
                }

                newBitmap = altBitmap;

                // The encode target wraps the thread buffer, which cannot grow. If encoding fails,
                // the buffer is doubled and the encode tried once more; a second failure is
                // rethrown and ends as a false result.
                buffer.EnsureCapacity(0x61a80);
                for (int i = 0; i < 2; i++)
                {
                    try
                    {
                        using (SizableMemoryStream jpegMemorystream = new SizableMemoryStream(buffer.Buffer, true))
                        {
                            ImgGraphics.SaveImage(altBitmap, jpegMemorystream, desiredQuality, null);
                            // MaximumPosition gives the encoded length, because the stream's
                            // Length is the size of the whole buffer, not the number of bytes
                            // written.
                            result = jpegMemorystream.MaximumPosition;
                        }

                        break;
                    }
                    catch
                    {
                        if (i == 0)
                        {
                            // JPEG encoder likely complained the buffer isnt large enough. Increase capacity, written data in the
                            // buffer is invalid, tho, so we have to start over.
                            buffer.EnsureCapacity(buffer.Buffer.Length * 2);
                        }
                        else
                        {
                            // It failed the second time due to buffer size or some other problem. Cascade up the stack.
                            throw;
                        }
                    }
                }

                bool needsFileWrite = true;
                // Thumbnail and Unknown renditions are stored in the thumbnail database under its
                // lock, keyed by album and image. If that write does not succeed, the bytes go to
                // the import file store like every other type.
                switch (rendition.RenditionType)
                {
                    case IPCMedia.ImageRenditionType.Thumbnail:
                    case IPCMedia.ImageRenditionType.Unknown:
                        lock (_cache.ThumbnailDB.SyncRoot)
                        {
                            if (_cache.ThumbnailDB.Write(albumId, rendition.ImageID, 1, (int)result, buffer.Buffer) == AccessResult.Success)
                            {
                                needsFileWrite = false;
                            }
                        }
                        break;
                }

                if (needsFileWrite)
                {
                    _cache.FileCache.Imports.Write(rendition, buffer.Buffer, 0, (int)result);
                }
            }
            catch (Exception)
            {
                return false;
            }
            rendition.Quality = desiredQuality;
            // The size recorded is the bitmap's size after any resize, not the size of the
            // encoded output.
            rendition.Width = newBitmap.Width;
            rendition.Height = newBitmap.Height;
            // FileSize is the encoded JPEG length, and the rendition record is added only after
            // its bytes have been stored.
            rendition.FileSize = result;
            rendition.IsPresent = true;

            bool renditionResult = dc.DataCache.AddObject(dc, rendition);

            return renditionResult;
        }
        #endregion


        /// <summary>
        /// Memory stream that remembers the furthest position reached, so a caller writing into a
        /// fixed, oversized array can tell how many bytes hold data.
        /// </summary>
        public class SizableMemoryStream : MemoryStream
        {
            private long _maxTouchedPosition;

            public SizableMemoryStream(byte[] buffer)
                : base(buffer)
            {
            }

            public SizableMemoryStream(byte[] buffer, bool writable)
                : base(buffer, writable)
            {
            }

            public long MaximumPosition
            {
                get
                {
                    return _maxTouchedPosition;
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                base.Write(buffer, offset, count);
                // Each write moves the mark up to the new position. Writing 10 bytes at position 0
                // and then seeking back to 4 keeps MaximumPosition at 10.
                _maxTouchedPosition = Math.Max(Position, _maxTouchedPosition);
            }

            public override void WriteByte(byte value)
            {
                base.WriteByte(value);
                _maxTouchedPosition = Math.Max( Position, _maxTouchedPosition);
            }

            public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                // Asynchronous writes record where the write will end before it starts, since
                // Position has not advanced yet.
                _maxTouchedPosition = Math.Max(Position + count, _maxTouchedPosition);
                return base.BeginWrite(buffer, offset, count, callback, state);
            }

            public override long Position
            {
                get
                {
                    return base.Position;
                }
                set
                {
                    base.Position = value;
                    // Seeks also move the mark, so setting Position past the written data raises
                    // MaximumPosition as well.
                    _maxTouchedPosition = Math.Max(value, _maxTouchedPosition);
                }
            }
        }
    }

    #endregion
}
