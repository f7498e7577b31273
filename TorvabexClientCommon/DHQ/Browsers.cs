namespace Torvabex.Client.Common.DHQ
{
    /// <summary>Browsers the client launches or looks for; each value names its process in a <see cref="BrowserInfo"/>.</summary>
    public enum Browsers
    {
        [BrowserInfo(ProcessName = "")]
        None,

        [BrowserInfo(ProcessName = "")]
        Unknown,

        [BrowserInfo(ProcessName = "")]
        UNKNOWN,

        [BrowserInfo(ProcessName = "iexplore")]
        IE,

        [BrowserInfo(ProcessName = "MicrosoftEdge")]
        Edge,

        [BrowserInfo(ProcessName = "msedge")]
        EDGE_CHROMIUM,

        [BrowserInfo(ProcessName = "chrome")]
        CHROME
    }

    /// <summary>The process name (without ".exe") of a <see cref="Browsers"/> value.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class BrowserInfo : Attribute
    {
        public string ProcessName { get; set; }
    }
}
