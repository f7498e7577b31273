/*
 * Plain holder for one browser extension's install flag, identifiers, profile path, browser name
 * and version, with no link to the registry.
 */
namespace Agent.State.Registry.Snapshots
{
    public class ExtensionInfoRegSnapshot
    {
        public bool IsInstalled { get; set; }
        public string ExtensionID { get; set; }
        public string InstanceID { get; set; }
        public string BrowserProfilePath { get; set; }
        public string BrowserName { get; set; }
        public string Version { get; set; }
    }
}
