/*
 * Holds the outcome of a clean-up scan as one DirectoryCleanUpScan per section plus overall counts
 * and sizes. It can be flattened into CleanUpFileSummaryResults, which keeps only each file's path
 * and length. GetCleanUpFileSummaryResults copies the totals as given instead of recomputing them
 * from the files, so totals and lists agree only if the caller set them consistently.
 */
using System;
using System.Collections.Generic;

namespace Torvabex.Client.Scans.FileCleanUp.Directories
{
    public class DirectoryCleanUpScanDetails
    {
        public Int32 TotalFileCount { get; set; }
        public Int64 TotalFileSize { get; set; }

        public Int64 RecycleBinSize { get; set; }
        public Int64 HibernationFileSize { get; set; }

        /// <summary>
        /// The hibernation size is reported but not included in this total. Example: TotalFileSize
        /// 2,000 plus RecycleBinSize 500 gives 2,500, whatever HibernationFileSize holds.
        /// </summary>
        public Int64 TotalCleanUpSize { get => TotalFileSize + RecycleBinSize; }

        public DirectoryCleanUpScan WindowsTempCleanUpInfo { get; set; }
        public DirectoryCleanUpScan ApplicationTempCleanUpInfo { get; set; }
        public DirectoryCleanUpScan DownloadsCleanUpInfo { get; set; }
        public DirectoryCleanUpScan GoogleCleanUpInfo { get; set; }
        public DirectoryCleanUpScan EdgeCleanUpInfo { get; set; }
        public DirectoryCleanUpScan CachedThumbnailCleanUpInfo { get; set; }
        public DirectoryCleanUpScan TempInternetFilesCleanUpInfo { get; set; }
        public DirectoryCleanUpScan RecycleFilesCleanUpInfo { get; set; }
    }

    public class CleanUpFileSummaryResults
    {
        /// <summary>
        /// Every list starts empty, so a section that is missing from the details gives an empty
        /// list rather than null.
        /// </summary>
        public CleanUpFileSummaryResults()
        {
            WindowsTempCleanUpFiles = new List<CleanUpFileSummary>();
            ApplicationTempCleanUpFiles = new List<CleanUpFileSummary>();
            DownloadsCleanUpFiles = new List<CleanUpFileSummary>();
            GoogleCleanUpFiles = new List<CleanUpFileSummary>();
            EdgeCleanUpFiles = new List<CleanUpFileSummary>();
            CachedThumbnailCleanUpFiles = new List<CleanUpFileSummary>();
            TempInternetFilesCleanUpFiles = new List<CleanUpFileSummary>();
            RecycleBinCleanUpFiles = new List<CleanUpFileSummary>();
        }

        public Int32 TotalFileCount { get; set; }
        public Int64 TotalFileSize { get; set; }
        public Int64 HibernationFileSize { get; set; }
        public Int64 RecycleBinSize { get; set; }

        /// <summary>
        /// The same sum as in DirectoryCleanUpScanDetails, taken from the copied values.
        /// </summary>
        public Int64 TotalCleanUpSize { get => TotalFileSize + RecycleBinSize; }

        public List<CleanUpFileSummary> WindowsTempCleanUpFiles { get; set; }
        public List<CleanUpFileSummary> ApplicationTempCleanUpFiles { get; set; }
        public List<CleanUpFileSummary> DownloadsCleanUpFiles { get; set; }
        public List<CleanUpFileSummary> GoogleCleanUpFiles { get; set; }
        public List<CleanUpFileSummary> EdgeCleanUpFiles { get; set; }
        public List<CleanUpFileSummary> CachedThumbnailCleanUpFiles { get; set; }
        public List<CleanUpFileSummary> TempInternetFilesCleanUpFiles { get; set; }
        public List<CleanUpFileSummary> RecycleBinCleanUpFiles { get; set; }

        /// <summary>
        /// details must be non-null because the initializer reads it directly. A null section, or a
        /// section whose CleanUpFiles is null, is skipped by the null-conditional calls and leaves
        /// its list empty.
        /// </summary>
        public static CleanUpFileSummaryResults GetCleanUpFileSummaryResults(DirectoryCleanUpScanDetails details)
        {
            var results = new CleanUpFileSummaryResults() { 
                TotalFileCount = details.TotalFileCount, 
                TotalFileSize = details.TotalFileSize,
                HibernationFileSize = details.HibernationFileSize,
                RecycleBinSize = details.RecycleBinSize
            };

            details.WindowsTempCleanUpInfo?.CleanUpFiles?
                .ForEach(f => results.WindowsTempCleanUpFiles.Add(new CleanUpFileSummary(f)));

            details.ApplicationTempCleanUpInfo?.CleanUpFiles?
                .ForEach(f => results.ApplicationTempCleanUpFiles.Add(new CleanUpFileSummary(f)));

            details.DownloadsCleanUpInfo?.CleanUpFiles?
                .ForEach(f => results.DownloadsCleanUpFiles.Add(new CleanUpFileSummary(f)));

            details.GoogleCleanUpInfo?.CleanUpFiles?
                .ForEach(f => results.GoogleCleanUpFiles.Add(new CleanUpFileSummary(f)));

            details.EdgeCleanUpInfo?.CleanUpFiles?
                .ForEach(f => results.EdgeCleanUpFiles.Add(new CleanUpFileSummary(f)));

            details.CachedThumbnailCleanUpInfo?.CleanUpFiles?
                .ForEach(f => results.CachedThumbnailCleanUpFiles.Add(new CleanUpFileSummary(f)));

            details.TempInternetFilesCleanUpInfo?.CleanUpFiles?
                .ForEach(f => results.TempInternetFilesCleanUpFiles.Add(new CleanUpFileSummary(f)));

            // RecycleFilesCleanUpInfo fills RecycleBinCleanUpFiles even though the names differ.
            details.RecycleFilesCleanUpInfo?.CleanUpFiles?
                .ForEach(f => results.RecycleBinCleanUpFiles.Add(new CleanUpFileSummary(f)));

            return results;
        }

    }
}
