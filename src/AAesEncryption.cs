/*
 * AES in CBC mode with PKCS7 padding. The key and the IV are derived from the pass phrase and the
 * salt (Rfc2898DeriveBytes), so the same pair always gives the same cipher. Encrypt returns base64
 * text; Decrypt turns that text back into the plain text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorvaRia
{
    public class AAesEncryption
    {
        private byte[] fKey;
        private byte[] fIv;

        public AAesEncryption(string passPhrase, string saltValue)
        {
            using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(passPhrase, Encoding.UTF8.GetBytes(saltValue)))
            {
                fKey = derived.GetBytes(32);
                fIv = derived.GetBytes(16);
            }
        }

        public string Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(fKey, fIv))
            {
                return Convert.ToBase64String(Transform(encryptor, Encoding.UTF8.GetBytes(plainText)));
            }
        }

        public string Decrypt(string cipherText)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(fKey, fIv))
            {
                return Encoding.UTF8.GetString(Transform(decryptor, Convert.FromBase64String(cipherText)));
            }
        }

        private static byte[] Transform(ICryptoTransform transform, byte[] input)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (CryptoStream stream = new CryptoStream(output, transform, CryptoStreamMode.Write))
                {
                    stream.Write(input, 0, input.Length);
                }
                return output.ToArray();
            }
        }
    }
}
