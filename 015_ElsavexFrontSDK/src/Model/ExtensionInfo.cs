/*
 * Install state of one browser extension; ApplicationEvent holds one instance for Chrome and one
 * for Edge, and either may be null.
 */
namespace Elsavex.Front.SDK.Model
{
    public class ExtensionInfo
    {
        public bool IsInstalled { get; set; }
        public string ExtensionID { get; set; }
        public string InstanceID { get; set; }
        public string BrowserProfilePath { get; set; }
        public string BrowserName { get; set; }
        public string Version { get; set; }
    }
}
