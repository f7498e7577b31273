/*
 * Builds a software package record from one uninstall registry key. Each value is read in its own
 * try block, so a missing or oddly typed value leaves only that property at its default. Derived
 * values are computed on each read: the icon directory comes from DisplayIcon, and the install
 * date from the creation time of a chosen directory. Packages sort by Description.
 */
using Torvabex.Client.Scans.Helpers;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Torvabex.Client.Scans.Model.Software
{
    /// <summary>
    /// A generalized software package derived from inspecting the hopefully reliable uninstall keys
    /// </summary>
    [Serializable]
    public class InstallPackage : IComparable
    {
        public InstallPackage() { }

        /// <summary>
        /// ProductCode comes from the caller and no registry value overwrites it. A null key leaves
        /// every other property at its default.
        /// </summary>
        public InstallPackage( RegistryKey registryKey, string productCode )
        {
            ProductCode = productCode;
            LoadFromRegistryKey( registryKey );
        }

        public string Description { get; set; }
        public string RegistryKeyPath { get; set; }
        public string ProductCode { get; set; }
        public string UninstallString { get; set; }
        public string InstallSource { get; set; }
        public string InstallLocation { get; set; }
        public string DisplayIcon { get; set; }
        /// <summary>
        /// Path.GetDirectoryName strips the last path segment, so C:\App\app.exe,0 becomes C:\App,
        /// and the icon index goes with the file part. An empty icon or any exception gives an
        /// empty string.
        /// </summary>
        public string DisplayIconPath
        {
            get
            {
                try
                {
                    if( string.IsNullOrEmpty( DisplayIcon ) )
                    {
                        return string.Empty;
                    }
                    else
                    {
                        return Path.GetDirectoryName( DisplayIcon );
                    }
                }
                catch
                {
                    return string.Empty;
                }
            }
        }
        /// <summary>
        /// Recomputed on every read against the file system, so two reads can differ.
        /// </summary>
        public DateTime? InstallDate
        {
            get { return GetBestInstallDate(); }
        }
        public string DisplayVersion { get; set; }
        public int Version { get; set; }
        public int VersionMajor { get; set; }
        public int VersionMinor { get; set; }
        public bool IsSystemComponent { get; set; }

        public List<PackagedExe> PackagedExes { get; set; }

        public override string ToString()
        {
            return Description;
        }

        #region Methods
        private void LoadFromRegistryKey( RegistryKey key )
        {
            if( key == null )
            {
                return;
            }

            try
            {
                RegistryKeyPath = key.Name;
            }
            catch { }

            // DisplayName
            try
            {
                // A missing value becomes an empty string. A value stored as a non-string registry
                // type fails the cast, and the catch leaves Description null.
                Description = ((string)key.GetValue( "DisplayName", string.Empty )).Trim();
            }
            catch { }

            // Uninstall Key
            try
            {
                UninstallString = ((string)key.GetValue( "UninstallString", string.Empty )).Trim();
            }
            catch { }

            // Install Location
            try
            {
                string location = (string)key.GetValue( "InstallLocation", string.Empty );
                // Trims asterisks, spaces and single and double quotes from both ends, so a quoted
                // path loses its quotes. InstallSource and DisplayIcon use the same trim.
                InstallLocation = location.Trim( new char[] { '*', ' ', '\'', '"' } );
            }
            catch { }

            // Install Source
            try
            {
                InstallSource = ((string)key.GetValue( "InstallSource", string.Empty )).Trim( new char[] { '*', ' ', '\'', '"' } );
            }
            catch { }

            // Display Icon
            try
            {
                DisplayIcon = ((string)key.GetValue( "DisplayIcon", string.Empty )).Trim( new char[] { '*', ' ', '\'', '"' } );
            }
            catch { }

            // Display Version
            try
            {
                DisplayVersion = ((string)key.GetValue( "DisplayVersion", string.Empty )).Trim();
            }
            catch { }

            // Version
            try
            {
                Version = GetConvertedRegInt( key, "Version", 0 );
            }
            catch { }

            // VersionMajor
            try
            {
                VersionMajor = GetConvertedRegInt( key, "VersionMajor", 0 );
            }
            catch { }

            // VersionMinor
            try
            {
                VersionMinor = GetConvertedRegInt( key, "VersionMinor", 0 );
            }
            catch { }

            // SystemComponent
            try
            {
                // Only a DWORD of exactly 1 sets the flag. A string "1" fails the int cast and
                // leaves it false.
                IsSystemComponent = (int)key.GetValue( "SystemComponent", 0 ) == 1;
            }
            catch { }
        }

        /// <summary>
        /// Returns the value as an int whether it is stored as a string or a DWORD. A missing name
        /// makes GetValueKind throw, so the catch returns 0 rather than defaultValue. The callers
        /// pass 0, so the two agree.
        /// </summary>
        private int GetConvertedRegInt( RegistryKey key, string keyName, int defaultValue )
        {
            try
            {
                var keyValue = key.GetValue( keyName, defaultValue );
                if( key.GetValueKind( keyName ) == RegistryValueKind.String )
                {
                    // Example: the string "12" becomes 12. A non-numeric string throws
                    // FormatException and the catch returns 0.
                    return Convert.ToInt32( keyValue );
                }
                else
                {
                    // Unboxing works only for a DWORD. A QWORD or binary value throws and gives 0.
                    return (int)keyValue;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Picks the first non-empty of InstallLocation, InstallSource and DisplayIconPath, with no
        /// fallback to the next one. It returns that directory's UTC creation time, or null when
        /// all three are empty.
        /// </summary>
        private DateTime? GetBestInstallDate()
        {
            string sourcePath = null;

            if( !string.IsNullOrEmpty( InstallLocation ) )
            {
                sourcePath = InstallLocation;
            }
            else if( !string.IsNullOrEmpty( InstallSource ) )
            {
                sourcePath = InstallSource;
            }
            else if( !string.IsNullOrEmpty( DisplayIconPath ) )
            {
                sourcePath = DisplayIconPath;
            }

            try
            {
                if( !string.IsNullOrEmpty( sourcePath ) )
                {
                    // Any exception from reading the time, such as a malformed path or denied
                    // access, ends in null.
                    return Directory.GetCreationTimeUtc( sourcePath );
                }
            }
            catch( Exception ex )
            {
                // Most likely the source directory no longer exists
            }

            return null;
        }

        #endregion

        #region IComparable Implementation

        /// <summary>
        /// Orders packages by Description with culture-sensitive string.Compare, where a null
        /// Description sorts before any text. The same instance gives 0, and any other object,
        /// including null, gives -1, which puts this package first.
        /// </summary>
        public int CompareTo( object obj )
        {
            if( this == obj )
            {
                return 0;
            }
            else if( obj is InstallPackage )
            {
                return string.Compare( Description, ((InstallPackage)obj).Description );
            }
            else
            {
                return -1;
            }
        }

        #endregion
    }
}
