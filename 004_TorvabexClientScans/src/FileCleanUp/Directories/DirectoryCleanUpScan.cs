/*
 * Finds and deletes files according to policies, where each DirectoryCleanUpPolicy gives a
 * directory, a search pattern and a minimum age. DoCleanUpScan passes every policy to
 * DirectoryHelper.ScanDirectoryForFiles, stores the matches as CleanUpFile snapshots in
 * CleanUpFiles and adds up TotalFileSize. DeleteCleanUpFiles then deletes that list and reports
 * each outcome, so a scan must come first for anything to be removed. Scan errors go to
 * OnScanException instead of being thrown, and DeletePolicyDirectories removes the policy
 * directories themselves.
 */
using Torvabex.Client.Scans.Helpers;
using Torvabex.Client.Scans.Model;
using System;
using System.Collections.Generic;
using System.IO;

namespace Torvabex.Client.Scans.FileCleanUp.Directories
{
    [Serializable]
    public class DirectoryCleanUpPolicy : IDirectoryCleanUpPolicy
    {
        public string DirectoryPathName { get; set; }
        public string SearchPattern { get; set; }
        public TimeSpan OlderThan { get; set; }
    }

    [Serializable]
    public class CleanUpFile {
        public CleanUpFile() { }

        /// <summary>
        /// Copies the FileInfo values at scan time, so later changes on disk are not reflected
        /// here.
        /// </summary>
        public CleanUpFile(FileInfo file)
        {
            Extension = file.Extension;
            FileName = file.Name;
            FilePath = file.Directory.FullName;
            FilePathName = file.FullName;
            LastAccessTime = file.LastAccessTime;
            LastAccessTimeUtc = file.LastAccessTimeUtc;
            Length = file.Length;
        }

        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FilePathName { get; set; }
        public string Extension { get; set; }

        public DateTime LastAccessTime { get; set; }
        public DateTime LastAccessTimeUtc { get; set; }

        public Int64 Length { get; set; }
    }

    [Serializable]
    public class CleanUpFileSummary
    {
        public CleanUpFileSummary() { }

        public CleanUpFileSummary(CleanUpFile file)
        {
            FilePathName = file.FilePathName;
            Length = file.Length;
        }

        public string FilePathName { get; set; }
        public Int64 Length { get; set; }
    }

    [Serializable]
    public class DirectoryCleanUpScan
    {
        /// <summary>
        /// Starting with an empty handler lets OnScanException be raised with no subscribers and no
        /// null check.
        /// </summary>
        public event EventHandler<Exception> OnScanException = (object d, Exception e) => { };

        public DirectoryCleanUpScan()
        {
            CleanUpPolicies = new List<DirectoryCleanUpPolicy>();
            CleanUpFiles = new List<CleanUpFile>();
        }

        /// <summary>
        /// Calls the parameterless constructor first so the lists exist before the policy is added.
        /// </summary>
        public DirectoryCleanUpScan(DirectoryCleanUpPolicy policy) : this()
        {
            CleanUpPolicies.Add(policy);
        }

        public List<CleanUpFile> CleanUpFiles { get; set; }
        public Int32 NumberCleanUpFiles { get => CleanUpFiles?.Count ?? 0; }

        public Int64 TotalFileSize { get; set; }

        public List<DirectoryCleanUpPolicy> CleanUpPolicies { get; set; }

        /// <summary>
        /// Returns this so that calls can be chained.
        /// </summary>
        public DirectoryCleanUpScan AddPolicy(DirectoryCleanUpPolicy policy) {
            CleanUpPolicies.Add(policy);
            return this;
        }

        public DirectoryCleanUpScan ClearPolicies()
        {
            CleanUpPolicies.Clear();
            return this;
        }

