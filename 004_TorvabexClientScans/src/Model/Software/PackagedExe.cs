using System.Collections.Generic;
using System.IO;

namespace Torvabex.Client.Scans.Model.Software
{
    /// <summary>
    /// A simplified model of an EXE that is packaged in an installer
    /// </summary>
    public class PackagedExe
    {
        public PackagedExe()
        {
            ResourceFiles = new List<ResourceFile>();
        }

        public PackagedExe( InstallPackage packageOwner, string filePathName )
        {
            SetFilePathName( filePathName );
            PackageInstalledWith = packageOwner;
            ResourceFiles = new List<ResourceFile>();
        }

        /// <summary>
        /// Derives FilePath and Name from the full path, for example "C:\App\a.exe" gives "C:\App"
        /// and "a.exe".
        /// </summary>
        public void SetFilePathName( string filePathName )
        {
            FilePathName = filePathName;
            FilePath = Path.GetDirectoryName( FilePathName );
            Name = Path.GetFileName( FilePathName );
        }

        public string Name { get; set; }                 // Name of the exe
        public string FilePath { get; set; }             // File Path to the main exe (not "name.exe")
        public string FilePathName { get; set; }         // File path to the exe File

        /// <summary>
        /// Refers back to the owning package, so serializing this object can cycle back through the
        /// package's PackagedExes list.
        /// </summary>
        public InstallPackage PackageInstalledWith { get; set; }

        public List<ResourceFile> ResourceFiles { get; set; }
    }
}
