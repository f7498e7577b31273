// Stands in for Minimatch.Options of the Minimatch NuGet package (not served here), with the members callers set.
namespace Torvabex.Client.Scans.Helpers
{
    /// <summary>Options of <see cref="Minimatcher"/>.</summary>
    public class Options
    {
        /// <summary>Backslashes in the pattern and the input are path separators (DotNet.Glob reads both '/' and '\' so).</summary>
        public bool AllowWindowsPaths { get; set; }

        /// <summary>Letters match regardless of case.</summary>
        public bool NoCase { get; set; }
    }
}
