/*
 * Encrypts and decrypts byte arrays with AES under a 32-byte key, the SHA-256 hash of the
 * passphrase, using the default CBC mode with PKCS7 padding. Every Encrypt result starts with a
 * fresh random IV, and Decrypt reads it back from there, so only output of Encrypt with the same
 * passphrase can be restored.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorraRel
{
    public class DataEncryptor : IDataEncryptor
    {
        private readonly byte[] key;

        public DataEncryptor(string key)
        {
            using (var sha = SHA256.Create())
            {
                this.key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
        }

        public byte[] Encrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            using (var stream = new MemoryStream())
            {
                aes.Key = key;
                aes.GenerateIV();
                stream.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    // Leaving this using block disposes the CryptoStream, which writes the final
                    // padded block, so ToArray must come after it or the last block is lost.
                    crypto.Write(data, 0, data.Length);
                }
                return stream.ToArray();
            }
        }

        public byte[] Decrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                // AES blocks are 128 bits, so the IV is the first 16 bytes; input shorter than
                // that makes Array.Copy throw.
                var iv = new byte[aes.BlockSize / 8];
                System.Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                }
            }
        }
    }
}
