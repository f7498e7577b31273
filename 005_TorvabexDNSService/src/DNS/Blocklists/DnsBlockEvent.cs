/*
 * Records one blocked DNS lookup with its domain, question record and block result, timestamped in
 * UTC when the event is constructed.
 */
using Torvabex.DNS.Lib.Net.Dns;
using System;
using Torvabex.DNS.Service.SDK.Model;

namespace Torvabex.DNS.Service.DNS.Blocklists
{
	public class DnsBlockEvent
	{
		public DnsBlockEvent()
		{
			EventTime = DateTime.UtcNow;
		}


		public DateTime EventTime { get; set; } // Timestamp

		public string Domain { get; set; }

		public DnsQuestionRecord DnsQuery { get; set; }

		public BlockedDomainQueryResult BlockInfo { get; set; }
	}
}
