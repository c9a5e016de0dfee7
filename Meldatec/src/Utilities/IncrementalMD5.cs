using System;
using System.Security.Cryptography;

namespace Meldatec.Utilities
{
  /// <summary>
  /// MD5 fed block by block: Initialize, then HashCore for each block in order, then
  /// HashFinalAsBase64String for the digest of all blocks together.
  /// </summary>
  public class IncrementalMD5
  {
    #region Public Methods

    public void Initialize()
    {
      _md5.Initialize();
    }

    public void HashCore(byte[] buffer, int offset, int count)
    {
      _md5.TransformBlock(buffer, offset, count, null, 0);
    }

    public string HashFinalAsBase64String()
    {
      _md5.TransformFinalBlock(new byte[0], 0, 0);
      string result = Convert.ToBase64String(_md5.Hash);
      _md5.Initialize();
      return result;
    }

    #endregion

    #region Private Data

    MD5 _md5 = MD5.Create();

    #endregion
  }
}
