/*
 * Downloads an update package with up to three retries by default. It saves the file under the
 * package's expected hash and keeps the package info, so event handlers can read it from the
 * sender.
 */
using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Common.Logging;

namespace Agent.ClientUpdate
{
    public class ClientUpdatePackageDownloader : FileDownload
    {
        public ClientUpdatePackageDownloader(IMessageLog log, int maxRetries = 3) : base(log)
        {
            this.MaxRetries = maxRetries;
        }
        
        public ClientPackageUpdateInfo PackageInfo { get; set; }

        public void DownloadAsync(ClientPackageUpdateInfo info)
        {
            this.PackageInfo    = info;
            // Example: an expected hash of ab12 saves the file as ab12.exe in DownloadFilePath.
            string fileName     = string.Format($"{info.InstallPackageFileHash}.exe");
            base.DownloadAsync(info.Url, info.DownloadFilePath, fileName);
        }
    }
}
