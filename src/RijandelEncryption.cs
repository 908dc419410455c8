using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FaceRecognitionService
{
    /// <summary>
    /// Encrypts settings text with Rijndael. The key of the given size is derived from a fixed
    /// passphrase, and each call uses a fresh IV that is stored in front of the cipher text, so the
    /// stored form is printable base64 and the same text encrypts differently each time.
    /// </summary>
    public class RijandelEncryption
    {
        private const string _passphrase = "FaceRecognitionService settings";
        private static readonly byte[] _salt = Encoding.ASCII.GetBytes("Ralsavel Face Recognition");

        private byte[] _key;

        public RijandelEncryption(int keySize)
        {
            using (var derivedBytes = new Rfc2898DeriveBytes(_passphrase, _salt, 1000))
            {
                _key = derivedBytes.GetBytes(keySize / 8);
            }
        }

        /// <summary>
        /// A null text is encrypted as an empty one.
        /// </summary>
        public string Encrypt(string plainText)
        {
            using (var rijndael = new RijndaelManaged() { Key = _key })
            {
                rijndael.GenerateIV();
                using (var stream = new MemoryStream())
                {
                    stream.Write(rijndael.IV, 0, rijndael.IV.Length);
                    using (var cryptoStream = new CryptoStream(stream, rijndael.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(plainText ?? "");
                        cryptoStream.Write(data, 0, data.Length);
                    }
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
        }

        /// <summary>
        /// An empty text decrypts to an empty one; text that was not made by Encrypt throws.
        /// </summary>
        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return "";
            }
            byte[] data = Convert.FromBase64String(cipherText);
            using (var rijndael = new RijndaelManaged() { Key = _key })
            {
                byte[] iv = new byte[rijndael.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                rijndael.IV = iv;
                using (var decryptor = rijndael.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                }
            }
        }
    }
}
