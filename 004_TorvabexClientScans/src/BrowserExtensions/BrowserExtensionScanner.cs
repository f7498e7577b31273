/*
 * Gathers Chrome and Edge extension inventories from a user's local application data folder and
 * from the machine's policy force-install lists, and reports which browser processes are running.
 * GetInstalled walks each extension ID folder and its version subfolders, reading manifest.json,
 * and locale messages when needed, for name and description. It then appends the registry entries
 * to the same per-browser lists. A failure inside one extension folder or registry read becomes
 * placeholder text or a shorter list instead of ending the scan. The scanner keeps no state, and
 * all its members are static.
 */
using Microsoft.Win32;

using Newtonsoft.Json.Linq;

using System.Diagnostics;
using System.Reflection;

using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Scans.Model;

namespace Torvabex.Client.Scans.BrowserExtensions {

  /// <summary>
  /// Pairs one extension, identified by ID and browser, with its gathered details and a deceptor
  /// settings record.
  /// </summary>
  public class DeceptorExtensionScanItem {
    public string ExtensionID { get; set; }
    public BrowserExtensionType BrowserExtensionType { get; set; }
    public BrowserExtensionInfo ExtensionInfo { get; set; }
    public Cloud.DeceptorSettings.DsoDeceptor DeceptorInfo { get; set; }
  }

  /// <summary>
  /// Result of GetInstalled; the constructor creates both lists so the count properties work on a
  /// fresh instance, and each list holds disk entries followed by policy entries.
  /// </summary>
  public class BrowserExtensionScan {
    public BrowserExtensionScan() {
      ChromeExtensions = new List<BrowserExtensionInfo>();
      EdgeExtensions = new List<BrowserExtensionInfo>();
    }

    public int ChromeExtensionCnt => ChromeExtensions.Count;
    public int EdgeExtensionCnt => EdgeExtensions.Count;

    public List<BrowserExtensionInfo> ChromeExtensions { get; set; }

    public List<BrowserExtensionInfo> EdgeExtensions { get; set; }

  }

  public class BrowserExtensionScanner {
    /// <summary>
    /// Both sub paths are lowercase and cover only the Default profile folder; GetExtensionType
    /// depends on the lowercase form because it lowercases its input before matching.
    /// </summary>
    public static string ChromeExtensionsSubPath => @"google\chrome\user data\default\extensions";
    public static string EdgeExtensionsSubPath => @"microsoft\edge\user data\default\extensions";

    public static BrowserExtensionScan GetInstalled(string userLocalApplicationDataPath) {
      try {
        var chromeExtensionsPath = System.IO.Path.Combine(userLocalApplicationDataPath, ChromeExtensionsSubPath);
        var edgeExtensionsPath = System.IO.Path.Combine(userLocalApplicationDataPath, EdgeExtensionsSubPath);
        var scan = new BrowserExtensionScan();
        var invalidProfiles = new List<string>();

        if (Directory.Exists(chromeExtensionsPath)) {
          var dirs = Directory.GetDirectories(chromeExtensionsPath);
          foreach (var dir in dirs) {
            scan.ChromeExtensions.AddRange(GetBrowserExtensionInfo(dir, BrowserExtensionType.Chrome));
          }
        }

        if (Directory.Exists(edgeExtensionsPath)) {
          var dirs = Directory.GetDirectories(edgeExtensionsPath);
          foreach (var dir in dirs) {
            scan.EdgeExtensions.AddRange(GetBrowserExtensionInfo(dir, BrowserExtensionType.Edge));
          }
        }

        // Policy entries are appended without a duplicate check, so an extension that is both
        // installed and force-listed appears twice, once with version details and once without.
        GetChromeForcedInstalls().ForEach(info => scan.ChromeExtensions.Add(info));
        GetEdgeForcedInstalls().ForEach(info => scan.EdgeExtensions.Add(info));

        return scan;
      } catch (Exception ) {
        throw;
      }
    }

