/*
 * Report of one cleanup run: what the directory cleanup removed, the hibernation file size, the
 * parameters used, timing, and system drive readings from before and after.
 */
using Torvabex.Client.Scans.FileCleanUp.Directories;
using Torvabex.Client.Scans.Helpers;
using Torvabex.Client.Scans.Model;
using Newtonsoft.Json;
using System;

namespace Torvabex.Client.Scans.FileCleanUp
{
    public class FileCleanUpRemovalResults
    {
        public FileCleanUpRemovalResults()
        {
			// MinValue marks a result whose cleanup time was never set.
			CleanUpDate = DateTime.MinValue;

			DirectoryCleanUp = new DirectoryCleanUpRemovalDetails();
			CleanUpParams = new FileScanCleanUpParams();
			ScanInfo = new ScanInfo(ScanReason.Undefined, DateTime.Now, DateTime.Now);
		}

		public long HibernationFileSize { get; set; }

		/// <summary>
		/// Example: 500 bytes from directories plus a 200-byte hibernation file gives 700; a null
		/// DirectoryCleanUp counts as 0.
		/// </summary>
		public long TotalCleanUpSize => (DirectoryCleanUp?.TotalCleanUpSize ?? 0) + HibernationFileSize;

		public DateTime CleanUpDate { get; set; }

        public DirectoryCleanUpRemovalDetails DirectoryCleanUp { get; set; }

        public Exception Error { get; set; }

        public FileScanCleanUpParams CleanUpParams { get; set; }

        public ScanInfo ScanInfo { get; set; }

        public int ProductId { get; set; }

	    public IDriveInfo PreCleanUpDriveInfo { get; set; }

		public IDriveInfo PostCleanUpDriveInfo { get; set; }
	}
}
