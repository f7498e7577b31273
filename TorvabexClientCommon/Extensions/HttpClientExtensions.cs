using Newtonsoft.Json;
using Torvabex.Client.Common.Encryption;

namespace Torvabex.Client.Common.Extensions
{
    /// <summary>Downloads with retries.</summary>
    public static class HttpClientExtensions
    {
        public static async Task<T> DownloadFile<T>(this HttpClient client, string url, int maxTries)
        {
            return JsonConvert.DeserializeObject<T>(await GetStringWithRetries(client, url, maxTries));
        }

        /// <summary>Saves the download encrypted with <paramref name="key"/>, creating the file's folder.</summary>
        public static async Task DownloadAndEncryptFile(this HttpClient client, string url, string targetFile, AESKeyParams key, int maxTries)
        {
            string content = await GetStringWithRetries(client, url, maxTries);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFile))!);
            await File.WriteAllBytesAsync(targetFile, AESEncryption.EncryptStringToBytes(content, key));
        }

        private static async Task<string> GetStringWithRetries(HttpClient client, string url, int maxTries)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return await client.GetStringAsync(url);
                }
                catch (HttpRequestException) when (attempt < maxTries)
                {
                    await Task.Delay(TimeSpan.FromSeconds(attempt));
                }
            }
        }
    }
}
