/*
 * Holds four lists of domain or blocklist names as a plain settings record, with no logic or
 * validation of its own.
 */
using System.Collections.Generic;

namespace Torvabex.DNS.Service.DNS.Blocklists
{
	public class BlockListLocalSettingsRecord
	{
		public List<string> DisabledBlockLists { get; set; }
		public List<string> DomainWhiteList { get; set; }
		public List<string> DomainBlackList { get; set; }
		public List<string> NeverBlockList { get; set; }
	}
}
