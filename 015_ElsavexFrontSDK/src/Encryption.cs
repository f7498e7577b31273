/*
 * Encrypts and decrypts strings with AES in CBC mode with PKCS7 padding, under one fixed key, and
 * carries the result as Base64 text. The encrypted form is a fresh random 16-byte IV followed by
 * the ciphertext, and decryption reads that same layout back, so the two methods must change
 * together. The header handler uses the encrypt side for the API key it sends.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Elsavex.Front.SDK
{
    static class Encryption
    {
        /// <summary>
        /// Its UTF-8 bytes become the key in both methods, so it must encode to 32 bytes for
        /// AES-256; a length AES does not accept makes the Key setter throw.
        /// </summary>
        private const string AES_KEY_256 = "REPLACE_WITH_32_CHAR_AES_KEY_256";

        internal static string EncryptAES256(string plainText)
        {
            string encryptedString = null;

            using (var aes = Aes.Create())
            {
                aes.Key = UTF8Encoding.UTF8.GetBytes(AES_KEY_256);
                // A new IV on each call means the same plaintext gives different output each time.
                aes.GenerateIV();

                using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        // The IV goes out unencrypted ahead of the ciphertext so DecryptAES256 can
                        // read it back.
                        memoryStream.Write(aes.IV, 0, 16);

                        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            using (var streamWriter = new StreamWriter(cryptoStream))
                            {
                                streamWriter.Write(plainText);
                            }

                            // Read only after the writer is disposed, which flushes the
                            // CryptoStream's final padded block. Example: "abc" pads to one
                            // 16-byte block, so 16 IV bytes plus 16 make 32 bytes, or 44 Base64
                            // characters.
                            encryptedString = Convert.ToBase64String(memoryStream.ToArray());
                        }
                    }
                }
            }

            return encryptedString;
        }

        internal static string DecryptAES256(string encryptedText)
        {
            string decryptedString = null;

            // CBC and PKCS7 match the defaults Aes.Create uses in EncryptAES256, so its output
            // round-trips here.
            using (AesCryptoServiceProvider aesCrypto = new AesCryptoServiceProvider() { BlockSize = 128, KeySize = 256, Key = new UTF8Encoding().GetBytes(AES_KEY_256), Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            {
                // Text that is not valid Base64 throws FormatException here; nothing in this class
                // catches exceptions.
                using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(encryptedText)))
                {
                    byte[] IV = new byte[16];
                    // The first 16 bytes are the IV, and the CryptoStream then reads only the
                    // remaining ciphertext from the current position.
                    memoryStream.Read(IV, 0, 16);

                    using (var decryptor = aesCrypto.CreateDecryptor(aesCrypto.Key, IV))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (var streamReader = new StreamReader(cryptoStream))
                            {
                                decryptedString = streamReader.ReadToEnd();
                            }
                        }
                    }
                }
            }

            return decryptedString;
        }
    }
}
