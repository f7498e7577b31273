namespace Torvabex.Client.Common.DHQ.FileDownloader
{
    /// <summary>Result of a download.</summary>
    public class DownloaderCompletedEventArgs : EventArgs
    {
        public DownloaderCompletedEventArgs(bool successful, string fileFullName, Exception exception)
        {
            Successful = successful;
            FileFullName = fileFullName;
            Exception = exception;
        }

        public bool Successful { get; }
        public string FileFullName { get; }
        public Exception Exception { get; }
    }

    /// <summary>Progress of a download; the total is -1 when the server does not say.</summary>
    public class DownloaderProgressChangedEventArgs : EventArgs
    {
        public DownloaderProgressChangedEventArgs(long bytesReceived, long totalBytes)
        {
            BytesReceived = bytesReceived;
            TotalBytes = totalBytes;
        }

        public long BytesReceived { get; }
        public long TotalBytes { get; }
        public int ProgressPercentage => TotalBytes > 0 ? (int)(BytesReceived * 100 / TotalBytes) : 0;
    }

    /// <summary>Raised before a failed download is tried again.</summary>
    public class RetryEventArgs : EventArgs
    {
        public RetryEventArgs(int attempt, Exception exception)
        {
            Attempt = attempt;
            Exception = exception;
        }

        public int Attempt { get; }
        public Exception Exception { get; }
    }

    public delegate void DownloaderCompletedHandler(object sender, DownloaderCompletedEventArgs e);

    public delegate void DownloaderProgressChangedHandler(object sender, DownloaderProgressChangedEventArgs e);

    public delegate void RetryEventHandler(object sender, RetryEventArgs e);
}
