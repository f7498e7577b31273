/*
 * Combines the results of a clean-up run from eight separate removal results, one per named
 * section. Each section's DirectoryCleanUpRemovalResults is filled on its own. CalculateTotals
 * then adds up their counts and sizes into the top-level fields, and CalculateErrorSummary gathers
 * the failed files into one array. Neither method runs by itself, so the top-level fields keep
 * their defaults until the caller sets the sections and then calls the methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvabex.Client.Scans.FileCleanUp.Directories
{
    public class DirectoryCleanUpRemovalDetails
    {
        /// <summary>
        /// Set only by CalculateTotals, so assigning a section afterwards does not change this
        /// value until that method runs again.
        /// </summary>
        public int NumberFilesFreed { get; set; }
        public int NumberFilesWithErrors { get; set; }
        public Int64 TotalCleanUpSize { get; set; }
        /// <summary>
        /// Set only by CalculateErrorSummary and null until then.
        /// </summary>
        public CleanUpFile[] FilesWithErrors { get; set; }

        public DirectoryCleanUpRemovalResults WindowsTempCleanUpResults { get; set; }
        public DirectoryCleanUpRemovalResults ApplicationTempCleanUpResults { get; set; }
        public DirectoryCleanUpRemovalResults DownloadsCleanUpResults { get; set; }
        public DirectoryCleanUpRemovalResults GoogleCleanUpResults { get; set; }
        public DirectoryCleanUpRemovalResults EdgeCleanUpResults { get; set; }
        public DirectoryCleanUpRemovalResults CachedThumbnailCleanUpResults { get; set; }
        public DirectoryCleanUpRemovalResults TempInternetFilesCleanUpResults { get; set; }

        public DirectoryCleanUpRemovalResults RecycleBinCleanUpResults { get; set; }

        /// <summary>
        /// The three totals are reset to zero first, so calling the method again does not count
        /// anything twice, and a null section adds 0. Example: Windows temp freed 3 files totalling
        /// 1,200 bytes and Downloads freed 2 totalling 800, with every other section null; the
        /// result is NumberFilesFreed 5 and TotalCleanUpSize 2,000.
        /// </summary>
        internal void CalculateTotals()
        {
            {
                NumberFilesFreed = 0;
                NumberFilesWithErrors = 0;
                TotalCleanUpSize = 0;

                NumberFilesFreed += WindowsTempCleanUpResults?.NumberFilesFreed ?? 0;
                NumberFilesFreed += ApplicationTempCleanUpResults?.NumberFilesFreed ?? 0;
                NumberFilesFreed += DownloadsCleanUpResults?.NumberFilesFreed ?? 0;
                NumberFilesFreed += GoogleCleanUpResults?.NumberFilesFreed ?? 0;
                NumberFilesFreed += EdgeCleanUpResults?.NumberFilesFreed ?? 0;
                NumberFilesFreed += CachedThumbnailCleanUpResults?.NumberFilesFreed ?? 0;
                NumberFilesFreed += TempInternetFilesCleanUpResults?.NumberFilesFreed ?? 0;
                NumberFilesFreed += RecycleBinCleanUpResults?.NumberFilesFreed ?? 0;

                NumberFilesWithErrors += WindowsTempCleanUpResults?.NumberFilesWithErrors ?? 0;
                NumberFilesWithErrors += ApplicationTempCleanUpResults?.NumberFilesWithErrors ?? 0;
                NumberFilesWithErrors += DownloadsCleanUpResults?.NumberFilesWithErrors ?? 0;
                NumberFilesWithErrors += GoogleCleanUpResults?.NumberFilesWithErrors ?? 0;
                NumberFilesWithErrors += EdgeCleanUpResults?.NumberFilesWithErrors ?? 0;
                NumberFilesWithErrors += CachedThumbnailCleanUpResults?.NumberFilesWithErrors ?? 0;
                NumberFilesWithErrors += TempInternetFilesCleanUpResults?.NumberFilesWithErrors ?? 0;
                NumberFilesWithErrors += RecycleBinCleanUpResults?.NumberFilesWithErrors ?? 0;

                TotalCleanUpSize += WindowsTempCleanUpResults?.TotalCleanUpSize ?? 0;
                TotalCleanUpSize += ApplicationTempCleanUpResults?.TotalCleanUpSize ?? 0;
                TotalCleanUpSize += DownloadsCleanUpResults?.TotalCleanUpSize ?? 0;
                TotalCleanUpSize += GoogleCleanUpResults?.TotalCleanUpSize ?? 0;
                TotalCleanUpSize += EdgeCleanUpResults?.TotalCleanUpSize ?? 0;
                TotalCleanUpSize += CachedThumbnailCleanUpResults?.TotalCleanUpSize ?? 0;
                TotalCleanUpSize += TempInternetFilesCleanUpResults?.TotalCleanUpSize ?? 0;
                TotalCleanUpSize += RecycleBinCleanUpResults?.TotalCleanUpSize ?? 0;
            }
        }

        /// <summary>
        /// Joins the Errors of every non-null section in the order listed and keeps only entries
        /// that carry a CleanUpFile. An error recorded without a file is dropped, as when
        /// CleanUpAppDataTemp fails to build its CleanUpFile, so FilesWithErrors.Length can be
        /// lower than NumberFilesWithErrors.
        /// </summary>
        internal void CalculateErrorSummary()
        {
            {
                var files = new List<CleanUpFile>();

                WindowsTempCleanUpResults?.Errors.ForEach(f => { if(f.File != null) files.Add(f.File); });
                ApplicationTempCleanUpResults?.Errors.ForEach(f =>  { if (f.File != null) files.Add(f.File); });
                DownloadsCleanUpResults?.Errors.ForEach(f => { if (f.File != null) files.Add(f.File); });
                GoogleCleanUpResults?.Errors.ForEach(f => { if (f.File != null) files.Add(f.File); });
                EdgeCleanUpResults?.Errors.ForEach(f => { if (f.File != null) files.Add(f.File); });
                CachedThumbnailCleanUpResults?.Errors.ForEach(f => { if (f.File != null) files.Add(f.File); });
                TempInternetFilesCleanUpResults?.Errors.ForEach(f => { if (f.File != null) files.Add(f.File); });
                RecycleBinCleanUpResults?.Errors.ForEach(f => { if (f.File != null) files.Add(f.File); });

                // Replaces any earlier array instead of appending to it.
                FilesWithErrors = files.ToArray();
            }
        }
    }
}
