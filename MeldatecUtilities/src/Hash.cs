using System.Security.Cryptography;

namespace MeldatecUtilities
{
    public static class Hash
    {
        /// <summary>The MD5 of count bytes from offset, as the file copier computes for whole files.</summary>
        public static byte[] HashByteArray(byte[] buffer, int offset, int count)
        {
            using (MD5 md5 = MD5.Create())
                return md5.ComputeHash(buffer, offset, count);
        }
    }
}