    /// <summary>
    /// Returns one entry per browser that has at least one process running under its configured
    /// process name, so an empty list means none of them are running.
    /// </summary>
    public static List<OpenAppInfo> GetActiveBrowsers() {
      try {
        List<OpenAppInfo> scan = new();
        foreach (Browsers browser in Enum.GetValues(typeof(Browsers))) {
          // The process name comes from the BrowserInfo attribute on the enum member; members
          // whose process name is empty are skipped.
          var info = typeof(Browsers).GetField(browser.ToString()).GetCustomAttribute<BrowserInfo>();
          if (!String.IsNullOrEmpty(info.ProcessName)) {
            var processes = Process.GetProcessesByName(info.ProcessName);
            if (processes.Length > 0) {
              // The expected install path is taken from the first matching process only, while the
              // instance count covers all of them.
              var browserInfo = new OpenAppInfo {
                FileName = info.ProcessName,
                ExpectedInstallPath = processes?.FirstOrDefault()?.MainModule?.FileName,
                NumberRunningInstances = processes.Length
              };

              scan.Add(browserInfo);
            }
          }
        }

        return scan;
      } catch {
        throw;
      }
    }

    /// <summary>
    /// Treats the folder name as the extension ID and each subfolder as one installed version,
    /// giving one entry per version; if anything throws, the entries built so far are returned.
    /// </summary>
    private static List<BrowserExtensionInfo> GetBrowserExtensionInfo(string path, BrowserExtensionType browser) {
      var scan = new List<BrowserExtensionInfo>();
      try {
        var id = new DirectoryInfo(path).Name;

        var profiles = Directory.GetDirectories(path);
        foreach (var profile in profiles) {
          // Example: folder abc containing 1.2.0_0 yields ID abc and version 1.2.0_0; the install
          // date is that version folder's creation time, and the install path is the ID folder,
          // not the version folder.
          var info = new BrowserExtensionInfo() {
            BrowserType = browser,
            ExtensionID = id,
            Version = new DirectoryInfo(profile).Name,
            InstallDateUtc = Directory.GetCreationTimeUtc(profile),
            InstallPath = path
          };

          // Line breaks are stripped and whitespace trimmed so multi-line manifest text becomes
          // one line.
          info.Name = GetBrowserExtensionValue(profile, "name").Replace("\r\n", "").Trim();
          info.Description = GetBrowserExtensionValue(profile, "description").Replace("\r\n", "").Trim();
          scan.Add(info);
        }
      } catch (Exception ) {
      }

      return scan;
    }

    /// <summary>
    /// Reads one top-level manifest property: a missing manifest gives '&lt;manifest not
    /// found&gt;', an empty value '&lt;not in manifest&gt;', an absent property an empty string,
    /// and any read or parse error '&lt;error&gt;'.
    /// </summary>
    private static string GetBrowserExtensionValue(string dir, string propertyName) {
      try {
        var path = dir + "//manifest.json";
        if (!File.Exists(path)) {
          return "<manifest not found>";
        }

        var json = JObject.Parse(File.ReadAllText(path));
        JToken token;
        if (json.TryGetValue(propertyName, out token)) {
          var val = token.Value<string>();
          if (string.IsNullOrEmpty(val)) {
            return "<not in manifest>";
          }

          if (val.Contains("__MSG_")) {
            return GetValueFromLocalization(dir, json, val);
          } else

            return val;
        }

        return "";
      } catch (Exception ) {
        return "<error>";
      }
    }

    /// <summary>
    /// Looks the placeholder up in messages.json of the manifest's default locale, returning
    /// '&lt;not localized&gt;' when no key matches and '&lt;error_localization&gt;' on failures.
    /// </summary>
    private static string GetValueFromLocalization(string dir, JObject jo, string propertyName) {
      try {
        JToken locale_token;
        // Without default_locale the token is null and interpolates as empty, so the path points
        // directly under _locales and usually yields '<localization not found>'.
        jo.TryGetValue("default_locale", out locale_token);
        var path = $"{dir}//_locales/{locale_token}/messages.json";
        if (!File.Exists(path)) {
          return "<localization not found>";
        }

        var json = JObject.Parse(File.ReadAllText(path));
        // Example: __MSG_appName__ loses its six-character prefix and its trailing underscores,
        // becoming appName.
        propertyName = propertyName.Substring("__MSG_".Length).TrimEnd('_');
        JToken token;
        // Tries the exact key first, then its lowercase form, so appName also matches an entry
        // stored as appname.
        if (json.TryGetValue(propertyName, out token) || json.TryGetValue(propertyName.ToLower(), out token)) {
          return token.Value<string>("message");
        }

        return "<not localized>";
      } catch (Exception ) {
        return "<error_localization>";
      }
    }

