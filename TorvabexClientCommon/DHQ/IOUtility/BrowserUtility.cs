using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace Torvabex.Client.Common.DHQ.IOUtility
{
    /// <summary>
    /// Launches a browser with a URL. Installed browsers are found under the registry's "App Paths"; legacy Edge opens
    /// through its microsoft-edge: protocol, and None/Unknown through the shell's default handler.
    /// </summary>
    public static class BrowserUtility
    {
        private const string AppPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";

        public static OpenBrowserResult LaunchBrowser(Browsers browser, string url, string args)
        {
            try
            {
                ProcessStartInfo start;
                switch (browser)
                {
                    case Browsers.Edge:
                        start = new ProcessStartInfo($"microsoft-edge:{url}") { UseShellExecute = true };
                        break;
                    case Browsers.None:
                    case Browsers.Unknown:
                    case Browsers.UNKNOWN:
                        start = new ProcessStartInfo(url) { UseShellExecute = true };
                        break;
                    default:
                        string path = GetBrowserPath(browser);
                        if (string.IsNullOrEmpty(path))
                        {
                            return new OpenBrowserResult(OpenBrowserResultCode.Failed, browser);
                        }

                        // Switches such as --new-window are Chromium's; Internet Explorer gets only the URL.
                        string switches = browser == Browsers.IE || string.IsNullOrEmpty(args) ? string.Empty : args + " ";
                        start = new ProcessStartInfo(path, $"{switches}\"{url}\"") { UseShellExecute = false };
                        break;
                }

                using Process process = Process.Start(start);
                return new OpenBrowserResult(OpenBrowserResultCode.Success, browser);
            }
            catch (Exception ex)
            {
                return new OpenBrowserResult(OpenBrowserResultCode.Exception, browser, ex);
            }
        }

        /// <summary>The browser's executable from App Paths (machine, then user); null when it is not installed.</summary>
        public static string GetBrowserPath(Browsers browser)
        {
            string processName = typeof(Browsers).GetField(browser.ToString())?.GetCustomAttribute<BrowserInfo>()?.ProcessName;
            if (string.IsNullOrEmpty(processName))
            {
                return null;
            }

            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using RegistryKey key = root.OpenSubKey(AppPathsKey + processName + ".exe");
                string path = (key?.GetValue(null) as string)?.Trim('"');
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }
    }
}
