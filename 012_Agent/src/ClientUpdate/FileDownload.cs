/*
 * Wraps a file download that creates a new Downloader on each call. DownloadAsync builds it from
 * the URL, folder and file name and forwards its starting, progress, completed and retry events
 * with this wrapper as the sender. It starts the transfer only after that wiring is done.
 */
using System.ComponentModel;
using Torvabex.Client.Common.DHQ.FileDownloader;
using Torvabex.Client.Common.Logging;

namespace Agent.ClientUpdate
{
    public class FileDownload
    {
        //Private variables
        private IMessageLog _log;

        public FileDownload(IMessageLog log)
        {
            _log = log;
        }

        public Downloader Downloader { get; set; }

        public string DownloadLocation { get; set; }

        public int MaxRetries { get; set; }

        public int CurrentRetries { get; set; }

        //Events
        public event CancelEventHandler DownloaderStarting;

        public event DownloaderProgressChangedHandler DownloaderProgressChanged;

        public event DownloaderCompletedHandler DownloaderCompleted;

        public event RetryEventHandler Retry;

        public void DownloadAsync(string url, string downloadLocation, string fileName)
        {
            // Each call replaces the Downloader property with a new instance, and the forwarding
            // handlers stay attached to any earlier one.
            Downloader = Downloader.CreateDownloader(url, downloadLocation, fileName, _log);

            // The lambdas read this wrapper's event fields when the inner event is raised, so
            // handlers added after DownloadAsync still receive later events.
            Downloader.DownloaderStarting += (sender, e) => DownloaderStarting?.Invoke(this, e);
            Downloader.DownloaderProgressChanged += (sender, e) =>
                DownloaderProgressChanged?.Invoke(this, e);
            Downloader.DownloaderCompleted += (sender, e) => DownloaderCompleted?.Invoke(this, e);
            Downloader.Retry += (sender, e) => Retry?.Invoke(this, e);
            // All forwarding is attached before the download starts, so no early event is missed.
            Downloader.DownloadAsync(); //Start the download
        }
    }
}
