// Stands in for Minimatch.Minimatcher of the Minimatch NuGet package (not served here): the glob is matched by DotNet.Glob.
using DotNet.Globbing;

namespace Torvabex.Client.Scans.Helpers
{
    /// <summary>Matches paths against a glob such as <c>C:\Program Files\Foo\**\*.exe</c>.</summary>
    public class Minimatcher
    {
        private readonly Glob _glob;

        public Minimatcher(string pattern, Options options = null)
        {
            var globOptions = new GlobOptions();
            globOptions.Evaluation.CaseInsensitive = options?.NoCase ?? false;
            _glob = Glob.Parse(pattern, globOptions);
        }

        public bool IsMatch(string input)
        {
            return _glob.IsMatch(input);
        }
    }
}
