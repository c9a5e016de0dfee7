using System;
using System.IO;
using Meldatec.Instrumentation;

namespace Meldatec.Utilities
{

  public static class FileCopier
  {

    #region Public Methods

    public static FileCopyResult Copy(string sourcePath, string targetPath)
    {
      return Copy(sourcePath, targetPath, false, null);
    }

    // Copies the source file to the target path through a temporary file.
    // When shouldHash is set, an MD5 signature of the file is computed
    // while it is being streamed for validation purposes.
    public static FileCopyResult Copy(string sourcePath, string targetPath, bool shouldHash, ThreadBuffer targetBuffer)
    {
      // Copying to a sibling ".copytemp" path means an existing target is only replaced once the
      // full copy has succeeded.
      string tempTargetPath = targetPath + ".copytemp";
      bool isFailed = false;
      FileCopyResult result = null;
      try
      {
        result = CopyCore(sourcePath, tempTargetPath, shouldHash, targetBuffer);
      }
      catch
      {
        isFailed = true;
        throw;
      }
      finally
      {
        // The temp file is discarded whenever the copy threw, returned nothing or reported a
        // non-success code, so the target path never receives a partial file.
        if (isFailed || result == null || result.Code != FileCopyResultCode.Success)
        {
          try { File.Delete(tempTargetPath); }
          catch { }
        }
        else
        {
          // Move the temp file into its permanent place.
          try
          {
            if (File.Exists(targetPath))
              File.Replace(tempTargetPath, targetPath, null);
            else
              File.Move(tempTargetPath, targetPath);
          }
          catch 
          {
            try { File.Delete(tempTargetPath); }
            catch { }
            // A failed move into place is reported as AccessError rather than thrown.
            result = new FileCopyResult(FileCopyResultCode.AccessError);
          }
        }
      }
      return result;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Works on the temp path given by Copy. Returns NotFound or AccessError before any stream is
    /// opened; exceptions from opening the streams propagate to Copy.
    /// </summary>
    static FileCopyResult CopyCore(string sourcePath, string targetPath, bool shouldHash, ThreadBuffer targetBuffer)
    {
      // Initialize to reasonable defaults if we haven't been initialized yet.
      if (_md5 == null)
        _md5 = new IncrementalMD5();
      if (_buffer == null)
        _buffer = new byte[BufferSize];

      if (!File.Exists(sourcePath)) return new FileCopyResult(FileCopyResultCode.NotFound);
      // Remove any existing target file before copying.
      if (File.Exists(targetPath))
      {
        try
        {
          File.Delete(targetPath);
        }
        catch
        {
          return new FileCopyResult(FileCopyResultCode.AccessError);
        }
      }

      bool isTargetBufferValid = false;
      string md5 = null; ;

      // The measurement block encloses both streams, so the timing covers opening, sizing, copying
      // and closing the files.
      using (var measure = new MeasureBlock("FileCopier::Copy"))
      {
        // open the source file and the target file to begin the copy.
        using (FileStream sourceStream = new FileStream(sourcePath,
                                                        FileMode.Open,
                                                        FileAccess.Read,
                                                        FileShare.Read | FileShare.Delete,
                                                        BufferSize,
                                                        false))
        {
          using (FileStream targetStream = new FileStream(targetPath,
                                                          FileMode.Create,
                                                          FileAccess.Write,
                                                          FileShare.Read | FileShare.Delete,
                                                          BufferSize,
                                                          false))
          {

            // Initialize resets the per-thread hash state so a previous copy on this thread does
            // not leak into this signature.
            if (shouldHash) _md5.Initialize();

            long remainingBytesToRead = sourceStream.Length;
            // Try to set the size before we begin copying to trigger an "out of space" error
            // at the start of the copy instead of about half-way through.
            try
            {
              // Pre-sizing makes a full disk fail at the start instead of partway through; a
              // failure here is ignored and the copy still proceeds.
              targetStream.SetLength(remainingBytesToRead);
              targetStream.Position = 0;
            }
            catch { }

            // If the thread buffer is available, use it!
            if (targetBuffer != null)
            {
              // Files of 20 MB or more skip the thread buffer and IsBufferValid stays false, so
              // the caller must not read file contents from it.
              if (remainingBytesToRead < MaximumBufferCapacity)
              {
                try
                {
                  targetBuffer.EnsureCapacity((int)remainingBytesToRead);
                  isTargetBufferValid = true;
                }
                catch { isTargetBufferValid = false; }
              }
              else
              {
                isTargetBufferValid = false;
              }
            }

            // Only when the thread buffer is used does each block land at a new offset, leaving
            // the whole file in targetBuffer.Buffer afterwards; otherwise every block overwrites
            // the start of the shared 64 KB buffer.
            var buffer = (isTargetBufferValid) ? targetBuffer.Buffer : _buffer;
            int bufferOffset = 0;

            do
            {
              int bytesRead = sourceStream.Read(buffer,
                                                bufferOffset,
                                                (int)Math.Min(BufferSize, remainingBytesToRead));

              // Stops early if the source shrinks while being read; the target then keeps the
              // length set above.
              if (bytesRead == 0) break; // Nothing left to read.

              remainingBytesToRead -= bytesRead;
              // Add the block to the hash if available.
              if (shouldHash)
                _md5.HashCore(buffer, bufferOffset, bytesRead);
              // Copy the block to the target file after updating the hash.
              try
              {
                targetStream.Write(buffer, bufferOffset, bytesRead);
              }
              catch
              {
                // Any write failure is reported as OutOfSpace, whatever its cause; Copy then
                // deletes the partial temp file.
                return new FileCopyResult(FileCopyResultCode.OutOfSpace);
              }

              if (isTargetBufferValid)
                bufferOffset += bytesRead;
            } while (remainingBytesToRead != 0); // Copy until we're done.

            if (shouldHash)
              md5 = _md5.HashFinalAsBase64String();

          } // using (FileStream targetStream = ...)
        } // using (FileStream sourceStream = ...)
      } // using (MeasureBlock measure = ...)

      return new FileCopyResult(FileCopyResultCode.Success)
      {
        Hash = md5,
        IsBufferValid = isTargetBufferValid
      };
    }

    #endregion

    #region Private Static Data

    /// <summary>
    /// Per-thread instances let concurrent copies on different threads share no hash state or
    /// buffer.
    /// </summary>
    [ThreadStatic]
    static IncrementalMD5 _md5 = new IncrementalMD5();

    [ThreadStatic]
    static byte[] _buffer = new byte[BufferSize];

    const int BufferSize = 64 * 1024;
    const int MaximumBufferCapacity = 20 * 1024 * 1024; // only grab the memory if it is a small file
    #endregion
  }
}
