/*
 * Downloads a settings file over HTTP with retries, AES-decrypts it with a caller-supplied key and
 * IV, gunzips the result and decodes it as UTF-8 JSON. GetPublicSettings calls
 * GetFileContentString, which calls GetFileBytes, so the downloaded payload must be gzip data that
 * was then AES-encrypted. Progress goes to the optional log, and download failures surface as
 * exceptions carrying the url.
 */
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

using System.IO;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Cloud.AOData;
using System.IO.Compression;
using System.Text;

namespace Torvabex.Client.Cloud
{
    public class PublicSettingsFile
    {
        public static async Task<TYPE?> GetPublicSettings<TYPE>(string url, AESKeyParams keyParams, IMessageLog? log, int maxTries = 3)
        {
            // Deserializes the decoded JSON into TYPE; errors from download, decryption or
            // decompression propagate unchanged from here.
            return JsonConvert.DeserializeObject<TYPE>(await GetFileContentString(url, keyParams, log, maxTries));
        }

        public static async Task<string> GetFileContentString(string url, AESKeyParams keyParams, IMessageLog? log, int maxTries = 3)
        {
            byte[] bytes = await GetFileBytes(url, log, maxTries);
            string publicSettingsJson;

            // Decrypt the public settings.
            log?.LogMessage(null, LogMessageType.Information, $"PublicSettingsFile::GetPublicSettings() - Decrypting download...");
            using (Aes targetEncryptor = Aes.Create())
            {
                // Aes.Create defaults to CBC mode with PKCS7 padding, so the key and IV must match
                // those used to encrypt the file. A mismatch typically throws a
                // CryptographicException when the final block is processed.
                targetEncryptor.Key = keyParams.Key;
                targetEncryptor.IV = keyParams.IV;

                using (ICryptoTransform transform = targetEncryptor.CreateDecryptor(targetEncryptor.Key, targetEncryptor.IV))
                {
                    using (MemoryStream fileStreamDecrypt = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(fileStreamDecrypt, transform, CryptoStreamMode.Write))
                        {
                            using (var fileStreamEncrypt = new MemoryStream(bytes))
                            {
                                fileStreamEncrypt.CopyTo(cryptoStream);
                            }
                        }

                        // The bytes are read only after the CryptoStream is disposed, because
                        // disposal flushes the final block and strips padding;
                        // MemoryStream.ToArray still works after the stream is closed.
                        bytes = fileStreamDecrypt.ToArray();
                    }
                }
            }

            // Decompress the protected settings.
            log?.LogMessage(null, LogMessageType.Information, $"PublicSettingsFile::GetPublicSettings() - Decompressing download...");
            using (MemoryStream stream = new MemoryStream())
            {
                using (var sourceMemoryStream = new MemoryStream(bytes))
                {
                    // Decompresses the whole decrypted buffer; input that is not gzip data throws
                    // here.
                    using (var gzipStolenResourceStream = new GZipStream(sourceMemoryStream, CompressionMode.Decompress))
                    {
                        gzipStolenResourceStream.CopyTo(stream);
                    }
                }
                // GetBuffer can be longer than the data written, so only stream.Length bytes are
                // decoded.
                publicSettingsJson = Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
            }
            return publicSettingsJson;
        }

        /// <summary>
        /// Returns the body of the first successful GET. maxTries is the attempt count, and values
        /// of 0 or 1 both give a single attempt.
        /// </summary>
        public static async Task<byte[]> GetFileBytes(string url, IMessageLog? log, int maxTries)
        {
            try
            {
                HttpResponseMessage response;
                // Trace for maxTries = 3: the loop repeats while the decremented count stays above
                // zero, giving three GETs with a 3-second pause after each failure.
                do
                {
                    log?.LogMessage(null, LogMessageType.Information, $"{nameof(PublicSettingsFile)}::{nameof(GetFileBytes)}() - Retrieving public settings file from '{url}'...");

                    // Get the public settings bytes blob.
                    //
                    HttpClient httpClient = new HttpClient();
                    response = await httpClient.GetAsync(url);

                    if (response.IsSuccessStatusCode)
                    {
                        break;
                    }
                    log?.LogMessage(null, LogMessageType.Information, $"{nameof(PublicSettingsFile)}::{nameof(GetFileBytes)}() - " +
                        $"GET request to url '{url}' failed with {response.StatusCode}:'{response.ReasonPhrase}'. Retrying...");

                    if (maxTries > 0)
                    {
                        log?.LogMessage(null, LogMessageType.Information, $"{nameof(PublicSettingsFile)}::{nameof(GetFileBytes)}() - Retrying in 3 seconds...");
                        System.Threading.Thread.Sleep(3000);
                    }
                } while (--maxTries > 0);

                // Reached with a failed response only when every attempt failed.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"{nameof(PublicSettingsFile)}::{nameof(GetFileBytes)}() - " +
                        $"GET request to url '{url}' failed with {response.StatusCode}:'{response.ReasonPhrase}'");
                }

                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (Exception ex)
            {
                // Every failure, including the non-success exception thrown above, is rethrown
                // wrapped with the url, with the original as the inner exception.
                throw new Exception($"{nameof(PublicSettingsFile)}::{nameof(GetFileBytes)}() - " +
                    $"Unexpected exception caught for url: '{url}'", ex);
            }
        }
    }
}
