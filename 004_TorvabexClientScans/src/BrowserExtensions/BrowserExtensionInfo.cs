/*
 * Holds what the scanner gathers for one browser extension entry, either a version folder on disk
 * or a policy force-install value; Unknown is the browser type's zero value and default.
 */
using System.Reflection;

using Torvabex.Client.Common;

namespace Torvabex.Client.Scans.BrowserExtensions {

  [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
  public enum BrowserExtensionType
  {
    Unknown,
    Chrome,
    Edge
  }

  public class BrowserExtensionInfo {
    public BrowserExtensionType BrowserType { get; set; }
    public string ExtensionID { get; set; }
    public string Version { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public DateTime InstallDateUtc { get; set; }
    public string InstallPath { get; set; }

  }
}
