/*
 * Keeps one directory clean-up scan per category of disposable files (Windows temp, application
 * temp, downloads, Chrome and Edge caches, thumbnail cache, temporary internet files and recycle
 * bin) and stores each one, compressed, under its own key. The constructor restores all eight
 * scans from the store, so a new manager starts with the results of the last save. DoScan rebuilds
 * every category's policies, runs each scan and then saves. DeleteCleanUpFiles removes files only
 * for the categories the caller selects, clears their policies and saves again. Totals and
 * per-category info are computed from the current scans on every read.
 */
using Torvabex.Client.Common;
using Torvabex.Client.Common.Extensions;
using Newtonsoft.Json;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.Scans.Helpers;
using Torvabex.Client.Scans.Model;
using System.Text.RegularExpressions;

namespace Torvabex.Client.Scans.FileCleanUp.Directories
{
    /// <summary>
    /// Owns the eight category scans. Restore reassigns the fields wholesale, and every public read
    /// and write goes through them.
    /// </summary>
    public class DirectoryCleanUpScanMan
    {
        /// <summary>
        /// The store is optional. When it is null, every access goes through ?., so Restore yields
        /// empty scans and Persist does nothing.
        /// </summary>
        private IDBPersist? _dbPersist;

        // scans per each category
        private DirectoryCleanUpScan _windowsTempFilesScan;
        private DirectoryCleanUpScan _applicationTempFilesScan;
        private DirectoryCleanUpScan _tempInternetFilesScan;
        private DirectoryCleanUpScan _downloadsCleanUpScan;
        private DirectoryCleanUpScan _googleCleanUpScan;
        private DirectoryCleanUpScan _edgeCleanUpScan;
        private DirectoryCleanUpScan _cachedThumbnailScan;
        /// <summary>
        /// The recycle bin scan gets its policies rebuilt per fixed drive in ScanRecyleBin, and it
        /// is left out of TotalFileCount and TotalFileSize.
        /// </summary>
        private DirectoryCleanUpScan _recycleBinScan;

        public DirectoryCleanUpScanMan(IDBPersist dbPersist)
        {
            _dbPersist = dbPersist;
            // Restore runs here so every scan field is assigned before any property or method
            // reads it. A category with no stored record starts as a new empty scan.
            Restore();
        }

        /// <summary>
        /// Computed on each read from the current scans. The recycle bin is excluded, so this can
        /// differ from the sum of all eight per-category infos.
        /// </summary>
        public int TotalFileCount { get => GetTotalFileCount(); }

        public long TotalFileSize { get => GetTotalFileSize(); }

        /// <summary>
        /// Each info property builds a new FileCleanUpInfo on every read, reflecting the scan's
        /// state at that moment.
        /// </summary>
        public FileCleanUpInfo WindowsTempCleanUpInfo { get => GetCleanUpInfo(_windowsTempFilesScan); }

        public FileCleanUpInfo ApplicationTempCleanUpInfo { get => GetCleanUpInfo(_applicationTempFilesScan); }

        public FileCleanUpInfo DownloadsCleanUpInfo { get => GetCleanUpInfo(_downloadsCleanUpScan); }

        public FileCleanUpInfo GoogleCleanUpInfo { get => GetCleanUpInfo(_googleCleanUpScan); }

        public FileCleanUpInfo EdgeCleanUpInfo { get => GetCleanUpInfo(_edgeCleanUpScan); }

        public FileCleanUpInfo CachedThumbnailCleanUpInfo { get => GetCleanUpInfo(_cachedThumbnailScan); }

        public FileCleanUpInfo TempInternetFilesCleanUpInfo { get => GetCleanUpInfo(_tempInternetFilesScan); }

        public FileCleanUpInfo RecycleBinCleanUpInfo { get => GetCleanUpInfo(_recycleBinScan); }

