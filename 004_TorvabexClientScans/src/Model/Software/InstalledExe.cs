using Torvabex.Client.Scans.Helpers;
using System;
using System.Collections.Generic;
using System.IO;

namespace Torvabex.Client.Scans.Model.Software
{
    /// <summary>
    /// The stuff for the UI in a nut shell
    /// </summary>
    public class InstalledExe
    {
        public InstalledExe()
        {
            ResourceFiles = new List<ResourceFile>();
        }

        /// <summary>
        /// Initialize runs first and builds no list, so ResourceFiles is set after it, which leaves
        /// the list empty.
        /// </summary>
        public InstalledExe( string filePathName, string primaryFileName = null )
        {
            Initialize( filePathName, primaryFileName );
            ResourceFiles = new List<ResourceFile>();
        }

        public string Name { get; set; }                 // Name of the exe
        public string PrimaryFileName { get; set; }      // For ex. if the exe is "uploaded.exe" the primary file name might be Chrome.exe"
        public string ProviderName { get; set; }         // the "product name", A UI friendly name. Also the setup.exe/uninstallkey
        public string FilePath { get; set; }             // File Path to the main exe (not "name.exe")
        public string FilePathName { get; set; }         // File path to the exe File
        public ExtendedFileInfo FileInfo { get; set; }

        /// <summary>
        /// Any last minute Resource Files (like ISP logos)
        /// </summary>
        public List<ResourceFile> ResourceFiles { get; set; }

        /// <summary>
        /// Fills in the names and path derived from filePathName. When primaryFileName is null,
        /// PrimaryFileName falls back to the exe's own file name.
        /// </summary>
        public void Initialize( string filePathName, string primaryFileName )
        {
            FilePathName = filePathName;
            FilePath = Path.GetDirectoryName( FilePathName );
            Name = Path.GetFileName( FilePathName );
            if( primaryFileName != null )
            {
                PrimaryFileName = primaryFileName;
            }
            else
            {
                PrimaryFileName = Name;
            }
            try
            {
                // FileInfo is cleared first, so a failed lookup leaves it null instead of holding
                // data from an earlier call.
                FileInfo = null;
                FileInfo = ExtendedFileInfo.GetFileInfo( filePathName );
            }
            catch( Exception ex )
            {
                // for files we can't get info for, ex: firefox.exe, legacy exes
            }
        }
    }
}
