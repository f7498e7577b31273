/*
 * Runs four kinds of software scan (package, quick, full and extended) and keeps the latest
 * executable list from each. It merges the executable lists into one combined result and saves
 * everything through a database persistence interface. Each Start method sets its bit in
 * ActiveScans and gathers data through SoftwareScanUtility. It then swaps in a freshly built
 * SoftwareScanResults under _lock, rebuilds the combined set, persists, and clears its bit. The
 * public readers take _lock before touching the fields. Restore loads the last saved record back
 * into the existing result objects. SoftwareScanResults indexes executables both by lower-cased
 * file path and by lower-cased name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.Scans.Helpers;
using Torvabex.Client.Scans.Model;
using Torvabex.Client.Scans.Model.Software;

namespace Torvabex.Client.Scans.Software
{
	public class SoftwareScanMan : MessageLogSource
	{
		/// <summary>
		/// These fields are replaced wholesale rather than edited in place; _lock guards the swaps
		/// and the reads.
		/// </summary>
		private volatile SoftwareScanResults _quickScanResults;
		private volatile SoftwareScanResults _fullScanResults;
		private volatile SoftwareScanResults _extendedScanResults;
		private volatile SoftwareScanResults _combinedScanResults;
		private volatile List<InstallPackage> _installedSoftwarePackages;
		private object _lock = new object();
		private IDBPersist _db;

        /// <summary>
        /// Bit flags, one per running scan type; IsScanning is true while any bit is set.
        /// </summary>
        private volatile SoftwareScanTypes _activeScans;
        private Action<SoftwareScanStatus> _completionAction;

        #region Init

        /// <summary>
        /// Init fills every result slot, so CombineScanData and Persist can read InstalledExes
        /// without null checks.
        /// </summary>
        public SoftwareScanMan(IDBPersist dbPersist, IMessageLog log) : base(log)
        {
            _db = dbPersist;
            Init();
        }

        #endregion

        #region Properties

        public bool IsScanning
        {
            get { return ActiveScans != SoftwareScanTypes.NoScans; }
        }

        public SoftwareScanTypes ActiveScans
        {
            get { return _activeScans; }
            private set { _activeScans = value; }
        }

        public DateTime LastScanStartTime { get; private set; }

        public ScanReason                       LastScanReason                          {get; private set;}
        /// <summary>
        /// Yields null when the combined results or their list are null; otherwise it returns
        /// DeepCopy of the combined list, taken under _lock.
        /// </summary>
        public List<InstalledExe>               InstalledExes                           { get { lock (_lock) { return _combinedScanResults?.InstalledExes?.DeepCopy(); } } } //Combined
        public List<InstallPackage>             InstalledSoftwarePackages               { get { lock (_lock) { return _installedSoftwarePackages?.DeepCopy(); } } }
        /// <summary>
        /// True when any of the four result sets or the package list has at least one item. A
        /// comparison against a null Count is false in C#, so a missing list counts as empty.
        /// </summary>
        public bool                             HasScanData                             { get { lock (_lock) { return _quickScanResults?.InstalledExes?.Count > 0 || _fullScanResults?.InstalledExes?.Count > 0 || _extendedScanResults?.InstalledExes?.Count > 0 || _combinedScanResults?.InstalledExes?.Count > 0 || _installedSoftwarePackages?.Count > 0; } } }

		#endregion

		#region Object Methods

		/// <summary>
		/// Resets every result set and the package list to empty ones. ActiveScans,
		/// LastScanStartTime and LastScanReason keep their values.
		/// </summary>
		public void Init()
        {
            _quickScanResults = new SoftwareScanResults(SoftwareScanTypes.SoftwareQuickScan);
            _fullScanResults = new SoftwareScanResults(SoftwareScanTypes.SoftwareFullScan);
            _extendedScanResults = new SoftwareScanResults(SoftwareScanTypes.SoftwareExtendedScan);
            _combinedScanResults = new SoftwareScanResults(SoftwareScanTypes.SoftwareCombinedScan);
            _installedSoftwarePackages = new List<InstallPackage>();
        }

        /// <summary>
        /// InstalledExes receives the _combinedScanResults object itself, while InstallPackages
        /// goes through the property and so gets its DeepCopy. The property locks _lock again on
        /// the same thread, which is fine because C# monitors are reentrant.
        /// </summary>
        public Model.Software.SoftwareScan GetSoftwareScan()
        {
            lock (_lock)
            {
                var scan = new Model.Software.SoftwareScan()
                              {
                                  InstalledExes         = _combinedScanResults,
                                  InstallPackages       = this.InstalledSoftwarePackages,
                                  LastScanReason        = this.LastScanReason,
                                  LastScanStartTime     = this.LastScanStartTime
                              };

                return scan;
            }
        }

        /// <summary>
        /// NoScans returns null and AllSoftwareScans maps to the combined results. Any other value,
        /// such as SoftwarePackageScan or a combination of flags, falls out of the switch and
        /// returns null.
        /// </summary>
        public SoftwareScanResults GetSoftwareScanResults(SoftwareScanTypes type)
		{
			lock (_lock)
			{
				switch (type)
				{
					case SoftwareScanTypes.NoScans:

						return null;

					case SoftwareScanTypes.AllSoftwareScans:

						return _combinedScanResults.DeepCopy();

					case SoftwareScanTypes.SoftwareQuickScan:

						return _quickScanResults.DeepCopy();

					case SoftwareScanTypes.SoftwareFullScan:

						return _fullScanResults.DeepCopy();

					case SoftwareScanTypes.SoftwareExtendedScan:

						return _extendedScanResults.DeepCopy();
				}
			}

			return null;
		}

		/// <summary>
		/// Each async wrapper runs the matching synchronous scan on the thread pool. The
		/// already-running check happens inside, so a duplicate start completes as soon as it has
		/// logged its warning.
		/// </summary>
		public async Task StartSoftwarePackageScanAsync(ScanReason reason)
		{
			await Task.Run(() => StartSoftwarePackageScan(reason));
		}

		public async Task StartSoftwareQuickScanAsync(ScanReason reason, List<string> locations, CancellationToken? cancelToken)
		{
			await Task.Run(() => StartSoftwareQuickScan(reason, locations, cancelToken));
		}

		public async Task StartSoftwareFullScanAsync(ScanReason reason, List<string> locations, CancellationToken? cancelToken)
        {
            await Task.Run(() => StartSoftwareFullScan(reason, locations, cancelToken));
        }

        public async Task StartSoftwareExtendedScanAsync(ScanReason reason, CancellationToken? cancelToken)
        {
            await Task.Run(() => StartSoftwareExtendedScan(reason, cancelToken));
        }

        /// <summary>
        /// The package scan takes no cancellation token. It always persists, then reports
        /// completion with wasCancelled false.
        /// </summary>
        public void StartSoftwarePackageScan(ScanReason reason)
		{

			if (IsScanActive(SoftwareScanTypes.SoftwarePackageScan))
			{
				LogMessage(LogMessageType.Warning, "SoftwareScanMan::DoSoftwarePackageScan - A package scan is already in progress and will not be restarted.");
				return;
			}

			LogMessage(LogMessageType.Info, "SoftwareScanMan - Software package scan is starting...");

			var scanStart = DateTime.UtcNow;

			SoftwareScanStarted(SoftwareScanTypes.SoftwarePackageScan);

			// Persist below stores the whole record, so the saved executable lists are written
			// again along with the new packages.
			var packages = SoftwareScanUtility.GetInstalledSoftwarePackages();
			_installedSoftwarePackages = packages;

			Persist();
			SoftwareScanCompleted(SoftwareScanTypes.SoftwarePackageScan, scanStart, DateTime.UtcNow, reason, false);
		}

		public void StartSoftwareQuickScan(ScanReason reason, List<string> locations, CancellationToken? cancelToken)
        {
            if (IsScanActive(SoftwareScanTypes.SoftwareQuickScan))
            {
                LogMessage(LogMessageType.Warning, "SoftwareScanMan::DoSoftwareQuickScan - A scan is already in progress and will not be restarted.");
                return;
            }

            LogMessage(LogMessageType.Info, "SoftwareScanMan - Software quick scan is starting...");

            var scanStart = DateTime.UtcNow;

            SoftwareScanStarted(SoftwareScanTypes.SoftwareQuickScan);

			// Package install folders that pass SoftwareScanUtility.IsExcludedDirectory are
			// appended to the caller's locations list, which is changed in place. The scan then
			// runs with blacklist exclusion off, so those folders are included.
			InstalledSoftwarePackages?.ForEach(package =>
			{
				if (!string.IsNullOrEmpty(package.InstallLocation) && SoftwareScanUtility.IsExcludedDirectory(package.InstallLocation))
				{
					locations.Add(package.InstallLocation);
				}
			});

			var exes = SoftwareScanUtility.GetInstalledExecutablesFromDirectories(locations, excludeBlacklistedDirectories: false, cancelToken);
            // Cancellation is read only after the scan returns, and a null token counts as not
            // cancelled. A cancelled scan keeps the previous quick results and saved data, but
            // still clears its active bit.
            var wasCancelled = cancelToken?.IsCancellationRequested ?? false;

            if (!wasCancelled)
            {
                // The new results are built outside the lock and then swapped in, so readers
                // holding _lock never see a half-built map.
                var results = new SoftwareScanResults(SoftwareScanTypes.SoftwareQuickScan);
                results.UpdateSoftwareMappings(exes);
                lock (_lock)
                {
                    _quickScanResults = results;
                    // Combining and persisting inside the same lock keeps the combined set and the
                    // stored record in step with the new results.
                    CombineScanData();
                    this.Persist();
                }
            }
            SoftwareScanCompleted(SoftwareScanTypes.SoftwareQuickScan, scanStart, DateTime.UtcNow, reason, wasCancelled);
        }

        /// <summary>
        /// ignoreLocations goes to the system-drive scan, with blacklist exclusion switched on.
        /// </summary>
        public void StartSoftwareFullScan(ScanReason reason, List<string> ignoreLocations, CancellationToken? cancelToken)
        {
            if (IsScanActive(SoftwareScanTypes.SoftwareFullScan))
            {
                LogMessage(LogMessageType.Warning, "SoftwareScanMan::DoSoftwareFullScan - A scan is already in progress and will not be restarted.");
                return;
            }

            LogMessage(LogMessageType.Info, "SoftwareScanMan - Software full scan is starting...");

            var scanStart = DateTime.UtcNow;

            SoftwareScanStarted(SoftwareScanTypes.SoftwareFullScan);

            var exes = SoftwareScanUtility.ScanSystemDrive(ignoreLocations, excludeBlacklistedDirectories: true, cancelToken);
            var wasCancelled = cancelToken?.IsCancellationRequested ?? false;

            if (!wasCancelled)
            {
                var results = new SoftwareScanResults(SoftwareScanTypes.SoftwareFullScan);
                results.UpdateSoftwareMappings(exes);
                lock (_lock)
                {
                    _fullScanResults = results;
                    CombineScanData();
                    this.Persist();
                }
            }
            SoftwareScanCompleted(SoftwareScanTypes.SoftwareFullScan, scanStart, DateTime.UtcNow, reason, wasCancelled);
        }

        public void StartSoftwareExtendedScan(ScanReason reason, CancellationToken? cancelToken)
        {
            if (IsScanActive(SoftwareScanTypes.SoftwareExtendedScan))
            {
                LogMessage(LogMessageType.Warning, "SoftwareScanMan::DoSoftwareExtendedScan - A scan is already in progress and will not be restarted.");
                return;
            }

            LogMessage(LogMessageType.Info, "SoftwareScanMan - Software extended scan is starting...");

            var scanStart = DateTime.UtcNow;

            SoftwareScanStarted(SoftwareScanTypes.SoftwareExtendedScan);

            // Scans every drive except the system drive; the result handling matches the quick and
            // full scans.
            var exes = SoftwareScanUtility.ScanNonSystemDrives(excludeBlacklistedDirectories: true, cancelToken);
            var wasCancelled = cancelToken?.IsCancellationRequested ?? false;

            if (!wasCancelled)
            {
                var results = new SoftwareScanResults(SoftwareScanTypes.SoftwareExtendedScan);
                results.UpdateSoftwareMappings(exes);
                lock (_lock)
                {
                    _extendedScanResults = results;
                    CombineScanData();
                    this.Persist();
                }
            }
            SoftwareScanCompleted(SoftwareScanTypes.SoftwareExtendedScan, scanStart, DateTime.UtcNow, reason, wasCancelled);
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Tests the bits with AND: with ActiveScans = Quick|Full and scan = Full the result is
        /// nonzero, so true. A mask of several flags returns true if any one of them is active.
        /// </summary>
        public bool IsScanActive(SoftwareScanTypes scan)
        {
            return (ActiveScans & scan) > 0;
        }

        /// <summary>
        /// Writes a single compressed record after purging the collection, so only the latest
        /// snapshot remains. The combined results are not saved; Restore rebuilds them through
        /// CombineScanData. Reset follows each database use.
        /// </summary>
        private void Persist()
        {
            lock (_lock)
            {
                var record = new CompressedRecord(
					new SoftwareScanRecord()
					{
						ExtendedScanData          = _extendedScanResults.InstalledExes,
						FullScanData              = _fullScanResults.InstalledExes,
						QuickScanData             = _quickScanResults.InstalledExes,
						InstalledSoftwarePackages = _installedSoftwarePackages,
						LastScanReason            = this.LastScanReason,
						LastScanStartTime         = this.LastScanStartTime,
					},
					SOFTWARE_SCAN_COLLECTION);

                _db.PurgeJSONRecords<CompressedRecord>(SOFTWARE_SCAN_COLLECTION);
                _db.StoreJSONRecord<CompressedRecord>(record, SOFTWARE_SCAN_COLLECTION);
                _db.Reset();
            }
        }

        public void Restore()
        {
            lock (_lock)
            {
                // A missing record gives null through ?., which leaves the current state as it is.
                // Reset runs before that check, so it happens either way.
                var record = _db.FindMaxJSONRecordType<CompressedRecord>(SOFTWARE_SCAN_COLLECTION)?.GetOriginalValue<SoftwareScanRecord>();
                _db.Reset();
                if (record == null)
                {
                    return;
                }
                this.LastScanStartTime        = record.LastScanStartTime;
                this.LastScanReason           = record.LastScanReason;
                _installedSoftwarePackages    = record.InstalledSoftwarePackages;
                // The stored lists are loaded into the existing objects through
                // UpdateSoftwareMappings, which rebuilds both maps. Each list must be non-null,
                // because UpdateSoftwareMappings calls ForEach on it.
                _quickScanResults             .UpdateSoftwareMappings(record.QuickScanData);
                _fullScanResults              .UpdateSoftwareMappings(record.FullScanData);
                _extendedScanResults          .UpdateSoftwareMappings(record.ExtendedScanData);
                this.CombineScanData();
            }
        }

        /// <summary>
        /// Returns quietly if the bit is already set. LastScanStartTime is set on every start, so
        /// when scans overlap it holds the most recent start.
        /// </summary>
        private void SoftwareScanStarted(SoftwareScanTypes scan)
        {
            string msg = null;
            lock (_lock)
            {
                if (IsScanActive(scan)) { return; }
                LastScanStartTime = DateTime.UtcNow;
                ActiveScans |= scan;
            }

            // Only the four single scan types have a message; any other value logs nothing.
            switch (scan)
            {
				case SoftwareScanTypes.SoftwarePackageScan:
					msg = "SoftwareScanMan - Software package scan has started...";
					break;
				case SoftwareScanTypes.SoftwareQuickScan:
                    msg = "SoftwareScanMan - Software quick scan has started...";
                    break;
                case SoftwareScanTypes.SoftwareFullScan:
                    msg = "SoftwareScanMan - Software full scan has started (system drive)...";
                    break;
                case SoftwareScanTypes.SoftwareExtendedScan:
                    msg = "SoftwareScanMan - Software extended scan has started (all attached, non-system drives)...";
                    break;
            }
            if (!string.IsNullOrEmpty(msg))
            {
                LogMessage(LogMessageType.Info, msg);
            }
        }

        /// <summary>
        /// Clears only this scan's bit: Quick|Full with Full cleared leaves Quick. LastScanReason
        /// is updated for cancelled scans too. The package scan has no completion message case, so
        /// it logs nothing here.
        /// </summary>
        private void SoftwareScanCompleted(SoftwareScanTypes scan, DateTime startTime, DateTime stopTime, ScanReason reason, bool wasCancelled)
        {
            string msg = null;
            lock (_lock)
            {
                ActiveScans = ActiveScans & ~scan;
                LastScanReason = reason;
            }
            switch (scan)
            {
                case SoftwareScanTypes.SoftwareQuickScan:
                    msg = wasCancelled ? "SoftwareScanMan - Software quick scan was cancelled." : "SoftwareScanMan - Software quick scan completed.";
                    break;
                case SoftwareScanTypes.SoftwareFullScan:
                    msg = wasCancelled ? "SoftwareScanMan - Software full scan was cancelled." : "SoftwareScanMan - Software full scan completed.";
                    break;
                case SoftwareScanTypes.SoftwareExtendedScan:
                    msg = wasCancelled ? "SoftwareScanMan - Software extended scan was cancelled." : "SoftwareScanMan - Software extended scan completed.";
                    break;
            }
            if (!string.IsNullOrEmpty(msg))
            {
                var type = wasCancelled ? LogMessageType.Warning : LogMessageType.Info;
                LogMessage(type, msg);
            }
        }

        private bool ComparePathsWithoutRoot(string path1, string path2)
        {
            var root = Path.GetPathRoot(path1);
            if (!string.IsNullOrEmpty(root))
            {
                path1 = path1?.Substring(root.Length);
            }
            root = Path.GetPathRoot(path2);
            if (!string.IsNullOrEmpty(root))
            {
                path2 = path2?.Substring(root.Length);
            }
            return path1.ToLower() == path2.ToLower();
        }

        /// <summary>
        /// Strips the root and tries the rest of the path under every drive name, returning true on
        /// the first file found. For example, "D:\Apps\x.exe" is tried as "C:\Apps\x.exe",
        /// "D:\Apps\x.exe" and so on. For a relative path the root is empty, so the whole path is
        /// appended to each drive name.
        /// </summary>
        public static bool ExpectedFilePathExists(string expectedInstallPath)
        {
            if (string.IsNullOrEmpty(expectedInstallPath))
            {
                return false;
            }
            var pathSansRoot = expectedInstallPath.Substring(Path.GetPathRoot(expectedInstallPath).Length);
            foreach (var drive in System.IO.DriveInfo.GetDrives())
            {
                if (File.Exists(drive.Name + pathSansRoot))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Concatenates the quick, full and extended lists in that order, with capacity preset to
        /// their total. For a file found by several scans, the path map keeps the quick-scan entry,
        /// while InstalledExes and the name map keep every duplicate.
        /// </summary>
        private void CombineScanData()
        {
            var exes = new List<InstalledExe>(_quickScanResults.InstalledExes.Count + _fullScanResults.InstalledExes.Count + _extendedScanResults.InstalledExes.Count);
            exes.AddRange(_quickScanResults.InstalledExes);
            exes.AddRange(_fullScanResults.InstalledExes);
            exes.AddRange(_extendedScanResults.InstalledExes);

            _combinedScanResults.UpdateSoftwareMappings(exes);
        }

		#endregion

		#region Constants

		/// <summary>
		/// Collection name under which Persist purges and stores the record and from which Restore
		/// reads it.
		/// </summary>
		private static string SOFTWARE_SCAN_COLLECTION = "SoftwareScanMan_ScanData";

		#endregion
	}


	/// <summary>
	/// Scan output for one scan type: the executable list plus two lookup maps that
	/// UpdateSoftwareMappings rebuilds together.
	/// </summary>
	public class SoftwareScanResults
    {
        public SoftwareScanResults(SoftwareScanTypes scanType)
        {
            this.SoftwareScanType = scanType;
            this.InstalledExes = new List<InstalledExe>();
            this.MapInstalledExes = new Dictionary<string, List<InstalledExe>>();
            this.MapInstalledExesByFilePathName = new Dictionary<string, InstalledExe>();
        }

        public SoftwareScanTypes SoftwareScanType { get; set; }
        public List<string> ScanLocations { get; set; }
        public List<InstalledExe> InstalledExes { get; set; }
        public Dictionary<string, List<InstalledExe>> MapInstalledExes { get; set; }
        public Dictionary<String, InstalledExe> MapInstalledExesByFilePathName { get; set; }


        /// <summary>
        /// The key is lower-cased, so the lookup ignores case; the method returns null when the key
        /// is absent, and a null argument throws.
        /// </summary>
        public InstalledExe GetInstalledExe(String filePathNameName)
        {
            filePathNameName = filePathNameName.ToLower();
            InstalledExe exe = null;
            this.MapInstalledExesByFilePathName.TryGetValue(filePathNameName, out exe);

            return exe;
        }

        /// <summary>
        /// New maps are built first and then all three members are assigned, replacing the old
        /// ones. The path map keeps the first exe per lower-cased path; "C:\A\tool.exe" and
        /// "c:\a\TOOL.exe" give one path entry, but two entries under "tool.exe". A null
        /// FilePathName or Name throws.
        /// </summary>
        public void UpdateSoftwareMappings(List<InstalledExe> exes)
        {
            var map                 = new Dictionary<string, List<InstalledExe>>();
            var mapByFilePathName   = new Dictionary<string, InstalledExe>();
            exes.ForEach(exe =>
                               {
                                   InstalledExe found;
                                   if (!mapByFilePathName.TryGetValue(exe.FilePathName.ToLower(), out found))
                                   {
                                       mapByFilePathName.Add(exe.FilePathName.ToLower(), exe);
                                   }

                                   List<InstalledExe> list;
                                   if (!map.TryGetValue(exe.Name.ToLower(), out list))
                                   {
                                       list = new List<InstalledExe>();
                                       map.Add(exe.Name.ToLower(), list);
                                   }

                                   list.Add(exe);
                               });

            this.InstalledExes               = exes;
            this.MapInstalledExes            = map;
            this.MapInstalledExesByFilePathName = mapByFilePathName;
        }

        /// <summary>
        /// Finds the first list entry whose path matches exactly (case-sensitive) and removes it
        /// from the list and from the path map under its lower-cased key. It then drops the
        /// name-map entry, and removes the whole name key once its list is empty. Returns whether a
        /// match was found.
        /// </summary>
        public bool UnMapInstalledExe(InstalledExe exe)
        {
            if (exe == null)
            {
                throw new ArgumentNullException("SoftwareScanResults::UnMapOptimizedExe(exe) - exe is required and cannot be null.");
            }

            var found = this.InstalledExes.Find(e => e.FilePathName == exe.FilePathName);
            if (found != null)
            {
                var exeFilePathNameKey = exe.FilePathName.ToLower();
                this.InstalledExes.Remove(found);
                this.MapInstalledExesByFilePathName.Remove(exeFilePathNameKey);

                List<InstalledExe> list;
                // MapInstalledExes is keyed by lower-case name.
                var exeNameKey = found.Name.ToLower();
                if (this.MapInstalledExes.TryGetValue(exeNameKey, out list))
                {
                    var entry = list.Find(e => e.FilePathName == found.FilePathName);
                    if (entry != null)
                    {
                        list.Remove(entry);
                        if (list.Count == 0)
                        {
                            this.MapInstalledExes.Remove(exeNameKey);
                        }
                    }
                }
            }

            return found != null;
        }
	}

    /// <summary>
    /// Status values for a scan: success flag, availability of quick and full results, and any
    /// error.
    /// </summary>
    public class SoftwareScanStatus
    {
        public bool       Succeded            {get; set;}
        public bool	      QuickScanAvailable  {get; set;}
        public bool       FullScanAvailable   {get; set;}
        public Exception  Error               {get; set;}
    }


    /// <summary>
    /// Shape stored by Persist and read by Restore. The three executable lists start empty, while
    /// the package list stays null unless it is assigned.
    /// </summary>
    public class SoftwareScanRecord
    {
        public SoftwareScanRecord()
        {
            this.QuickScanData = new List<InstalledExe>();
            this.FullScanData = new List<InstalledExe>();
            this.ExtendedScanData = new List<InstalledExe>();
        }
        public DateTime LastScanStartTime { get; set; }
        public ScanReason LastScanReason { get; set; }
        public List<InstalledExe> QuickScanData { get; set; }
        public List<InstalledExe> FullScanData { get; set; }
        public List<InstalledExe> ExtendedScanData { get; set; }
        public List<InstallPackage> InstalledSoftwarePackages { get; set; }
    }

    /// <summary>
    /// Serializable count of installed packages.
    /// </summary>
    [Serializable]
	public class SoftwarePackageScanResultsSummary
	{
		public int InstalledPackageCnt { get; set; }
	}
}
