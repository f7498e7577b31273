/*
 * Flat totals of a file cleanup scan: file count, cleanup size, hibernation file size and a laptop
 * flag, with no per-category detail.
 */
using Torvabex.Client.Scans.Helpers;

using System;

namespace Torvabex.Client.Scans.Model
{
    [Serializable]
    public class FileCleanUpScanSummary : IFileCleanUpScanSummary
    {
        public int TotalFileCount { get; set; }
        public long TotalCleanUpSize { get; set; }
        public bool IsLaptop { get; set; }
        public long HibernationFileSize { get; set; }

        public FileCleanUpScanSummary() { }
    }
}
