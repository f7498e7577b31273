using System.Net;
using ARSoft.Tools.Net;
using ArDns = ARSoft.Tools.Net.Dns;

namespace Torvabex.DNS.Lib.Net.Dns.ResourceRecords
{
    /// <summary>Data of one resource record; each kind builds its wire record.</summary>
    public abstract class DnsResourceRecordData
    {
        internal abstract ArDns.DnsRecordBase ToRecord(DomainName name, int ttl);
    }

    public class DnsARecordData : DnsResourceRecordData
    {
        public DnsARecordData(IPAddress address)
        {
            Address = address;
        }

        public IPAddress Address { get; }

        internal override ArDns.DnsRecordBase ToRecord(DomainName name, int ttl) => new ArDns.ARecord(name, ttl, Address);
    }

    public class DnsAAAARecordData : DnsResourceRecordData
    {
        public DnsAAAARecordData(IPAddress address)
        {
            Address = address;
        }

        public IPAddress Address { get; }

        internal override ArDns.DnsRecordBase ToRecord(DomainName name, int ttl) => new ArDns.AaaaRecord(name, ttl, Address);
    }

    public class DnsSOARecordData : DnsResourceRecordData
    {
        private readonly string _primaryNameServer;
        private readonly string _responsiblePerson;
        private readonly uint _serial;
        private readonly uint _refresh;
        private readonly uint _retry;
        private readonly uint _expire;
        private readonly uint _minimum;

        /// <summary>The responsible person may be given as a mail address ("hostadmin@host").</summary>
        public DnsSOARecordData(string primaryNameServer, string responsiblePerson, uint serial, uint refresh, uint retry, uint expire, uint minimum)
        {
            _primaryNameServer = primaryNameServer;
            _responsiblePerson = responsiblePerson;
            _serial = serial;
            _refresh = refresh;
            _retry = retry;
            _expire = expire;
            _minimum = minimum;
        }

        internal override ArDns.DnsRecordBase ToRecord(DomainName name, int ttl)
        {
            // RNAME is a mailbox written as a domain name: the '@' becomes the first label's dot.
            return new ArDns.SoaRecord(name, ttl, DomainName.Parse(_primaryNameServer), DomainName.Parse(_responsiblePerson.Replace('@', '.')),
                _serial, (int)_refresh, (int)_retry, (int)_expire, (int)_minimum);
        }
    }
}
