/*
 * Reads a file's version resource fields and its file system times into a plain object.
 * GetFileInfo is the only method that fills it, and all three times are UTC.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Torvabex.Client.Scans.Model.Software
{
    public class ExtendedFileInfo
    {
        public string Name { get; set; }
        public string FileDescription { get; set; }
        public string FileVersion { get; set; }
        public string ProductName { get; set; }
        public string CompanyName { get; set; }
        public string ProductVersion { get; set; }
        public string Copyright { get; set; }
        public long Size { get; set; }
        public DateTime DateModified { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime LastAccessed { get; set; }

        /// <summary>
        /// Throws when the file is missing or the path is invalid, because
        /// FileVersionInfo.GetVersionInfo and FileInfo.Length both fail in that case.
        /// InstalledExe.Initialize catches this and leaves FileInfo null.
        /// </summary>
        public static ExtendedFileInfo GetFileInfo( string filePathName )
        {
            ExtendedFileInfo fileInfo = new ExtendedFileInfo();
            FileInfo fi = new FileInfo( filePathName );
            var fvi = FileVersionInfo.GetVersionInfo( filePathName );
            // Name gets the full path that was passed in, not only the file name.
            fileInfo.Name = filePathName;
            fileInfo.FileDescription = fvi.FileDescription;
            fileInfo.FileVersion = $"{fvi.FileMajorPart}.{fvi.FileMinorPart}.{fvi.FileBuildPart}.{fvi.FilePrivatePart}";
            fileInfo.ProductName = fvi.ProductName;
            fileInfo.ProductVersion = $"{fvi.ProductMajorPart}.{fvi.ProductMinorPart}.{fvi.ProductBuildPart}.{fvi.ProductPrivatePart}";
            fileInfo.CompanyName = fvi.CompanyName;
            fileInfo.Copyright = fvi.LegalCopyright;
            fileInfo.Size = fi.Length;
            fileInfo.DateModified = fi.LastWriteTimeUtc;
            fileInfo.DateCreated = fi.CreationTimeUtc;
            fileInfo.LastAccessed = fi.LastAccessTimeUtc;

            return fileInfo;
        }
    }
}
