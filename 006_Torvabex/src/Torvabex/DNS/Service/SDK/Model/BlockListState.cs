/*
 * Aggregate of block list settings, per-list errors, domain lists and a UrlGateRecord. No
 * constructor is defined, so every list starts null until it is assigned.
 */
using System.Collections.Generic;

namespace Torvabex.DNS.Service.SDK.Model
{
    public class BlockListState
    {
        public string SettingsSourceURL { get; set; }

        public List<BlockListInfo> BlockListInfo { get; set; }

        public List<BlockListErrorInfo> BlockListErrors { get; set; }

        public List<string> DisabledBlockLists { get; set; }

        public List<string> DomainWhiteList { get; set; }

        public List<string> DomainBlackList { get; set; }

        public List<string> NeverBlockList { get; set; }

        public UrlGateRecord UrlGate { get; set; }
    }
}
