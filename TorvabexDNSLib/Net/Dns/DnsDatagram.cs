using Torvabex.DNS.Lib.Net.Dns.EDnsOptions;
using Torvabex.DNS.Lib.Net.Dns.ResourceRecords;
using ArDns = ARSoft.Tools.Net.Dns;

namespace Torvabex.DNS.Lib.Net.Dns
{
    /// <summary>A DNS message; its wire form is an ARSoft.Tools.Net message.</summary>
    public class DnsDatagram
    {
        private IReadOnlyList<DnsResourceRecord> _answer;

        public DnsDatagram(ushort identifier, bool isResponse, DnsOpcode opcode, bool authoritativeAnswer, bool truncation, bool recursionDesired,
            bool recursionAvailable, bool authenticData, bool checkingDisabled, DnsResponseCode rcode, IReadOnlyList<DnsQuestionRecord> question,
            IReadOnlyList<DnsResourceRecord> answer = null, IReadOnlyList<DnsResourceRecord> authority = null, IReadOnlyList<DnsResourceRecord> additional = null,
            ushort udpPayloadSize = 0, EDnsHeaderFlags ednsFlags = EDnsHeaderFlags.None, IReadOnlyList<ArDns.EDnsOptionBase> options = null)
        {
            Message = new ArDns.DnsMessage
            {
                TransactionID = identifier,
                IsQuery = !isResponse,
                OperationCode = (ArDns.OperationCode)opcode,
                IsAuthoritiveAnswer = authoritativeAnswer,
                IsTruncated = truncation,
                IsRecursionDesired = recursionDesired,
                IsRecursionAllowed = recursionAvailable,
                IsAuthenticData = authenticData,
                IsCheckingDisabled = checkingDisabled,
                ReturnCode = (ArDns.ReturnCode)rcode
            };
            Message.Questions.AddRange(question.Select(q => q.ToQuestion()));
            Message.AnswerRecords.AddRange((answer ?? Array.Empty<DnsResourceRecord>()).Select(r => r.Record));
            Message.AuthorityRecords.AddRange((authority ?? Array.Empty<DnsResourceRecord>()).Select(r => r.Record));
            Message.AdditionalRecords.AddRange((additional ?? Array.Empty<DnsResourceRecord>()).Select(r => r.Record));
            if (udpPayloadSize > 0)
            {
                Message.EDnsOptions = new ArDns.OptRecord(udpPayloadSize, options?.ToArray() ?? Array.Empty<ArDns.EDnsOptionBase>());
            }
            Question = question;
            _answer = answer ?? Array.Empty<DnsResourceRecord>();
        }

        internal DnsDatagram(ArDns.DnsMessage message)
        {
            Message = message;
            Question = message.Questions.Select(q => new DnsQuestionRecord(q)).ToList();
        }

        internal ArDns.DnsMessage Message { get; }

        public ushort Identifier => Message.TransactionID;

        public bool RecursionDesired => Message.IsRecursionDesired;

        public IReadOnlyList<DnsQuestionRecord> Question { get; }

        public IReadOnlyList<DnsResourceRecord> Answer => _answer ??= Message.AnswerRecords.Select(r => new DnsResourceRecord(r)).ToList();

        /// <summary>The name of the first question, or null when there is none.</summary>
        public string DomainQuery => Question.Count > 0 ? Question[0].Name : null;

        public object Tag { get; set; }
    }
}
