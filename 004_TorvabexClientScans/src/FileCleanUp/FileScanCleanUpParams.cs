/*
 * Choices for one cleanup run: one flag per file category, handed on to the directory cleanup,
 * plus CloseOpenApps, which acts only when AppsToClose is non-null and ends those apps' processes
 * before deleting.
 */
using Torvabex.Client.Scans.Model;
using System.Collections.Generic;

namespace Torvabex.Client.Scans.FileCleanUp
{
    public class FileScanCleanUpParams
    {
        public bool CleanUpWindowsTemp { get; set; }

        public bool CleanUpApplicationTemp { get; set; }

        public bool CleanUpDownloads { get; set; }

        public bool CleanUpGoogleFiles { get; set; }

        public bool CleanUpEdgeFiles { get; set; }

        public bool CleanUpCachedThumbnails { get; set; }

        public bool CleanUpTempInternetFiles { get; set; }

        public bool EmptyRecycleBin { get; set; }

        public bool CloseOpenApps { get; set; }

        public List<OpenAppInfo> AppsToClose { get; set; }
    }
}