        /// <summary>
        /// Restore scan data from db persistence
        /// </summary>
        public void Restore()
        {
            // Each category is read from the newest string record under its key, then decompressed
            // and deserialized. A missing store, a missing record or a null result falls back to a
            // new empty scan. These keys must match the ones in Persist, or saved results are
            // never found.
            _windowsTempFilesScan = Decompress(_dbPersist?.FindMaxJSONRecordType<string>("WindowsTempFilesScan")) ?? new DirectoryCleanUpScan();
            _applicationTempFilesScan = Decompress(_dbPersist?.FindMaxJSONRecordType<string>("ApplicationTempFilesScan")) ?? new DirectoryCleanUpScan();
            _downloadsCleanUpScan = Decompress(_dbPersist?.FindMaxJSONRecordType<string>("DownloadsCleanUpFilesScan")) ?? new DirectoryCleanUpScan();
            _googleCleanUpScan = Decompress(_dbPersist?.FindMaxJSONRecordType<string>("GoogleCleanUpFilesScan")) ?? new DirectoryCleanUpScan();
            _edgeCleanUpScan = Decompress(_dbPersist?.FindMaxJSONRecordType<string>("EdgeCleanUpFilesScan")) ?? new DirectoryCleanUpScan();
            _cachedThumbnailScan = Decompress(_dbPersist?.FindMaxJSONRecordType<string>("ThumbnailCleanUpFilesScan")) ?? new DirectoryCleanUpScan();
            _tempInternetFilesScan = Decompress(_dbPersist?.FindMaxJSONRecordType<string>("TempInternetCleanUpFilesScan")) ?? new DirectoryCleanUpScan();
            // The recycle bin key is named differently from the others, but Persist writes under
            // the same name, so the pair stays consistent.
            _recycleBinScan = Decompress(_dbPersist?.FindMaxJSONRecordType<string>("RecycleBinInfo")) ?? new DirectoryCleanUpScan();
        }

        /// <summary>
        /// Do cleanup file scan depending on FCUScanParams
        /// </summary>
        /// <param name="params"></param>
        public void DoScan(FCUScanParams @params, string userAgentInstall)
        {
            var userAgentInstallArr = Regex.Split(userAgentInstall, @"\\");
            // Create and add policy to windows temp file cleanup scan
            _windowsTempFilesScan
                ?.ClearPolicies()
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
                    SearchPattern = "*",
                    OlderThan = TimeSpan.FromDays(@params.WindowsTempFileDays)
                })
                .DoCleanUpScan();

