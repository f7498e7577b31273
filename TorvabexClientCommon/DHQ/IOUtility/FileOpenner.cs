namespace Torvabex.Client.Common.DHQ.IOUtility
{
    /// <summary>Opens a URL in the preferred browser, falling back to Edge, then Chrome, then the shell's default browser.</summary>
    public class FileOpenner
    {
        private static readonly Browsers[] Fallbacks = { Browsers.EDGE_CHROMIUM, Browsers.CHROME, Browsers.None };

        public OpenBrowserResult OpenBrowserUsingFallbackRules(string url, Browsers preferred = Browsers.None, string args = null)
        {
            OpenBrowserResult result = null;
            foreach (Browsers browser in new[] { preferred }.Concat(Fallbacks).Distinct())
            {
                result = BrowserUtility.LaunchBrowser(browser, url, args);
                if (result.Code == OpenBrowserResultCode.Success)
                {
                    break;
                }
            }

            return result;
        }
    }
}
