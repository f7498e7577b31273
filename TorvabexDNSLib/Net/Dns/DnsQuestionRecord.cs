using ARSoft.Tools.Net;
using Torvabex.DNS.Lib.Net.Dns.ResourceRecords;
using ArDns = ARSoft.Tools.Net.Dns;

namespace Torvabex.DNS.Lib.Net.Dns
{
    /// <summary>A DNS question: name, type and class.</summary>
    public class DnsQuestionRecord
    {
        /// <summary>With <paramref name="validateName"/> an invalid domain name throws here.</summary>
        public DnsQuestionRecord(string name, DnsResourceRecordType type, DnsClass @class, bool validateName = true)
        {
            if (validateName)
            {
                DomainName.Parse(name);
            }
            Name = name;
            Type = type;
            Class = @class;
        }

        internal DnsQuestionRecord(ArDns.DnsQuestion question)
            : this(question.Name.ToString(false), (DnsResourceRecordType)question.RecordType, (DnsClass)question.RecordClass, false)
        {
        }

        public string Name { get; }

        public DnsResourceRecordType Type { get; }

        public DnsClass Class { get; }

        internal ArDns.DnsQuestion ToQuestion() => new ArDns.DnsQuestion(Name.Length == 0 ? DomainName.Root : DomainName.Parse(Name), (ArDns.RecordType)Type, (ArDns.RecordClass)Class);
    }
}
