/*
 * Separate outcomes for the service, DNS and message hub parts of a service start, plus a message.
 */
namespace Torvabex.DNS.Service.SDK.Model
{
    public class DnsServiceStartResult
    {
        public OperationResult ServiceResult { get; set; }

        public OperationResult DnsResult { get; set; }

        public OperationResult MessageHubResult { get; set; }

        public string Message { get; set; }
    }
}
