namespace Torvabex.Client.Scans.Model
{
    /// <summary>
    /// An open app together with its JIT reference data.
    /// </summary>
    public class OpenAppJitInfo : OpenAppInfo
    {
        /// <summary>
        /// The JIT reference information related to the open app
        /// </summary>
        public JitSoftware JitInfo { get; set; }

    }
}
