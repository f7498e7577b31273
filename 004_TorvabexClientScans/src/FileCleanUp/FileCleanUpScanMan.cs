/*
 * Coordinates disk cleanup. A scan measures the cleanable files in each category and, on
 * non-laptops with hibernation enabled, the hibernation file; a delete step removes the chosen
 * categories and, on non-laptops, calls Hibernation.SetHibernation(false). An ExclusiveBarrier
 * keeps scan and delete from overlapping. Each step ends in UpdateScanDocument, which rebuilds a
 * snapshot document from the current directory scan and hibernation file, and readers get a deep
 * copy of that snapshot. The hibernation file info is stored as a JSON record and reloaded on
 * construction, so its size survives restarts.
 */
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Threading;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.Scans.Model;
using System;
using System.IO;
using Torvabex.Client.Scans.FileCleanUp.Directories;
using Newtonsoft.Json;
using Torvabex.Client.Scans.Helpers;

namespace Torvabex.Client.Scans.FileCleanUp 
{ 
	public class FileCleanUpScanMan
	{
		/// <summary>
		/// Shared by DoCleanUpScan and DeleteCleanUpFiles; Acquire returning false means the other
		/// holder is still running.
		/// </summary>
		private ExclusiveBarrier _scanBarrier = new ExclusiveBarrier();

		private IDBPersist _dbPersist = null;

		private MachineIntelligence _machineIntelligence = null;

        /// <summary>
        /// Replaced as a whole after a scan finishes, so readers outside the barrier see either the
        /// previous scan or the new one.
        /// </summary>
        private volatile DirectoryCleanUpScanMan _directoryCleanUp = null;

        private CleanUpFile _hibernationFile = null;

        private volatile FileCleanUpScanDocument _fileCleanUpScanDocument = null;

		public FileCleanUpScanMan(IDBPersist dbPersist, MachineIntelligence machineIntelligence)
		{
			_dbPersist = dbPersist;
			_machineIntelligence = machineIntelligence;

            Init();
		}

        public FileCleanUpScanDocument FileCleanUpScanDocument
        {
            get
            {
                // Read once into a local so a concurrent swap can't change the reference between
                // the null check and the copy. The copy keeps callers from altering the shared
                // snapshot.
                var refDoc = _fileCleanUpScanDocument;
                return refDoc?.DeepCopy();
            }
        }

        public bool IsLaptop => _machineIntelligence?.ManufacturerData?.IsLaptop ?? false;

		private void Init()
		{
            // Must be set before UpdateScanDocument, which reads it without a null check.
            _directoryCleanUp = new DirectoryCleanUpScanMan(_dbPersist);
            _hibernationFile = _dbPersist?.FindMaxJSONRecordType<CleanUpFile>("HibernationFileInfo") ?? new CleanUpFile();
            UpdateScanDocument();
        }

        public FileCleanUpScanDocument DoCleanUpScan(FCUScanParams @params, string userAgentInstall)
        {
            bool acquired = false;
            try
            {
                // A busy barrier makes this return null instead of waiting or throwing.
                if ((acquired = _scanBarrier.Acquire()) == false)
                {
                    return null;
                }

                // The scan runs on a fresh instance that is published only when DoScan returns, so
                // the previous results stay visible until then.
                var scanMan = new DirectoryCleanUpScanMan(_dbPersist);
                scanMan.DoScan(@params ?? new FCUScanParams(), userAgentInstall);
                _directoryCleanUp = scanMan;


                if (IsLaptop == false && Hibernation.IsEnabled == true)
                {
                    try
                    {
                        // If reading the file fails, the previous hibernation info is kept.
                        _hibernationFile = new CleanUpFile(new FileInfo(Hibernation.HibernationFilePathName));
                    }
                    catch
                    {

                    }
                }
                _hibernationFile = _hibernationFile ?? new CleanUpFile();
				// Purging before storing leaves only the latest hibernation record.
				_dbPersist?.PurgeJSONRecords<CleanUpFile>("HibernationFileInfo");
				_dbPersist?.StoreJSONRecord<CleanUpFile>(_hibernationFile, "HibernationFileInfo", null);

                UpdateScanDocument();


                return FileCleanUpScanDocument;
            }
            finally
            {
                if (acquired) _scanBarrier.Release();
            }
        }

