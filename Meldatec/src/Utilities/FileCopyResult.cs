using System;

namespace Meldatec.Utilities
{
  public enum FileCopyResultCode
  {
    Success,
    NotFound,
    AccessError,
    OutOfSpace,
  }

  /// <summary>
  /// The outcome of FileCopier.Copy. Hash (base64 MD5) is set only when hashing was asked for,
  /// and IsBufferValid tells whether the thread buffer holds the whole file.
  /// </summary>
  public class FileCopyResult
  {
    public readonly FileCopyResultCode Code;
    public string Hash;
    public bool IsBufferValid;

    public FileCopyResult(FileCopyResultCode code)
    {
      Code = code;
    }
  }
}
