/*
 * MD5 digest as hex text.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.License
{
    public static class CPLLCMD5
    {
        public static string computeHex(byte[] bytes, bool upper)
        {
            // Convert.ToHexString gives uppercase hex, so only the lowercase case needs
            // converting; the 16-byte digest becomes 32 characters.
            string hex = Convert.ToHexString(MD5.HashData(bytes));
            return upper ? hex : hex.ToLowerInvariant();
        }
    }
}
