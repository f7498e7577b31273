/*
 * Software scan record for storage: machine identifiers, lists of installed exes and install
 * packages, drive info and scan timing. The two counts are computed from the lists on each read
 * and give 0 for a null list, so they follow whatever list is assigned.
 */
using Torvabex.Client.Scans.Helpers;

using System;
using System.Collections.Generic;

namespace Torvabex.Client.Scans.Model.Software
{
    public class SoftwareScanDocument
    {
        public int ProductId { get; set; }
        public string UUID { get; set; }
        public string MachineId { get; set; }
        public Guid? RegistrationKey { get; set; }

        /// <summary>
        /// Static, so callers get the collection and document type names without an instance. Both
        /// are fixed strings.
        /// </summary>
        public static string GetCollectionName()
        {
            return "Scans";
        }

        public static string GetDocTypeName()
        {
            return "SoftwareScan";
        }

        public int NumberInstalledExes
        {
            get
            {
                if( InstalledExes == null )
                {
                    return 0;
                }
                else
                {
                    return InstalledExes.Count;
                }
            }
        }

        public int NumberInstalledPackages
        {
            get
            {
                if( InstalledSoftwarePacakges == null )
                {
                    return 0;
                }
                else
                {
                    return InstalledSoftwarePacakges.Count;
                }
            }
        }

        public List<InstalledExe> InstalledExes { get; set; }
        public List<InstallPackage> InstalledSoftwarePacakges { get; set; }

        public string SoftwareScanType { get; set; }

        public List<DriveInfo> DriveInfo { get; set; }

        public ScanInfo ScanInfo { get; set; }
    }
}
