/*
 * Encrypts and decrypts strings with AES-128 in CBC mode with PKCS7 padding, passing ciphertext
 * around as Base64. Both methods take the first 16 characters of initPW and use their UTF-8 bytes
 * as both key and IV, so Func_AESDecrypt128 only restores text encrypted with the same initPW.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Allavex
{
    public class GP_AESE
    {
        /// <summary>
        /// Read from the CODINGBLOCK_AES_KEY environment variable, falling back to the literal;
        /// Substring(0, 16) throws if the value is shorter than 16 characters.
        /// </summary>
        private string initPW = System.Environment.GetEnvironmentVariable("CODINGBLOCK_AES_KEY") ?? "YOUR_AES_KEY_16B"; //Key (setting)
        private string key;

        public string Func_AESEncrypt128(string _plain)
        {
            string encrypted = "";
            key = initPW.Substring(0, 16);
            byte[] source = Encoding.UTF8.GetBytes(_plain);

            RijndaelManaged rij = new RijndaelManaged();
            rij.Mode = CipherMode.CBC;
            rij.Padding = PaddingMode.PKCS7;
            rij.KeySize = 128;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                ICryptoTransform encryptor = rij.CreateEncryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(key));

                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(source, 0, source.Length);
                    // Writes the final padded block so the MemoryStream holds the whole
                    // ciphertext; a 5-byte input becomes one 16-byte block, which is 24 Base64
                    // characters.
                    cryptoStream.FlushFinalBlock();

                    encrypted = System.Convert.ToBase64String(memoryStream.ToArray());
                }
            }

            return encrypted;
        }

        //복호화
        public string Func_AESDecrypt128(string _encrypt)
        {
            string decrypted = "";
            key = initPW.Substring(0, 16);
            byte[] source = System.Convert.FromBase64String(_encrypt);

            RijndaelManaged rij = new RijndaelManaged();
            rij.Mode = CipherMode.CBC;
            rij.Padding = PaddingMode.PKCS7;
            rij.KeySize = 128;

            using (MemoryStream memoryStream = new MemoryStream(source))
            {
                ICryptoTransform decryptor = rij.CreateDecryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(key));

                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    // PKCS7 output is always longer than its plaintext, so source.Length bytes
                    // suffice; ReadAtLeast stops at end of stream without throwing and returns the
                    // real count, which excludes the padding.
                    byte[] temp = new byte[source.Length];
                    int length = cryptoStream.ReadAtLeast(temp, temp.Length, false);
                    decrypted = Encoding.UTF8.GetString(temp, 0, length);
                }
            }
            return decrypted;
        }
    }
}
