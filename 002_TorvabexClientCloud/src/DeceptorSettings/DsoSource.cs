/*
 * Where a deceptor was found, all as strings: the method, a reference, the landing page and
 * download link with their wildcard forms, and IPv4/IPv6 addresses.
 */
namespace Torvabex.Client.Cloud.DeceptorSettings
{
    public class DsoSource
    {
        public string HowFound { get; set; }
        public string Reference { get; set; }
        public string LandingPage { get; set; }
        public string Ipv4 { get; set; }
        public string Ipv6 { get; set; }
        public string SourceIndex { get; set; }
        public string DirectDownloadingLink { get; set; }
        public string DirectDownloadingLinkWildChar { get; set; }
        public string LandingPageWildChar { get; set; }
    }
}