        public int DoCleanUpScan() {
            // With no policies this returns 0 and leaves the earlier CleanUpFiles and
            // TotalFileSize as they were.
            if (CleanUpPolicies.Count == 0) return 0;
            // Clearing first makes each scan replace the earlier list and size instead of adding
            // to them.
            ClearFiles();

            CleanUpPolicies.ForEach(policy => {
                // The try around each policy stops one failing directory from halting the rest,
                // and its exception goes to OnScanException.
                try
                {
                    DirectoryHelper.ScanDirectoryForFiles(policy.DirectoryPathName, policy.SearchPattern,
                        info => {
                            // desktop.ini is skipped in any letter case, because the name is
                            // lower-cased before the comparison.
                            if (info.Name.ToLower() == "desktop.ini") return false;

                            // TimeSpan.MaxValue or MinValue turns the age test off. Otherwise a
                            // file matches only if its creation time, not its access time, falls
                            // before now minus OlderThan. With OlderThan set to 7 days, a file
                            // created 8 days ago matches and one created 6 days ago does not.
                            if (policy.OlderThan == TimeSpan.MaxValue || policy.OlderThan == TimeSpan.MinValue) return true;
                            if (info.CreationTimeUtc < (DateTime.UtcNow - policy.OlderThan)) return true;
                            return false;
                        },
                        ex => OnScanException(this, ex))?
                        .ForEach(file => {
                            CleanUpFiles.Add(new CleanUpFile(file));
                        });
                }
                catch (Exception e)
                { 
                    OnScanException(this, e);
                }                    
            });

            // Added after all policies have run, and nothing removes duplicates, so a file matched
            // by two policies is listed and counted twice.
            CleanUpFiles.ForEach(f => TotalFileSize += f.Length);
            return CleanUpFiles.Count;
        }

        public void ClearFiles()
        {
            TotalFileSize = 0;
            CleanUpFiles.Clear();
        }

        public DirectoryCleanUpRemovalResults DeleteCleanUpFiles(bool clearScanResults = true)
        {
            var results = new DirectoryCleanUpRemovalResults();

            // Each deletion is tried on its own, and a failure is stored in its result instead of
            // being thrown, so the remaining files are still tried.
            CleanUpFiles.ForEach(file => {
                Exception ex = null;

                try
                {
                    System.IO.File.Delete(file.FilePathName);
                }
                catch(Exception e) {
                    ex = e;
                }
                results.AddResult(new CleanUpFileResult(file, ex));
            });

            // Passing false keeps CleanUpFiles and TotalFileSize as they were scanned, even for
            // files that are now deleted.
            if(clearScanResults) ClearFiles();
            return results;
        }

        public DeletePolicyDirectoriesResult DeletePolicyDirectories() 
        {
            var results = new DeletePolicyDirectoriesResult();

            // Each directory is removed recursively. An empty or missing path is skipped but still
            // produces a result with no exception.
            CleanUpPolicies?.ForEach(policy => {
                Exception ex = null;

                try
                {
                    if(!string.IsNullOrEmpty(policy.DirectoryPathName) && System.IO.Directory.Exists(policy.DirectoryPathName))
                        Directory.Delete(policy.DirectoryPathName, true);
                }
                catch (Exception e)
                {
                    ex = e;
                }
                results.AddResult(new DeleteDirectoryResult(policy.DirectoryPathName, ex));
            });

            return results;
        }

        /// <summary>
        /// Scans and deletes in a single pass, with no policy or age filter, covering every file
        /// under the Temp folder of local application data.
        /// </summary>
        public static DirectoryCleanUpRemovalResults CleanUpAppDataTemp()
        {
            var results = new DirectoryCleanUpRemovalResults();

            DirectoryHelper
                .ScanDirectoryForFiles(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"), "*.*", (info) => true, null)
                .ForEach(file =>{
                    Exception ex = null;
                    CleanUpFile cleanUpFile = null;

                    try
                    {
                        // Built before the delete so the size is read while the file still exists.
                        // If building it throws, the result has a null file, counts as an error
                        // and is later left out of FilesWithErrors.
                        cleanUpFile = new CleanUpFile(file);
                        System.IO.File.Delete(file.FullName);
                    } catch(Exception e)
                    {
                        ex = e;
                    }
                    results.AddResult(new CleanUpFileResult(cleanUpFile, ex));
                });

            return results;
        }
    }
}
