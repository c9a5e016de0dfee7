/*
 * Stores image renditions and audio clips as files in one directory per bin. It keeps a running
 * byte total that tracks the space those files use. Paths come from FileCache naming helpers
 * joined onto BinPath. Each read, copy, move, write or delete works inside FileLock scopes on the
 * paths it touches and adjusts the cached total under _sizeSyncRoot. Calls that can grow the bin
 * then run EnforceCachePolicy, which evicts the oldest files of a least-recently-used bin until it
 * is back under MaximumCapacity. Reads reset a file's last write time to now, and eviction uses
 * that time as its recency key, so recently read files are evicted last.
 */
using System;
using System.IO;
using Meldatec.ObjectModel;
using Meldatec.Utilities;

namespace Meldatec.Backend
{
    public class FileBin
    {
        /// <summary>
        /// Shared by the read stream, the write streams and the copy loops; 16 * 1024 * 4 = 65536
        /// bytes.
        /// </summary>
        const int BufferSize = 16 * 1024 * 4; // 64 kB
        /// <summary>
        /// Number of attempts, not extra retries, made by Write(LocalImageRendition, string) before
        /// it returns false.
        /// </summary>
        const int WriteRetryCount = 3;

        public readonly FileCache FileCache;
        public readonly string Name;
        public readonly FileAccessBehavior AccessBehavior;
        /// <summary>
        /// Null means no quota. The field is not readonly, so the limit can change after
        /// construction, and the next EnforceCachePolicy call applies the new value.
        /// </summary>
        public long? MaximumCapacity;
        public readonly string BinPath;

        /// <summary>
        /// Guards _totalSize, and so does every update in this class. Cross-bin operations take the
        /// target bin's own lock when they change that bin's total.
        /// </summary>
        private object _sizeSyncRoot;
        /// <summary>
        /// Cached sum of file lengths in BinPath; null means unknown. Incremental updates are only
        /// applied while it has a value, so a null total stays null until GetTotalSize rescans.
        /// </summary>
        private long? _totalSize;

        /// <summary>
        /// The total starts unknown, so the first GetTotalSize call scans the directory.
        /// </summary>
        public FileBin(FileCache fileCache, string name, FileAccessBehavior accessBehavior, long? maximumCapacity, string basePath)
        {
            FileCache = fileCache;
            Name = name;
            AccessBehavior = accessBehavior;
            MaximumCapacity = maximumCapacity;

            BinPath = Path.Combine(basePath, name);
            // Creates the bin directory up front so later file operations in BinPath need not
            // create it.
            Paths.EnsureDirectoryExists(BinPath);

            _sizeSyncRoot = new object();

        }

        #region File Path Helpers

        public string GetAudioFilePath(LocalAudioClip clip) { return GetAudioFilePath(clip.UniqueID); }
        /// <summary>
        /// Audio clips and renditions share the one directory and differ only by the file name
        /// FileCache derives from the ids.
        /// </summary>
        public string GetAudioFilePath(long audioClipId)
        {
            string localPath = Path.Combine(BinPath, FileCache.GetAudioFileName(audioClipId));
            return localPath;
        }

        public string GetFilePath(LocalImageRendition rendition) { return GetFilePath(rendition.ImageID, rendition.UniqueID); }
        public string GetFilePath(long imageId, long renditionId)
        {
            string localPath = Path.Combine(BinPath, FileCache.GetFileName(imageId, renditionId));
            return localPath;
        }

        #endregion

        // FILE STATUS

        public bool Exists(LocalAudioClip clip) { return Exists(clip.UniqueID); }
        /// <summary>
        /// Checks the disk directly, without taking a FileLock.
        /// </summary>
        public bool Exists(long audioClipId)
        {
            string localPath = GetAudioFilePath(audioClipId);
            return File.Exists(localPath);
        }

        public bool Exists(LocalImageRendition rendition) { return Exists(rendition.ImageID, rendition.UniqueID); }
        public bool Exists(long imageId, long renditionId)
        {
            string localPath = GetFilePath(imageId, renditionId);
            return File.Exists(localPath);
        }

