using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Scans.BrowserExtensions;
using Torvabex.Client.Scans.Model.Deceptors;
using Torvabex.Client.Scans.Model.Software;

namespace Torvabex.Client.Scans.Deceptors
{
    public partial class DeceptorData
    {
        //
        // FindOpenAppDeceptors() - Checks the open apps, the running browsers (BrowserExtensionScanner.GetActiveBrowsers()).
        //                          specificApp gets each running browser exe that matches a deceptor; beDeceptors gets each
        //                          extension installed for an open Chrome or Edge (this account's local application data) whose
        //                          ID is the last segment of a download link of a browser-extension deceptor.
        //
        public void FindOpenAppDeceptors(out List<DeceptorTarget> specificApp, out List<DeceptorTarget> beDeceptors)
        {
            specificApp = new List<DeceptorTarget>();
            beDeceptors = new List<DeceptorTarget>();

            var openApps = BrowserExtensionScanner.GetActiveBrowsers();
            foreach (var app in openApps)
            {
                if (string.IsNullOrEmpty(app.ExpectedInstallPath))
                {
                    continue;
                }

                var target = new DeceptorTarget(new InstalledExe(app.ExpectedInstallPath), DeceptorTargetType.DeceptorScan);
                if (!string.IsNullOrEmpty(target.LocalMD5) && FindDeceptors(target, target.Deceptors))
                {
                    target.AppEsteemSource = AppEsteemMD5;
                    specificApp.Add(target);
                }
            }

            bool chromeOpen = openApps.Exists(a => a.FileName == "chrome");
            bool edgeOpen = openApps.Exists(a => a.FileName == "msedge");
            if (!chromeOpen && !edgeOpen)
            {
                return;
            }

            var extensionDeceptors = GetExtensionDeceptors();
            var installed = BrowserExtensionScanner.GetInstalled(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            var extensions = new List<BrowserExtensionInfo>();
            if (chromeOpen)
            {
                extensions.AddRange(installed.ChromeExtensions);
            }
            if (edgeOpen)
            {
                extensions.AddRange(installed.EdgeExtensions);
            }

            foreach (var extension in extensions)
            {
                if (extension.ExtensionID != null && extensionDeceptors.TryGetValue(extension.ExtensionID, out var deceptors))
                {
                    beDeceptors.Add(new DeceptorTarget
                    {
                        LocalExe = new InstalledExe { Name = extension.Name, PrimaryFileName = extension.ExtensionID, FilePath = extension.InstallPath, FilePathName = extension.InstallPath },
                        TargetType = DeceptorTargetType.DeceptorScan,
                        Deceptors = deceptors.DeepCopy(),
                        AppEsteemSource = AppEsteemMD5
                    });
                }
            }
        }

        //
        // Browser-extension deceptors ("chrome extension" or "browser extension") keyed by the extension ID that ends their
        // download links.
        //
        private Dictionary<string, List<DsoDeceptor>> GetExtensionDeceptors()
        {
            var map = new Dictionary<string, List<DsoDeceptor>>();
            lock (_lock)
            {
                var deceptors = new List<DsoDeceptor>(_deceptorSettings?.Deceptors ?? new List<DsoDeceptor>());
                deceptors.AddRange(_localDeceptors);
                foreach (var deceptor in deceptors)
                {
                    var type = deceptor?.DeceptorType?.ToLower();
                    if ((type != "chrome extension" && type != "browser extension") || deceptor.Sources == null)
                    {
                        continue;
                    }

                    foreach (var source in deceptor.Sources)
                    {
                        foreach (var link in new[] { source?.DirectDownloadingLink, source?.DirectDownloadingLinkWildChar })
                        {
                            if (Uri.TryCreate(link, UriKind.Absolute, out var uri))
                            {
                                var id = uri.Segments.Last().TrimEnd('/');
                                if (!map.TryGetValue(id, out var list))
                                {
                                    list = new List<DsoDeceptor>();
                                    map.Add(id, list);
                                }
                                if (!list.Contains(deceptor))
                                {
                                    list.Add(deceptor);
                                }
                            }
                        }
                    }
                }
            }
            return map;
        }
    }
}
