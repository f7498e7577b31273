/*
 * Property bag describing one browser launch: the URL, preferred browser, whether the URL was
 * allowed, a failsafe-attempt flag, the result code, the named location and the launch reason.
 */
using Torvabex.Client.Common.DHQ;

namespace Agent.AppEvents.EventData
{
    public class BrowserLaunchedEventData
    {
        public string Url { get; set; }
        public Browsers PreferredBrowser { get; set; }
        public bool IsAllowedURL { get; set; }
        public bool AttemptdFailsafeLaunch { get; set; }
        public OpenBrowserResultCode OpenBrowserResultCode { get; set; }
        public string NamedLocation { get; set; }
        public string LaunchReason { get; set; }
    }
}
