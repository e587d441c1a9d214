using System;
using System.Security.Cryptography;
using System.Text;

namespace Dravora.Core.Security
{
    /// <summary>
    /// Decrypts Base64 cipher text with the algorithm T in its default mode and padding (CBC,
    /// PKCS7) and the given key and IV; the plain text is UTF-8.
    /// </summary>
    public class SymmetricCryptography<T> where T : SymmetricAlgorithm, new()
    {
        private readonly byte[] _key;
        private readonly byte[] _iv;

        public SymmetricCryptography(byte[] key, byte[] iv)
        {
            _key = key;
            _iv = iv;
        }

        public string Decrypt(string cipherText)
        {
            byte[] cipher = Convert.FromBase64String(cipherText);
            using (var algorithm = new T())
            using (ICryptoTransform decryptor = algorithm.CreateDecryptor(_key, _iv))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
