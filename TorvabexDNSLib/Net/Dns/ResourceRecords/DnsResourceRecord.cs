using ARSoft.Tools.Net;
using ArDns = ARSoft.Tools.Net.Dns;

namespace Torvabex.DNS.Lib.Net.Dns.ResourceRecords
{
    /// <summary>One resource record of a DNS message.</summary>
    public class DnsResourceRecord
    {
        /// <summary>The record's type and class are those of its data (A, AAAA or SOA, class IN).</summary>
        public DnsResourceRecord(string name, DnsResourceRecordType type, DnsClass @class, uint ttl, DnsResourceRecordData rData)
        {
            RDATA = rData;
            Record = rData.ToRecord(DomainName.Parse(name), (int)ttl);
        }

        internal DnsResourceRecord(ArDns.DnsRecordBase record)
        {
            Record = record;
            RDATA = record switch
            {
                ArDns.ARecord a => new DnsARecordData(a.Address),
                ArDns.AaaaRecord aaaa => new DnsAAAARecordData(aaaa.Address),
                _ => null
            };
        }

        /// <summary>The record's data; null for kinds other than A and AAAA read from the wire.</summary>
        public DnsResourceRecordData RDATA { get; }

        internal ArDns.DnsRecordBase Record { get; }
    }
}
