/*
 * Carries the package being updated, and optionally a download progress snapshot, to handlers of
 * the update manager's download events; the constructors differ only in which of the two
 * properties they fill.
 */
using System;

using Torvabex.Client.Common.DHQ.FileDownloader;


namespace Agent.ClientUpdate
{
    public class ClientPackageUpdateEventArgs : EventArgs
    {
        public ClientPackageUpdateEventArgs()
        {
        }

        public ClientPackageUpdateEventArgs(ClientPackageUpdateInfo info)
        {
            this.PackageInfo = info;
        }

        public ClientPackageUpdateEventArgs(ClientPackageUpdateInfo info, DownloaderProgressChangedEventArgs args)
        {
            this.PackageInfo = info;
            this.ProgessEventArgs = args;
        }

        public ClientPackageUpdateInfo PackageInfo { get; set; }

        /// <summary>
        /// Filled only for progress-changed events; the other download events leave it null.
        /// </summary>
        public DownloaderProgressChangedEventArgs ProgessEventArgs { get; set; }
    }
}
