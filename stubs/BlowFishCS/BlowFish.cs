// Stand-in for the outside BlowFishCS library that EncryptedCsvReader uses to read the product's
// encrypted data files. By the project's rule no working decoder is written here: the members the
// code calls exist, and decrypting refuses.
using System;

namespace BlowFishCS
{
    public class BlowFish
    {
        /// <summary>
        /// Kept only because callers set it; the stand-in never decrypts.
        /// </summary>
        public bool NonStandard { get; set; }

        public BlowFish(byte[] cipherKey)
        {
        }

        /// <summary>
        /// Always throws: decryption is not available in this build.
        /// </summary>
        public byte[] Decrypt_ECB(byte[] ct)
        {
            throw new NotSupportedException("decryption is not available");
        }
    }
}