        public long GetAudioFileSize(LocalAudioClip clip) { return GetAudioFileSize(clip.UniqueID); }
        /// <summary>
        /// A missing file reports 0, the same value as an empty file, so callers that must tell
        /// them apart should use Exists.
        /// </summary>
        public long GetAudioFileSize(long audioClipId)
        {
            string localPath = GetAudioFilePath(audioClipId);
            using (new FileLock(localPath))
            {
                if (!File.Exists(localPath))
                    return 0;
                else
                    return new FileInfo(localPath).Length;
            }
        }

        public long GetFileSize(LocalImageRendition rendition) { return GetFileSize(rendition.ImageID, rendition.UniqueID); }
        public long GetFileSize(long imageId, long renditionId)
        {
            string localPath = GetFilePath(imageId, renditionId);
            using (new FileLock(localPath))
            {
                if (!File.Exists(localPath))
                    return 0;
                else
                    return new FileInfo(localPath).Length;
            }
        }

        /// <summary>
        /// Returns the cached total when known. Otherwise it sums the lengths of the files directly
        /// in BinPath, not in subdirectories, and caches that sum. The scan runs outside
        /// _sizeSyncRoot.
        /// </summary>
        public long GetTotalSize()
        {
            lock (_sizeSyncRoot)
            {
                if (_totalSize.HasValue)
                    return _totalSize.Value;
            }

            long size = 0;
            try
            {
                DirectoryInfo du = new DirectoryInfo(BinPath);
                FileInfo[] files = du.GetFiles();
                foreach (FileInfo fi in files)
                    size += fi.Length;
            }
            catch
            {
                _totalSize = null;
                return 0;
            }

            _totalSize = size;
            return size;
        }

        /// <summary>
        /// Evicts files only when a quota is set and the bin is LeastRecentlyUsed. Files are
        /// visited oldest first and deleted until the bytes removed cover the overage. Example:
        /// quota 100 and total 130 give an overage of 30; deleting a 20-byte file leaves 10, and
        /// deleting a 15-byte file leaves -5, which stops the loop.
        /// </summary>
        public void EnforceCachePolicy()
        {
            if (MaximumCapacity == null)
                return; // no restrictions
            if (AccessBehavior != FileAccessBehavior.LeastRecentlyUsed)
                return; // never delete these files on our own

            long size = GetTotalSize();
            // Lifted nullable comparison, but MaximumCapacity is known to be non-null here.
            if (size <= MaximumCapacity) // currently under quota
                return;

            long overage = size - MaximumCapacity.Value;

            string[] fileNames = Directory.GetFiles(BinPath);
            DateTime[] lastAccess = new DateTime[fileNames.Length];
            for (int i = 0; i < fileNames.Length; i++)
                lastAccess[i] = File.GetLastWriteTime(fileNames[i]);
            
            // Sorts fileNames in step with lastAccess, ascending, so the least recently touched
            // file comes first.
            Array.Sort(lastAccess, fileNames);

            int deletedCount = 0;
            foreach (string filePath in fileNames)
            {
                long fileSize = 0;
                // A file whose length cannot be read is neither counted nor deleted.
                try { fileSize = new FileInfo(filePath).Length; }
                catch { continue; } // skip to the next file if something goes wrong

                string fileName = Path.GetFileName(filePath);
                using (FileLock fileLock = new FileLock(filePath))
                {
                    long imageId, renditionId;
                    // Only names that FileCache can map back to an image and rendition id are
                    // reported to it. It is told before the delete is tried, so it is notified
                    // even when the delete then fails.
                    if (FileCache.InferImageRendition(fileName, out imageId, out renditionId))
                        FileCache.OnFileRemoved(this, imageId, renditionId);

                    try { File.Delete(filePath); }
                    catch { continue; } // skip to the next file if we can't actually remove the file
                }

                deletedCount++;
                overage -= fileSize;

                // The total shrinks only by files that were actually deleted.
                lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize -= fileSize; }
                
                if (overage <= 0)
                    break;
            }

        }

        // RENAME/COPY/MOVE