            // Application temp covers everything in the user's local Temp folder plus *.dmp crash
            // dumps in local AppData. Both policies use ApplicationTempFileDays as the age limit.
            var applicationTemp = _applicationTempFilesScan
                .ClearPolicies()
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.AppDataLocalTemp),
                    SearchPattern = "*",
                    OlderThan = TimeSpan.FromDays(@params.ApplicationTempFileDays)
                });
            applicationTemp.AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.AppDataLocal),
                    SearchPattern = "*.dmp",
                    OlderThan = TimeSpan.FromDays(@params.ApplicationTempFileDays)
                })
                .DoCleanUpScan();

            // Downloads only targets the patterns *.exe* and *.cab* in the user's Downloads
            // folder, both with the DownloadedFileDays age limit.
            var downloads = _downloadsCleanUpScan
                .ClearPolicies()
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.Downloads),
                    SearchPattern = "*.exe*",
                    OlderThan = TimeSpan.FromDays(@params.DownloadedFileDays)
                });
            downloads.AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.Downloads),
                    SearchPattern = "*.cab*",
                    OlderThan = TimeSpan.FromDays(@params.DownloadedFileDays)
                })
                .DoCleanUpScan();

            // Chrome gets six policies: the Cache, Crashpad reports and ShaderCache GPUCache
            // folders, under both the current process's profile and the named user's local
            // AppData. All six use GoogleFileDays.
            var googleChrome = _googleCleanUpScan
                .ClearPolicies()
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetKnownFolderPath(KnownFolders.Profile), @"AppData\Local\Google\Chrome\User Data\Default\Cache"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.GoogleFileDays)
                });
            // Policies keep accumulating on the same scan across these statements; DoCleanUpScan
            // only runs at the end of the chain.
            googleChrome
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetKnownFolderPath(KnownFolders.Profile), @"AppData\Local\Google\Chrome\User Data\Crashpad\reports"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.GoogleFileDays)
                })
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetKnownFolderPath(KnownFolders.Profile), @"AppData\Local\Google\Chrome\User Data\ShaderCache\GPUCache"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.GoogleFileDays)
                })
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.AppDataLocal), @"Google\Chrome\User Data\Default\Cache"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.GoogleFileDays)
                });
            googleChrome
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.AppDataLocal), @"Google\Chrome\User Data\Crashpad\reports"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.GoogleFileDays)
                })
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.AppDataLocal), @"Google\Chrome\User Data\ShaderCache\GPUCache"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.GoogleFileDays)
                })
                .DoCleanUpScan();

            // Edge mirrors the Chrome layout with the same six folders under Microsoft\Edge. Its
            // age limit also comes from GoogleFileDays, the same setting Chrome uses.
            var edge = _edgeCleanUpScan
                .ClearPolicies()
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetKnownFolderPath(KnownFolders.Profile), @"AppData\Local\Microsoft\Edge\User Data\Default\Cache"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.GoogleFileDays)
                });
            edge
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetKnownFolderPath(KnownFolders.Profile), @"AppData\Local\Microsoft\Edge\User Data\Crashpad\reports"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.GoogleFileDays)
                })
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetKnownFolderPath(KnownFolders.Profile), @"AppData\Local\Microsoft\Edge\User Data\ShaderCache\GPUCache"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.GoogleFileDays)
                })
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.AppDataLocal), @"Microsoft\Edge\User Data\Default\Cache"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.GoogleFileDays)
                });
            edge
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.AppDataLocal), @"Microsoft\Edge\User Data\Crashpad\reports"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.GoogleFileDays)
                })
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.AppDataLocal), @"Microsoft\Edge\User Data\ShaderCache\GPUCache"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.GoogleFileDays)
                })
                .DoCleanUpScan();

            // The thumbnail cache targets *.db* files in the Explorer folder of both profiles,
            // with ThumbnailCacheDays as the age limit.
            var thumbnailCache = _cachedThumbnailScan
                .ClearPolicies()
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetKnownFolderPath(KnownFolders.Profile), @"AppData\Local\Microsoft\Windows\Explorer"),
                    SearchPattern = "*.db*",
                    OlderThan = TimeSpan.FromDays(@params.ThumbnailCacheDays)
                });
            thumbnailCache.AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.AppDataLocal), @"Microsoft\Windows\Explorer"),
                    SearchPattern = "*.db*",
                    OlderThan = TimeSpan.FromDays(@params.ThumbnailCacheDays)
                })
                .DoCleanUpScan();

            // Temporary internet files cover both the Temporary Internet Files and INetCache
            // folders, for the current profile and for the named user: four policies in all.
            var tempInternetFiles = _tempInternetFilesScan
                .ClearPolicies()
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetKnownFolderPath(KnownFolders.Profile), @"AppData\Local\Microsoft\Windows\Temporary Internet Files"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.TemporaryInternetFileDays)
                });
            tempInternetFiles
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetKnownFolderPath(KnownFolders.Profile), @"AppData\Local\Microsoft\Windows\INetCache"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.TemporaryInternetFileDays)
                });
            tempInternetFiles.AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.AppDataLocal), @"Microsoft\Windows\Temporary Internet Files"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.TemporaryInternetFileDays)
                });
            tempInternetFiles
                .AddPolicy(new DirectoryCleanUpPolicy
                {
                    DirectoryPathName = Path.Combine(DirectoryHelper.GetFolderPathForUser(userAgentInstallArr[1], KnownFoldersByName.AppDataLocal), @"Microsoft\Windows\INetCache"),
                    SearchPattern = "*.*",
                    OlderThan = TimeSpan.FromDays(@params.TemporaryInternetFileDays)
                })
                .DoCleanUpScan();

            // The recycle bin scan needs the full account name, not the split-off part, because
            // that name is resolved to a SID.
            ScanRecyleBin(userAgentInstall);

            // Saving happens only after all scans finish. An exception in any earlier step, such
            // as an unmappable account in ScanRecyleBin, skips Persist and leaves the previously
            // stored results in place.
            Persist();
        }

        private void ScanRecyleBin(string userAgentInstall)
        {
            // Resolves the account name to its SID string, in the form "S-1-5-21-...", which names
            // the per-user folder inside each drive's $Recycle.Bin. Translate throws if the name
            // cannot be mapped to an account.
            var sid = ((System.Security.Principal.SecurityIdentifier)new System.Security.Principal.NTAccount(userAgentInstall).Translate(typeof(System.Security.Principal.SecurityIdentifier))).ToString();
            // An empty SID string stops the whole scan here, before the recycle bin policies are
            // cleared or rebuilt.
            if (string.IsNullOrEmpty(sid))
            {
                throw new Exception("DirectoryCleanUpScanMan::DoScan() - An error occurred when getting the user SID.");
            }

            // detect all Recycle bins on all local drives.
            _recycleBinScan
                .ClearPolicies();
            // Only fixed drives get a policy, so removable and network drives are never scanned.
            // With fixed drives C: and D:, the policies point at C:\$Recycle.Bin\<sid> and
            // D:\$Recycle.Bin\<sid>.
            foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Fixed)
                {
                    // drive.Name already ends with a backslash, as in "C:\", so appending
                    // $Recycle.Bin directly gives "C:\$Recycle.Bin" before Combine adds the SID.
                    // OlderThan is TimeSpan.MaxValue here rather than a configured day count.
                    _recycleBinScan.AddPolicy(new DirectoryCleanUpPolicy
                    {
                        DirectoryPathName = Path.Combine(drive.Name + @"$Recycle.Bin", sid),
                        SearchPattern = "*.*",
                        OlderThan = TimeSpan.MaxValue
                    });
                }
            }
            _recycleBinScan
                .DoCleanUpScan();
        }

        /// <summary>
        /// Get file scan details
        /// </summary>
        /// <returns>DirectoryCleanUpScanDetails</returns>
        public DirectoryCleanUpScanDetails GetFileScanDetails()
        {
            // Totals come from the properties, so they exclude the recycle bin, even though
            // RecycleFilesCleanUpInfo is included in the details. A null category field yields
            // null for that entry.
            return new DirectoryCleanUpScanDetails
            {
                TotalFileCount = TotalFileCount,
                TotalFileSize = TotalFileSize,
                WindowsTempCleanUpInfo = _windowsTempFilesScan?.DeepCopy(),
                ApplicationTempCleanUpInfo = _applicationTempFilesScan?.DeepCopy(),
                DownloadsCleanUpInfo = _downloadsCleanUpScan?.DeepCopy(),
                GoogleCleanUpInfo = _googleCleanUpScan?.DeepCopy(),
                EdgeCleanUpInfo = _edgeCleanUpScan?.DeepCopy(),
                CachedThumbnailCleanUpInfo = _cachedThumbnailScan?.DeepCopy(),
                TempInternetFilesCleanUpInfo = _tempInternetFilesScan?.DeepCopy(),
                RecycleFilesCleanUpInfo = _recycleBinScan?.DeepCopy()
            };
        }

        /// <summary>
        /// Remove clean up files from FileCleanUpScan categories depending on selected cleanup options
        /// </summary>
        /// <param name="params"></param>
        public DirectoryCleanUpRemovalDetails DeleteCleanUpFiles(FileScanCleanUpParams @params)
        {
            // Results stay null for categories that were not selected, and those categories keep
            // their scan data and policies.
            DirectoryCleanUpRemovalDetails directoryCleanUpRemovalDetails = new DirectoryCleanUpRemovalDetails();

            if (@params.CleanUpWindowsTemp)
            {
                // The scan performs the deletion with its argument set to true. Its policies are
                // then cleared, so later reads show no policies for this category until the next
                // DoScan.
                directoryCleanUpRemovalDetails.WindowsTempCleanUpResults = _windowsTempFilesScan
                    ?.DeleteCleanUpFiles(true);
                _windowsTempFilesScan?.ClearPolicies();
            }

            if (@params.CleanUpApplicationTemp)
            {
                directoryCleanUpRemovalDetails.ApplicationTempCleanUpResults = _applicationTempFilesScan
                    ?.DeleteCleanUpFiles(true);
                _applicationTempFilesScan?.ClearPolicies();
            }

            if (@params.CleanUpDownloads)
            {
                directoryCleanUpRemovalDetails.DownloadsCleanUpResults = _downloadsCleanUpScan
                    ?.DeleteCleanUpFiles(true);
                _downloadsCleanUpScan?.ClearPolicies();
            }

            if (@params.CleanUpGoogleFiles)
            {
                directoryCleanUpRemovalDetails.GoogleCleanUpResults = _googleCleanUpScan
                    ?.DeleteCleanUpFiles(true);
                _googleCleanUpScan?.ClearPolicies();
            }

            if (@params.CleanUpEdgeFiles)
            {
                directoryCleanUpRemovalDetails.EdgeCleanUpResults = _edgeCleanUpScan
                    ?.DeleteCleanUpFiles(true);
                _edgeCleanUpScan?.ClearPolicies();
            }

            if (@params.CleanUpCachedThumbnails)
            {
                directoryCleanUpRemovalDetails.CachedThumbnailCleanUpResults = _cachedThumbnailScan
                    ?.DeleteCleanUpFiles(true);
                _cachedThumbnailScan?.ClearPolicies();
            }

            if (@params.CleanUpTempInternetFiles)
            {
                directoryCleanUpRemovalDetails.TempInternetFilesCleanUpResults = _tempInternetFilesScan
                    ?.DeleteCleanUpFiles(true);
                _tempInternetFilesScan?.ClearPolicies();
            }

            if (@params.EmptyRecycleBin)
            {
                directoryCleanUpRemovalDetails.RecycleBinCleanUpResults = _recycleBinScan
                    ?.DeleteCleanUpFiles(true);
                _recycleBinScan?.ClearPolicies();
            }

            // Totals and the error summary are computed only after every selected category has
            // run. Persist then saves all eight scans, including the unselected ones.
            directoryCleanUpRemovalDetails.CalculateTotals();
            directoryCleanUpRemovalDetails.CalculateErrorSummary();
            Persist();
            return directoryCleanUpRemovalDetails;
        }

        /// <summary>
        /// Persist to database
        /// </summary>
        public void Persist()
        {
            // For each key, the old records are purged before the new compressed record is stored,
            // so the record just written is not removed. This key list must stay in step with
            // Restore.
            _dbPersist?.PurgeJSONRecords<DirectoryCleanUpScan>("WindowsTempFilesScan");
            _dbPersist?.StoreJSONRecord(Compress(_windowsTempFilesScan), "WindowsTempFilesScan");

            _dbPersist?.PurgeJSONRecords<DirectoryCleanUpScan>("ApplicationTempFilesScan");
            _dbPersist?.StoreJSONRecord(Compress(_applicationTempFilesScan), "ApplicationTempFilesScan");

            _dbPersist?.PurgeJSONRecords<DirectoryCleanUpScan>("DownloadsCleanUpFilesScan");
            _dbPersist?.StoreJSONRecord(Compress(_downloadsCleanUpScan), "DownloadsCleanUpFilesScan");

            _dbPersist?.PurgeJSONRecords<DirectoryCleanUpScan>("GoogleCleanUpFilesScan");
            _dbPersist?.StoreJSONRecord(Compress(_googleCleanUpScan), "GoogleCleanUpFilesScan");

            _dbPersist?.PurgeJSONRecords<DirectoryCleanUpScan>("EdgeCleanUpFilesScan");
            _dbPersist?.StoreJSONRecord(Compress(_edgeCleanUpScan), "EdgeCleanUpFilesScan");

            _dbPersist?.PurgeJSONRecords<DirectoryCleanUpScan>("ThumbnailCleanUpFilesScan");
            _dbPersist?.StoreJSONRecord(Compress(_cachedThumbnailScan), "ThumbnailCleanUpFilesScan");

            _dbPersist?.PurgeJSONRecords<DirectoryCleanUpScan>("TempInternetCleanUpFilesScan");
            _dbPersist?.StoreJSONRecord(Compress(_tempInternetFilesScan), "TempInternetCleanUpFilesScan");

            _dbPersist?.PurgeJSONRecords<DirectoryCleanUpScan>("RecycleBinInfo");
            _dbPersist?.StoreJSONRecord(Compress(_recycleBinScan), "RecycleBinInfo");
        }

        /// <summary>
        /// Serializes the value to JSON with Newtonsoft, then passes the text through the Compress
        /// string extension. Decompress reverses both steps, so the two methods must keep using the
        /// same extension pair.
        /// </summary>
        public string? Compress<T>(T scan)
        {
            var serializedScan = JsonConvert.SerializeObject(scan);
            return serializedScan == null ? null : serializedScan.Compress();
        }

        public DirectoryCleanUpScan? Decompress(string? compressedScan)
        {
            // A null input short-circuits to null, which Restore turns into a new empty scan.
            // Otherwise the text is decompressed and then deserialized as a DirectoryCleanUpScan.
            return compressedScan == null ? null : JsonConvert.DeserializeObject<DirectoryCleanUpScan?>(compressedScan?.Decompress());
        }

        private int GetTotalFileCount()
        {
            // Sums NumberCleanUpFiles over seven categories, every one except the recycle bin,
            // with a null scan counting as 0.
            return (_windowsTempFilesScan?.NumberCleanUpFiles ?? 0) +
                (_applicationTempFilesScan?.NumberCleanUpFiles ?? 0) +
                (_downloadsCleanUpScan?.NumberCleanUpFiles ?? 0) +
                (_googleCleanUpScan?.NumberCleanUpFiles ?? 0) +
                (_edgeCleanUpScan?.NumberCleanUpFiles ?? 0) +
                (_cachedThumbnailScan?.NumberCleanUpFiles ?? 0) +
                (_tempInternetFilesScan?.NumberCleanUpFiles ?? 0);
        }

        private long GetTotalFileSize()
        {
            // Covers the same seven categories as the file count, summing TotalFileSize as a long
            // with null scans counting as 0.
            return (_windowsTempFilesScan?.TotalFileSize ?? 0) +
                (_applicationTempFilesScan?.TotalFileSize ?? 0) +
                (_downloadsCleanUpScan?.TotalFileSize ?? 0) +
                (_googleCleanUpScan?.TotalFileSize ?? 0) +
                (_edgeCleanUpScan?.TotalFileSize ?? 0) +
                (_cachedThumbnailScan?.TotalFileSize ?? 0) +
                (_tempInternetFilesScan?.TotalFileSize ?? 0);
        }

        private FileCleanUpInfo? GetCleanUpInfo(DirectoryCleanUpScan? scan)
        {
            // Never returns null despite the nullable return type: a null scan gives an info with
            // zero count, zero size and an empty policy list.
            FileCleanUpInfo info = new FileCleanUpInfo
            {
                NumberCleanUpFiles = scan?.NumberCleanUpFiles ?? 0,
                TotalFileSize = scan?.TotalFileSize ?? 0,
                Policies = new List<IDirectoryCleanUpPolicy>()
            };

            // Each policy is copied into a new DirectoryCleanUpPolicy with the same path, pattern
            // and age. Changing the returned list or its entries therefore does not alter the
            // scan's own policies.
            scan?.CleanUpPolicies.ForEach(policy => info.Policies.Add(new DirectoryCleanUpPolicy
            {
                DirectoryPathName = policy.DirectoryPathName,
                OlderThan = policy.OlderThan,
                SearchPattern = policy.SearchPattern
            }));
            return info;
        }

    }
}
