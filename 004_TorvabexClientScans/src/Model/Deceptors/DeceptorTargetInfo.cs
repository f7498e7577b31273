/*
 * Identifies an executable by path, name, MD5 and certificate thumbprint. The exe constructor
 * stores the file and hashes it at once. Path and name getters give lowercase values, the
 * upper-case getters give uppercase hash values, and all of them return empty when their source is
 * null.
 */
using System;
using Torvabex.Client.Scans.Deceptors;
using Torvabex.Client.Scans.Model.Software;

namespace Torvabex.Client.Scans.Model.Deceptors
{
    public class DeceptorTargetInfo
    {
        #region Constructors

        public DeceptorTargetInfo() { }

        public DeceptorTargetInfo( InstalledExe exe )
        {
            LocalExe = exe;
            UpdateHashData();
        }

        #endregion


        #region Properties

        public InstalledExe LocalExe { get; set; }
        /// <summary>
        /// Returns an empty string when LocalExe is null, so UpdateHashData's IsNullOrEmpty test
        /// skips hashing in that case.
        /// </summary>
        public string LocalFilePathName => LocalExe?.FilePathName.ToLower()??string.Empty;
        public string LocalFileName => LocalExe?.PrimaryFileName.ToLower()??string.Empty;

        public string LocalMD5 { get; set; }

        public string LocalThumbprint { get; set; }

        public string LOCALMD5 => LocalMD5?.ToUpper()??string.Empty;
        public string LocalTHUMBPRINT => LocalThumbprint?.ToUpper()??string.Empty;

		#endregion

		#region Methods

		/// <summary>
		/// Sets both hashes in lowercase from the file at LocalFilePathName and leaves them
		/// unchanged when there is no path. An exception keeps whatever was assigned before it, so
		/// a failed thumbprint still leaves a fresh MD5.
		/// </summary>
		protected void UpdateHashData()
        {
            try
            {
                if( !String.IsNullOrEmpty( LocalFilePathName ) )
                {
                    LocalMD5 = Hashes.GetProcessHashMD5String( LocalFilePathName ).ToLower();
                    LocalThumbprint = Hashes.GetProcessCertThumbprint( LocalFilePathName ).ToLower();
                }
            }
            catch( Exception e )
            {
            }
        }
        #endregion
    }
}
