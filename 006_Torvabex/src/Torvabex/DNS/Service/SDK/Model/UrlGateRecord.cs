/*
 * Keeps a list of URLs and a list of host names derived from them. SetUrls rebuilds both lists,
 * logging and skipping any entry it cannot parse.
 */
using Torvabex.Client.Common.Logging;

namespace Torvabex.DNS.Service.SDK.Model
{
    public class UrlGateRecord
    {
        public UrlGateRecord()
        {
            UrlSource = [];
            UrlDomains = [];
        }

        public List<string> UrlSource { get; private set; }
        public List<string> UrlDomains { get; private set; }

        public void SetUrls(List<string> urls, IMessageLog log)
        {
            UrlSource = urls;
            UrlDomains.Clear();
            urls.ForEach(url =>
            {
                try
                {
                    var uri = new Uri(url, UriKind.RelativeOrAbsolute);
                    string domain = uri.Authority?.Replace("www.", "");
                    UrlDomains.Add(domain);
                }
                catch (Exception e)
                {
                    log?.LogMessage(this, LogMessageType.Error, $"UrlGateRecord::SetUrls - Cannot parse '{url}'. Is this a valid URL?", e);
                }
            });
        }
    }
}