        public DirectoryCleanUpScanDetails GetFileScanDetails()
        {
            var fileDetails = _directoryCleanUp.GetFileScanDetails();
            fileDetails.HibernationFileSize = _hibernationFile?.Length ?? 0;
            return fileDetails;
        }

		private void UpdateScanDocument()
		{
			// Example: 120 files totalling 3,000 bytes plus a 1,000-byte hibernation file give 121
			// files and 4,000 bytes; a zero length adds nothing.
			long hibernationFileLength = _hibernationFile?.Length ?? 0;
			int hibernationFiles = hibernationFileLength > 0 ? 1 : 0;

            FileCleanUpScanDocument doc = new()
            {
				TotalFileCount = _directoryCleanUp.TotalFileCount + hibernationFiles,
				TotalCleanUpSize = _directoryCleanUp.TotalFileSize + hibernationFileLength,
                WindowsTempFiles = _directoryCleanUp.WindowsTempCleanUpInfo,
                ApplicationTempFiles = _directoryCleanUp.ApplicationTempCleanUpInfo,
                DownloadedFiles = _directoryCleanUp.DownloadsCleanUpInfo,
                GoogleFiles = _directoryCleanUp.GoogleCleanUpInfo,
                EdgeFiles = _directoryCleanUp.EdgeCleanUpInfo,
                Thumbnails = _directoryCleanUp.CachedThumbnailCleanUpInfo,
                TemporaryInternetFiles = _directoryCleanUp.TempInternetFilesCleanUpInfo,
                RecycleBin = _directoryCleanUp.RecycleBinCleanUpInfo,
                IsLaptop = IsLaptop,
                HibernationFileSize = hibernationFileLength
            };
            _fileCleanUpScanDocument = doc;
        }

		public FileCleanUpRemovalResults DeleteCleanUpFiles(FileScanCleanUpParams @params)
		{
			bool acquired = false;
			try
			{
				// Apps are closed before the barrier is taken, so this runs even if the call then
				// throws because a scan holds the barrier. A null @params throws here.
				if (@params.CloseOpenApps == true && @params.AppsToClose != null)
				{
					FileCleanUpHelper.CloseOpenApps(@params.AppsToClose);
				}

				if ((acquired = _scanBarrier.Acquire()) == false)
				{
					throw new InvalidOperationException("FileCleanUpScanMan::DeleteCleanU pFiles() - Cannot delete clean up files. A scan is already in progress.");
				}

				if (_fileCleanUpScanDocument == null)
				{
					throw new InvalidOperationException("FileCleanUpScanMan::DeleteCleanUpFiles() - Cannot delete clean up files. No scan data is available.");
				}

				// Readings taken before and after the deletion let callers compare free space on
				// the system drive.
				var preDriveInfo = Torvabex.Client.Scans.Model.DriveInfo.GetSystemDriveInfo();
				FileCleanUpRemovalResults cleanUpResult = new()
				{
					CleanUpParams = @params,
					PreCleanUpDriveInfo = preDriveInfo,
					DirectoryCleanUp = _directoryCleanUp?.DeleteCleanUpFiles(@params)
				};

				cleanUpResult.ScanInfo.StartTime = DateTime.UtcNow;

				// Take control of the Hibernation file
				if (this.IsLaptop == false && Hibernation.SetHibernation(false))
                {
                    // This really just caches the amount of memory that was being used
                    cleanUpResult.HibernationFileSize = _hibernationFile.Length;
                }

				var postDriveInfo = Torvabex.Client.Scans.Model.DriveInfo.GetSystemDriveInfo();
				cleanUpResult.PostCleanUpDriveInfo = postDriveInfo;
				cleanUpResult.CleanUpDate = cleanUpResult.ScanInfo.StopTime = DateTime.UtcNow;
				cleanUpResult.ScanInfo.Duration = cleanUpResult.ScanInfo.StopTime - cleanUpResult.ScanInfo.StartTime;

				// Reset the CleanUpFile instance...
				_hibernationFile = new CleanUpFile();

				// Update the scan document with the result cleanup throw in the hibernation file as well
				UpdateScanDocument();
				
				return cleanUpResult;
			}
			finally
			{
				if (acquired) _scanBarrier.Release();
			}
		}
	}
}
