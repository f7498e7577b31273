using System.ComponentModel;
using Torvabex.Client.Common.Logging;

namespace Torvabex.Client.Common.DHQ.FileDownloader
{
    /// <summary>
    /// Downloads a URL over HTTP into a folder and file name. Raises <see cref="DownloaderStarting"/> (Cancel aborts),
    /// <see cref="DownloaderProgressChanged"/>, <see cref="Retry"/> before each new attempt (up to
    /// <see cref="MaxAttempts"/>) and <see cref="DownloaderCompleted"/> once. The body goes to a ".part" file that
    /// replaces the target only when complete.
    /// </summary>
    public class Downloader : MessageLogSource
    {
        private const int BufferSize = 81920;
        private static readonly HttpClient SharedClient = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        private readonly string _url;
        private readonly string _fileFullName;

        private Downloader(string url, string downloadLocation, string fileName, IMessageLog log) : base(log)
        {
            _url = url;
            _fileFullName = Path.Combine(downloadLocation, fileName);
        }

        public event CancelEventHandler DownloaderStarting;
        public event DownloaderProgressChangedHandler DownloaderProgressChanged;
        public event DownloaderCompletedHandler DownloaderCompleted;
        public event RetryEventHandler Retry;

        public int MaxAttempts { get; set; } = 3;
        public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(2);

        public static Downloader CreateDownloader(string url, string downloadLocation, string fileName, IMessageLog log)
        {
            return new Downloader(url, downloadLocation, fileName, log);
        }

        public async Task DownloadAsync()
        {
            var starting = new CancelEventArgs();
            DownloaderStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                DownloaderCompleted?.Invoke(this, new DownloaderCompletedEventArgs(false, _fileFullName, new OperationCanceledException("The download was cancelled.")));
                return;
            }

            Exception last = null;
            for (int attempt = 1; attempt <= Math.Max(MaxAttempts, 1); attempt++)
            {
                if (last != null)
                {
                    Retry?.Invoke(this, new RetryEventArgs(attempt, last));
                    await Task.Delay(RetryDelay).ConfigureAwait(false);
                }

                try
                {
                    await DownloadOnceAsync().ConfigureAwait(false);
                    LogMessage(LogMessageType.Info, $"Downloader - '{_url}' saved to '{_fileFullName}'.");
                    DownloaderCompleted?.Invoke(this, new DownloaderCompletedEventArgs(true, _fileFullName, null));
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    LogMessage(LogMessageType.Warning, $"Downloader - Attempt {attempt} to download '{_url}' failed.", ex);
                }
            }

            DownloaderCompleted?.Invoke(this, new DownloaderCompletedEventArgs(false, _fileFullName, last));
        }

        private async Task DownloadOnceAsync()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_fileFullName)));
            string partFile = _fileFullName + ".part";
            using (HttpResponseMessage response = await SharedClient.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? -1;
                await using Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                await using var file = new FileStream(partFile, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[BufferSize];
                long received = 0;
                long reported = -1;
                int read;
                while ((read = await body.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    received += read;
                    // Reported once per percent, or per megabyte when the size is unknown.
                    long step = total > 0 ? received * 100 / total : received >> 20;
                    if (step != reported)
                    {
                        reported = step;
                        DownloaderProgressChanged?.Invoke(this, new DownloaderProgressChangedEventArgs(received, total));
                    }
                }

                if (total >= 0 && received != total)
                {
                    throw new IOException($"The download ended after {received} of {total} bytes.");
                }
            }

            File.Move(partFile, _fileFullName, true);
        }
    }
}