    /// <summary>
    /// Obtains the Browser Extension Type based on the path of the browser extension manifest
    /// </summary>
    public static BrowserExtensionType GetExtensionType(string directoryPath) {
      // Unknown is returned for empty input and for paths that do not exist on disk.
      if (String.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath)) {
        return BrowserExtensionType.Unknown;
      }

      // Lowercasing makes the match case-insensitive; the path must use backslashes to match the
      // sub paths.
      directoryPath = directoryPath.ToLower();

      if (directoryPath.Contains(ChromeExtensionsSubPath)) {
        return BrowserExtensionType.Chrome;
      }

      if (directoryPath.Contains(EdgeExtensionsSubPath)) {
        return BrowserExtensionType.Edge;
      }

      return BrowserExtensionType.Unknown;
    }

    /// <summary>
    /// Reads Edge's machine policy force-install list. The list is created before the try, so
    /// values read before any exception are still returned, and a missing key gives an empty list.
    /// </summary>
    public static List<BrowserExtensionInfo> GetEdgeForcedInstalls() {
      var extensions = new List<BrowserExtensionInfo>();
      try {
        // The base key follows the OS bitness; the policy key is not redirected.
        var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        var fi =
            Environment.Is64BitOperatingSystem
              ? "Software\\Policies\\Microsoft\\Edge\\ExtensionInstallForcelist"
              : "Software\\Policies\\Microsoft\\Edge\\ExtensionInstallForcelist";
        var rkItems = rk.OpenSubKey(fi, true);
        if (rkItems is null) {
          return extensions;
        }

        var valueNames = rkItems.GetValueNames();
        foreach (var valueName in valueNames) {
          // Only value names that parse as integers are read; other values under the key are
          // ignored.
          if (!int.TryParse(valueName, out var validation)) {
            continue;
          }

          // A value that is not a string gives a null extension ID.
          var extensionId = rkItems.GetValue(valueName) as string;
          if (!string.IsNullOrEmpty(valueName)) {
            // These entries carry no version, install path or install date; Name records the key
            // path plus value name, for example ...ExtensionInstallForcelist\1 for value 1.
            BrowserExtensionInfo info = new BrowserExtensionInfo() {
              BrowserType = BrowserExtensionType.Edge,
              ExtensionID = extensionId,
              Description = "Edge Forced Install",
              Name = fi + "\\" + valueName
            };
            extensions.Add(info);
          }
        }
      } catch (Exception ) {
      }

      return extensions;
    }

    /// <summary>
    /// Takes the same steps as GetEdgeForcedInstalls, but reads Chrome's policy key and labels its
    /// entries as Chrome.
    /// </summary>
    public static List<BrowserExtensionInfo> GetChromeForcedInstalls() {
      var extensions = new List<BrowserExtensionInfo>();

      try {

        var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        var fi =
            Environment.Is64BitOperatingSystem
              ? "Software\\Policies\\Google\\Chrome\\ExtensionInstallForcelist"
              : "Software\\Policies\\Google\\Chrome\\ExtensionInstallForcelist";
        var rkItems = rk.OpenSubKey(fi, true);
        if (rkItems is null) {
          return extensions;
        }

        var valueNames = rkItems.GetValueNames();
        foreach (var valueName in valueNames) {
          if (!int.TryParse(valueName, out var validation)) {
            continue;
          }

          var extensionId = rkItems.GetValue(valueName) as string;
          if (!string.IsNullOrEmpty(valueName)) {
            BrowserExtensionInfo info = new BrowserExtensionInfo() {
              BrowserType = BrowserExtensionType.Chrome,
              ExtensionID = extensionId,
              Description = "Chrome Forced Install",
              Name = fi + "\\" + valueName
            };
            extensions.Add(info);
          }
        }
      } catch (Exception ) {
      }

      return extensions;
    }
  }
}
