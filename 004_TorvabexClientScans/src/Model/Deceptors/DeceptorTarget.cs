using System.Collections.Generic;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Scans.BrowserExtensions;
using Torvabex.Client.Scans.Model.Software;

namespace Torvabex.Client.Scans.Model.Deceptors
{
    public class DeceptorTarget : DeceptorTargetInfo
    {
        #region Constructors

        public DeceptorTarget()
        {
            this.Deceptors = new List<DsoDeceptor>();
        }

        public DeceptorTarget( InstalledExe exe, DeceptorTargetType targetType )
            : base( exe )
        {
            TargetType = targetType;
            this.Deceptors = new List<DsoDeceptor>();
            UpdateHashData();
        }

		/// <summary>
		/// This version is to catch the AppEsteem types for remediation
		/// </summary>
        public DeceptorTarget( InstalledExe exe, DeceptorTargetType targetType, string appEsteemHashSource )
            : this( exe, targetType )
        {
            AppEsteemSource = appEsteemHashSource;
        }

		#endregion

		#region Properties

		public DeceptorTargetType TargetType { get; set; }
        public string TargetTypeName => TargetType.ToString();
        public List<DsoDeceptor> Deceptors { get; set; }

	    /// <summary>
	    /// Determines if the LocalEXE, Thumbprint, FileName, Hash all match the click status, not just the sentinelDb entries
	    /// </summary>
	    public bool ExtendedMatch { get; set; }

        public string AppEsteemSource { get; internal set; }

        /// <summary>
        /// Creation time (UTC) of the exe as read by the software scan; DateTime.MinValue when unknown.
        /// </summary>
        public DateTime FileCreationDateTime => LocalExe?.FileInfo?.DateCreated ?? DateTime.MinValue;

		#endregion


		public void AddDeceptor( DsoDeceptor deceptor )
        {
            this.Deceptors.Add( deceptor );
        }

        #region ToString()

        public override string ToString()
        {
            return $"DeceptorTarget: {LocalFilePathName??"unknown"} " +
                   $"{{ LocalMD5: {LocalMD5??"none"} LocalThumbprint {LocalThumbprint??"none"} }}";
        }

        #endregion

    }
}
