namespace Torvabex.Client.Scans.Model
{
    /// <summary>
    /// A running application matched by process name, with the path where its exe is expected to be
    /// installed.
    /// </summary>
    public class OpenAppInfo
    {
        /// <summary>
        /// The process name as reported by System.Diagnostics.Process
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The expected/guessed path where the main exe is located. Determined by running the associated
        /// installer (ie: the Acrobat installer is Acrobat.exe, the associated exe is AcroRd32.exe, the expected install path is determined by Acrobat.exe
        /// </summary>
        public string ExpectedInstallPath { get; set; }

        /// <summary>
        /// As discerned by System.Diagnostics.Process.Get(processName).Count
        /// </summary>
        public int NumberRunningInstances { get; set; }
    }
}
