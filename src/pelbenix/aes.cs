/*
 * Encrypts or decrypts a single 16-byte block with AES in ECB mode without padding; both public
 * methods share one helper that builds a new cipher on each call.
 */
using System;
using System.Security.Cryptography;

namespace pelbenix
{
    // AES-128 on one 16-byte block: no chaining, no padding
    class aes
    {
        public byte[] AES_Encrypt(byte[] block, byte[] key)
        {
            return transform(block, key, true);
        }

        public byte[] AES_Decrypt(byte[] block, byte[] key)
        {
            return transform(block, key, false);
        }

        private byte[] transform(byte[] block, byte[] key, bool encrypt)
        {
            byte[] aesKey = new byte[16];
            // The key is cut or zero-padded to 16 bytes, so it is always AES-128: a 10-byte key
            // gets 6 zero bytes appended, and a 32-byte key uses only its first 16.
            Array.Copy(key, aesKey, Math.Min(key.Length, aesKey.Length));
            using (Aes cipher = Aes.Create())
            {
                cipher.Mode = CipherMode.ECB;
                cipher.Padding = PaddingMode.None;
                cipher.Key = aesKey;
                ICryptoTransform transform = encrypt ? cipher.CreateEncryptor() : cipher.CreateDecryptor();
                // Only the first 16 bytes of block are transformed; a shorter block makes the call
                // throw.
                return transform.TransformFinalBlock(block, 0, 16);
            }
        }
    }
}
