/*
 * Serializable settings for clearing out one directory: the directory path, a file search pattern
 * and a minimum age for matched files.
 */
using System;

namespace Torvabex.Client.Scans.Model
{
    [Serializable]
    public class DirectoryCleanUpPolicy: IDirectoryCleanUpPolicy
    {
        public DirectoryCleanUpPolicy()
        {
        }

        public string DirectoryPathName { get; set; }
        public string SearchPattern { get; set; }
        public TimeSpan OlderThan { get; set; }
    }
}
