/*
 * Records how each deletion went for one clean-up section. Every attempt becomes a
 * CleanUpFileResult, and AddResult counts it as freed or failed while keeping every result in
 * Results.
 */
using System;
using System.Collections.Generic;

namespace Torvabex.Client.Scans.FileCleanUp.Directories
{
    [Serializable]
    public class CleanUpFileResult
    {
        public CleanUpFileResult() { }

        public CleanUpFileResult(CleanUpFile file, Exception ex)
        {
            File = file;
            Exception = ex;
            // A null exception gives an empty message rather than null.
            ErrorMessage = Exception?.Message ?? string.Empty;
        }

        public CleanUpFile File { get; set; }
        public Exception Exception { get; set; }
        public string ErrorMessage { get; set; }

        public string FilePathName => File?.FilePathName ?? string.Empty;
    }

    [Serializable]
    public class DirectoryCleanUpRemovalResults
    {

        public List<CleanUpFileResult> Results;
        public List<CleanUpFileResult> Errors;

        public DirectoryCleanUpRemovalResults()
        {
            Results = new List<CleanUpFileResult>();
            Errors = new List<CleanUpFileResult>();
        }

        public int NumberFilesFreed { get; set; }
        public int NumberFilesWithErrors { get; set; }
        public Int64 TotalCleanUpSize { get; set; }

        public void AddResult(CleanUpFileResult result)
        {
            // Only a non-null exception marks a failure, so a result with neither a file nor an
            // exception still counts as freed and adds 0 bytes.
            if (result.Exception != null)
            {
                NumberFilesWithErrors++;
                Errors.Add(result);
            } else
            {
                NumberFilesFreed++;
                TotalCleanUpSize += result.File?.Length ?? 0;
            }

            // Added on both paths, so Results.Count equals NumberFilesFreed plus
            // NumberFilesWithErrors as long as results come in only through AddResult.
            Results.Add(result);
        }
    }
}
