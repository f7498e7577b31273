/*
 * DNS server, block list and switching settings, with a copy constructor that builds a new
 * instance from another one or from null.
 */
using System.Collections.Generic;

using Torvabex.Client.Common.Extensions;

namespace Torvabex.DNS.Service.SDK.Model
{
    public class DnsSettings
    {
        public DnsSettings()
        {
        }

        /// <summary>
        /// A null source, or null fields in it, give empty strings and false. The collections go
        /// through DeepCopy and stay null when the source's are null. A null PrimaryDNS therefore
        /// copies as an empty string, so the copy can differ from the original.
        /// </summary>
        public DnsSettings(DnsSettings settings)
        {
            PrimaryDNS = settings?.PrimaryDNS ?? string.Empty;
            SecondaryDNS = settings?.SecondaryDNS ?? string.Empty;
            BlockListUrl = settings?.BlockListUrl ?? string.Empty;
            SwitchLocal = settings?.SwitchLocal ?? false;
            EnableBlocks = settings?.EnableBlocks ?? false;
            UseHttps = settings?.UseHttps ?? false;
            NeverBlock = settings?.NeverBlock?.DeepCopy();
            DoNotSwitch = settings?.DoNotSwitch?.DeepCopy();
            BlockListInfos = settings?.BlockListInfos?.DeepCopy();
            FeatureFlagsMap = settings?.FeatureFlagsMap?.DeepCopy();
        }

        public string PrimaryDNS { get; set; }

        public string SecondaryDNS { get; set; }

        public string BlockListUrl { get; set; }

        public bool SwitchLocal { get; set; }

        public bool EnableBlocks { get; set; }

        public bool UseHttps { get; set; } 

        public List<string> DoNotSwitch { get; set; }

        public List<string> NeverBlock { get; set; }

        public List<BlockListInfo> BlockListInfos { get; set; }

        public Dictionary<string, string> FeatureFlagsMap {  get; set; }
    }
}