        public bool Rename(long sourceImageId, long sourceRenditionId, long targetImageId, long targetRenditionId)
        {
            // Both paths are in this bin, so a successful move leaves the total unchanged except
            // for any overwritten target. That is why no policy check follows.
            string sourceLocalPath = GetFilePath(sourceImageId, sourceRenditionId);
            string targetLocalPath = GetFilePath(targetImageId, targetRenditionId);
            try
            {
                using (new FileLock(sourceLocalPath))
                using (new FileLock(targetLocalPath))
                {
                    if (!File.Exists(sourceLocalPath))
                        return false;

                    // The existing target is removed first and its size subtracted. File.Move
                    // without an overwrite flag needs the destination free.
                    if (File.Exists(targetLocalPath))
                    {
                        long targetSize = new FileInfo(targetLocalPath).Length;
                        File.Delete(targetLocalPath);
                        lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize -= targetSize; }
                    }

                    File.Move(sourceLocalPath, targetLocalPath);
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception, including a missing directory or a locked file, is reported as
                // false rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// Copies within this bin, so the total changes by the new target length minus any old
        /// target length. Example: replacing a 40-byte target with a 100-byte source adds 60.
        /// </summary>
        public bool Copy(long sourceImageId, long sourceRenditionId, long targetImageId, long targetRenditionId)
        {
            string sourceLocalPath = GetFilePath(sourceImageId, sourceRenditionId);
            string targetLocalPath = GetFilePath(targetImageId, targetRenditionId);
            try
            {
                using (new FileLock(sourceLocalPath))
                using (new FileLock(targetLocalPath))
                {
                    if (!File.Exists(sourceLocalPath))
                        return false;

                    long sizeDelta = 0;
                    if (File.Exists(targetLocalPath))
                    {
                        sizeDelta -= new FileInfo(targetLocalPath).Length;
                        File.Delete(targetLocalPath);
                    }

                    File.Copy(sourceLocalPath, targetLocalPath, true);

                    sizeDelta += new FileInfo(targetLocalPath).Length;
                    lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize += sizeDelta; }
                }
                // Runs after the FileLock scopes are released, because eviction takes its own
                // locks on files in the bin.
                EnforceCachePolicy();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Exports to an arbitrary path outside the bin, so this bin's total is unchanged and the
        /// quota is not checked.
        /// </summary>
        public bool CopyTo(long sourceImageId, long sourceRenditionId, string targetPath)
        {
            string sourceLocalPath = GetFilePath(sourceImageId, sourceRenditionId);
            try
            {
                using (new FileLock(sourceLocalPath))
                using (new FileLock(targetPath))
                {
                    if (!File.Exists(sourceLocalPath))
                        return false;

                    if (File.Exists(targetPath))
                        File.Delete(targetPath);

                    // Creates the target directory, which may not exist yet, before copying.
                    Paths.EnsureDirectoryExists(Path.GetDirectoryName(targetPath));
                    File.Copy(sourceLocalPath, targetPath, true);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Copies into another bin under the target ids. The size change is charged to the target
        /// bin under that bin's own lock, and the target bin's quota is the one enforced.
        /// </summary>
        public bool CopyTo(long sourceImageId, long sourceRenditionId, FileBin targetBin, long targetImageId, long targetRenditionId)
        {
            string sourceLocalPath = GetFilePath(sourceImageId, sourceRenditionId);
            string targetLocalPath = targetBin.GetFilePath(targetImageId, targetRenditionId);
            try
            {
                using (new FileLock(sourceLocalPath))
                using (new FileLock(targetLocalPath))
                {
                    if (!File.Exists(sourceLocalPath))
                        return false;

                    // Length of any target being overwritten, so only the net growth is added.
                    long oldSize = File.Exists(targetLocalPath) ? new FileInfo(targetLocalPath).Length : 0;
                    File.Copy(sourceLocalPath, targetLocalPath, true);

                    long sizeDelta = new FileInfo(targetLocalPath).Length - oldSize;
                    lock (targetBin._sizeSyncRoot) { if (targetBin._totalSize != null) targetBin._totalSize += sizeDelta; }
                }
                targetBin.EnforceCachePolicy();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool CopyFrom(LocalImageRendition rendition, string sourcePath) { return CopyFrom(rendition.ImageID, rendition.UniqueID, sourcePath); }
        /// <summary>
        /// Imports an outside file into this bin. The old target is deleted first, so the copy
        /// without overwrite cannot hit an existing file.
        /// </summary>
        public bool CopyFrom(long imageId, long renditionId, string sourcePath)
        {
            string targetLocalPath = GetFilePath(imageId, renditionId);
            try
            {
                using (new FileLock(sourcePath))
                using (new FileLock(targetLocalPath))
                {
                    if (!File.Exists(sourcePath))
                        return false;

                    long sizeDelta = 0;
                    if (File.Exists(targetLocalPath))
                    {
                        sizeDelta -= new FileInfo(targetLocalPath).Length;
                        File.Delete(targetLocalPath);
                    }
                    File.Copy(sourcePath, targetLocalPath);
                    sizeDelta += new FileInfo(targetLocalPath).Length;
                    
                    lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize += sizeDelta; }
                }
                EnforceCachePolicy();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool MoveTo(LocalImageRendition rendition, FileBin targetBin) { return MoveTo(rendition.ImageID, rendition.UniqueID, targetBin); }
        /// <summary>
        /// Moves a file to the same ids in another bin. Its length is measured at the new path
        /// after the move, added to the target bin and subtracted from this one.
        /// </summary>
        public bool MoveTo(long imageId, long renditionId, FileBin targetBin)
        {
            string sourceLocalPath = GetFilePath(imageId, renditionId);
            string targetLocalPath = targetBin.GetFilePath(imageId, renditionId);
            try
            {
                using (new FileLock(sourceLocalPath))
                using (new FileLock(targetLocalPath))
                {
                    if (!File.Exists(sourceLocalPath))
                        return false;
                    File.Move(sourceLocalPath, targetLocalPath);

                    long sizeDelta = new FileInfo(targetLocalPath).Length;
                    lock (targetBin._sizeSyncRoot) { if (targetBin._totalSize != null) targetBin._totalSize += sizeDelta; }
                    lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize -= sizeDelta; }
                }
                // Only the target bin grew, so only its quota is checked.
                targetBin.EnforceCachePolicy();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Moves a file out of the bin to an outside path, replacing any file already there.
        /// </summary>
        public bool MoveTo(long sourceImageId, long sourceRenditionId, string targetPath)
        {
            string sourceLocalPath = GetFilePath(sourceImageId, sourceRenditionId);
            try
            {
                using (new FileLock(sourceLocalPath))
                using (new FileLock(targetPath))
                {
                    if (!File.Exists(sourceLocalPath))
                        return false;

                    if (File.Exists(targetPath))
                        File.Delete(targetPath);

                    // Measured before the move because the source path no longer exists
                    // afterwards.
                    long sizeDelta = new FileInfo(sourceLocalPath).Length;
                    File.Move(sourceLocalPath, targetPath);

                    lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize -= sizeDelta; }
                }
                EnforceCachePolicy();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // READ

        private Stream BeginRead(LocalImageRendition rendition) { return BeginRead(rendition.ImageID, rendition.UniqueID); }
        /// <summary>
        /// Opens the file read-only, letting others read or delete it meanwhile. A failed open is
        /// retried once: the first failure sets the count to 1 and loops, and the second raises it
        /// to 2 and rethrows. Returns null when the file is missing.
        /// </summary>
        private Stream BeginRead(long imageId, long renditionId)
        {
            string localPath = GetFilePath(imageId, renditionId);
            if (!File.Exists(localPath))
                return null;

            // Touching the write time marks the file as recently used for eviction; failures here
            // are ignored.
            try { File.SetLastWriteTime(localPath, DateTime.Now); }
            catch { }

            FileStream fs;
            int retryCount = 0;
            while (true)
            {
                try
                {
                    fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, 
                        FileShare.Read | FileShare.Delete, BufferSize, FileOptions.SequentialScan);
                }
                catch
                {
                    retryCount++;
                    if (retryCount >= 2)
                        throw;
                    continue;
                }
                break;
            }
            return fs;
        }

        public byte[] Read(LocalAudioClip clip) { return Read(clip.UniqueID); }
        /// <summary>
        /// Returns the whole audio file, or null when it is missing or any error occurs.
        /// </summary>
        public byte[] Read(long audioClipId) 
        {
            string localPath = GetAudioFilePath(audioClipId);
            try
            {
                using (new FileLock(localPath))
                {
                    if (!File.Exists(localPath))
                        return null;

                    try { File.SetLastWriteTime(localPath, DateTime.Now); }
                    catch { }

                    return File.ReadAllBytes(localPath);
                }
            }
            catch(Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns up to length bytes starting at position. At end of file the buffer is shrunk to
        /// what was read. Example: for a 100-byte file, position 90 and length 20 read 10 bytes and
        /// return a 10-byte array.
        /// </summary>
        public byte[] Read(long audioClipId, long position, int length)
        {
            string localPath = GetAudioFilePath(audioClipId);
            try
            {
                using (new FileLock(localPath))
                {
                    if (!File.Exists(localPath))
                        return null;

                    try { File.SetLastWriteTime(localPath, DateTime.Now); }
                    catch { }

                    // convert offset & count into a byte range
                    FileStream stream = File.OpenRead(localPath);
                    using (stream)
                    {
                        // The array is allocated at the full requested length before reading, so
                        // length sets memory use even for short files.
                        byte[] buffer = new byte[length];
                        stream.Seek(position, SeekOrigin.Begin);
                        int bytesRead = stream.Read(buffer, 0, length);
                        if (bytesRead < length)
                            Array.Resize(ref buffer, bytesRead);
                        return buffer;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public byte[] Read(LocalImageRendition rendition) { return Read(rendition.ImageID, rendition.UniqueID); }
        /// <summary>
        /// Same whole-file read as the audio overload, for a rendition path.
        /// </summary>
        public byte[] Read(long imageId, long renditionId)
        {
            string localPath = GetFilePath(imageId, renditionId);
            try
            {
                using (new FileLock(localPath))
                {
                    if (!File.Exists(localPath))
                        return null;

                    try { File.SetLastWriteTime(localPath, DateTime.Now); }
                    catch { }

                    return File.ReadAllBytes(localPath);
                }
            }
            catch(Exception)
            {
                return null;
            }
        }

        public byte[] Read(LocalImageRendition rendition, long position, int length) { return Read(rendition.ImageID, rendition.UniqueID, position, length); }
        /// <summary>
        /// Range read for a rendition; the short-read behavior matches the audio overload.
        /// </summary>
        public byte[] Read(long imageId, long renditionId, long position, int length)
        {
            string localPath = GetFilePath(imageId, renditionId);
            try
            {
                using (new FileLock(localPath))
                {
                    if (!File.Exists(localPath))
                        return null;

                    try { File.SetLastWriteTime(localPath, DateTime.Now); }
                    catch { }

                    // convert offset & count into a byte range
                    FileStream stream = File.OpenRead(localPath);
                    using (stream)
                    {
                        byte[] buffer = new byte[length];
                        stream.Seek(position, SeekOrigin.Begin);
                        int bytesRead = stream.Read(buffer, 0, length);
                        if (bytesRead < length)
                            Array.Resize(ref buffer, bytesRead);
                        return buffer;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public long Read(LocalImageRendition rendition, byte[] buffer) { return Read(rendition.ImageID, rendition.UniqueID, buffer); }
        /// <summary>
        /// Returns -1 for a missing file, a buffer shorter than the file, or any error. Otherwise
        /// it returns the count from a single Read call of the whole file length into the start of
        /// the buffer.
        /// </summary>
        public long Read(long imageId, long renditionId, byte[] buffer)
        {
            string localPath = GetFilePath(imageId, renditionId);
            try
            {
                using (new FileLock(localPath))
                {
                    if (!File.Exists(localPath))
                        return -1;

                    try { File.SetLastWriteTime(localPath, DateTime.Now); }
                    catch { }

                    // BeginRead is called while the FileLock is held and touches the write time
                    // again.
                    Stream stream = BeginRead(imageId, renditionId);
                    using (stream)
                    {
                        if (buffer.Length < stream.Length)
                            return -1;
                        
                        // The cast to int limits this path to files under 2 GB.
                        return stream.Read(buffer, 0, (int)stream.Length);
                    }
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public bool Read(LocalImageRendition rendition, Stream stream) { return Read(rendition.ImageID, rendition.UniqueID, stream); }
        /// <summary>
        /// Streams the rendition into the caller's stream in BufferSize chunks. It writes from the
        /// stream's current position and does not flush or close it.
        /// </summary>
        public bool Read(long imageId, long renditionId, Stream stream)
        {
            string localPath = GetFilePath(imageId, renditionId);
            try
            {
                using (new FileLock(localPath))
                {
                    if (!File.Exists(localPath))
                        return false;

                    try { File.SetLastWriteTime(localPath, DateTime.Now); }
                    catch { }

                    Stream imageStream = BeginRead(imageId, renditionId);
                    using (imageStream)
                    {
                        byte[] buffer = new byte[BufferSize];
                        while (imageStream.Position < imageStream.Length)
                        {
                            int read = imageStream.Read(buffer, 0, buffer.Length);
                            // A zero read ends the loop even when Position has not reached Length.
                            if (read <= 0)
                                break;
                            stream.Write(buffer, 0, read);
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // WRITE

        private Stream BeginWrite(LocalImageRendition rendition)
        {
            // FileMode.Create truncates any existing file, and FileShare.None keeps others from
            // opening it while the stream is open.
            string localPath = GetFilePath(rendition);
            FileStream fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.None);
            return fs;
        }

        /// <summary>
        /// Adds the whole file length to the total, not a net change, and then checks the quota.
        /// Returns 0, without changing anything, when the file is missing.
        /// </summary>
        private long EndWrite(LocalImageRendition rendition)
        {
            string localPath = GetFilePath(rendition);
            if (!File.Exists(localPath))
                return 0;

            long fileSize = new FileInfo(localPath).Length;
            lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize += fileSize; }

            EnforceCachePolicy();

            return fileSize;
        }

        /// <summary>
        /// Single attempt: any failure, in the copy or in eviction, returns false. The total moves
        /// by the new length minus the old length.
        /// </summary>
        public bool Write(LocalAudioClip clip, string sourceFile)
        {
            string targetPath = GetAudioFilePath(clip);
            
            try 
            {
                using (new FileLock(targetPath))
                {
                    long oldSize = File.Exists(targetPath) ? new FileInfo(targetPath).Length : 0;
                    File.Copy(sourceFile, targetPath, true);
                    
                    lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize += (new FileInfo(targetPath)).Length - oldSize; }
                }
                EnforceCachePolicy();
            }
            catch (Exception e) 
            { 
                return false; 
            }
            return true;
        }

        /// <summary>
        /// Makes up to WriteRetryCount attempts. An exception anywhere, including in
        /// EnforceCachePolicy after the copy succeeded, starts another attempt, and false is
        /// returned after the last one fails.
        /// </summary>
        public bool Write(LocalImageRendition rendition, string sourceFile)
        {
            string targetPath = GetFilePath(rendition);
            
            for (int attempt = 0; attempt < WriteRetryCount; attempt++)
            {
                try
                {
                    using (new FileLock(targetPath))
                    {
                        long oldSize = File.Exists(targetPath) ? new FileInfo(targetPath).Length : 0;
                        File.Copy(sourceFile, targetPath, true);
                        
                        lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize += (new FileInfo(targetPath)).Length - oldSize; }
                    }
                    EnforceCachePolicy();
                }
                catch (Exception) { continue; }

                return true;
            }
            return false;
        }

        public bool Write(LocalImageRendition rendition, byte[] source) { return Write(rendition.ImageID, rendition.UniqueID, source, 0, source.Length); }
        public bool Write(LocalImageRendition rendition, byte[] source, int offset, int count) { return Write(rendition.ImageID, rendition.UniqueID, source, offset, count); }
        /// <summary>
        /// Writes count bytes from source at offset, replacing the file. The total drops by the old
        /// length and rises by count, which equals the new file length because FileMode.Create
        /// truncates.
        /// </summary>
        public bool Write(long imageId, long renditionId, byte[] source, int offset, int count)
        {
            string targetPath = GetFilePath(imageId, renditionId);
            bool useFileLocking = false;
            try
            {
                using (new FileLock(targetPath))
                {
                    long oldSize = File.Exists(targetPath) ? new FileInfo(targetPath).Length : 0;
                    // The bool passed is FileStream's useAsync parameter, so false gives
                    // synchronous I/O.
                    using (FileStream fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useFileLocking))
                        fs.Write(source, offset, count);
                    lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize -= oldSize; }

                    lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize += count; }
                }

                EnforceCachePolicy();
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }

        public bool Write(LocalImageRendition rendition, Stream source, FileCacheWriteMode writeMode) { return Write(rendition.ImageID, rendition.UniqueID, source, writeMode); }
        /// <summary>
        /// Copies from the source's current position until Position reaches Length or a read
        /// returns 0. The source must therefore support Position and Length. The total is adjusted
        /// using the file's real length on disk.
        /// </summary>
        public bool Write(long imageId, long renditionId, Stream source, FileCacheWriteMode writeMode)
        {
            string targetPath = GetFilePath(imageId, renditionId);
            bool useFileLocking = false;

            try
            {
                using (new FileLock(targetPath))
                {
                    long oldSize = File.Exists(targetPath) ? new FileInfo(targetPath).Length : 0;
                    using (FileStream fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useFileLocking))
                    {
                        byte[] buffer = new byte[BufferSize];
                        while (source.Position < source.Length)
                        {
                            int count = source.Read(buffer, 0, buffer.Length);
                            if (count <= 0)
                                break;
                            fs.Write(buffer, 0, count);
                        }
                    }
                    // Subtracting the old size and adding the new one are two separate locked
                    // steps, so another thread reading the total between them sees the old size
                    // removed but the new one not yet added.
                    lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize -= oldSize; }

                    lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize += (new FileInfo(targetPath)).Length; }
                }

                EnforceCachePolicy();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies through FileCopier with the caller's buffer and returns its result. The total and
        /// the quota are touched only when the code is Success. Exceptions thrown here become an
        /// AccessError result.
        /// </summary>
        public FileCopyResult CopyFrom(long imageId, long renditionId, string sourceFile, bool shouldHash, ThreadBuffer buffer)
        {
            string targetPath = GetFilePath(imageId, renditionId);
            FileCopyResult result;
            try
            {
                using (new FileLock(sourceFile))
                using (new FileLock(targetPath))
                {
                    long oldSize = File.Exists(targetPath) ? new FileInfo(targetPath).Length : 0;
                    result = FileCopier.Copy(sourceFile, targetPath, true, buffer);
                    if (result.Code == FileCopyResultCode.Success)
                    {
                        long fileSize = (new FileInfo(targetPath)).Length;
                        lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize += fileSize - oldSize; }
                    }
                }

                if (result.Code == FileCopyResultCode.Success)
                    EnforceCachePolicy();

                return result;
            }
            catch (Exception e)
            {
                // Any exception, whatever its cause, is reported as AccessError.
                return new FileCopyResult(FileCopyResultCode.AccessError);
            }
        }

        // REMOVING

        public bool DeleteAudio(LocalAudioClip clip) { return DeleteAudio(clip.UniqueID); }
        /// <summary>
        /// A missing file counts as deleted and returns true; only an exception gives false.
        /// </summary>
        public bool DeleteAudio(long audioClipId)
        {
            string localPath = GetAudioFilePath(audioClipId);
            try
            {
                using (new FileLock(localPath))
                {
                    if (!File.Exists(localPath))
                        return true;

                    // The size is subtracted before the delete, so a delete that then throws still
                    // leaves the total lowered.
                    lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize -= new FileInfo(localPath).Length; }
                    File.Delete(localPath);
                }
            }
            catch (Exception e) 
            { 
                return false; 
            }
            return true;
        }

        public bool Delete(LocalImageRendition rendition) { return Delete(rendition.ImageID, rendition.UniqueID); }
        /// <summary>
        /// Same contract as DeleteAudio, for a rendition path.
        /// </summary>
        public bool Delete(long imageId, long renditionId)
        {
            string localPath = GetFilePath(imageId, renditionId);
            try
            {
                using (new FileLock(localPath))
                {
                    if (!File.Exists(localPath))
                        return true;

                    lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize -= new FileInfo(localPath).Length; }
                    File.Delete(localPath);
                }
            }
            catch (Exception e) 
            { 
                return false; 
            }
            return true;
        }


        /// <summary>
        /// Deletes every file matching the name FileCache gives for the image id, used as a search
        /// pattern. Per-file failures are skipped silently, so true only means the directory could
        /// be listed.
        /// </summary>
        public bool Delete(long imageId)
        {
            // Used as the search pattern for Directory.GetFiles, so wildcard characters in it
            // match many names.
            string filter = FileCache.GetFileName(imageId);
            try
            {
                foreach (string path in Directory.GetFiles(BinPath, filter))
                {
                    try
                    {
                        using (new FileLock(path))
                        {
                            long fileSize = new FileInfo(path).Length;
                            File.Delete(path);

                            lock (_sizeSyncRoot) { if (_totalSize != null) _totalSize -= fileSize; }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception e) 
            { 
                return false; 
            }
            return true;
        }

    }
}
