/*
 * Base class for the DNS service's message handlers. It exposes the environment's blocklist
 * manager and block reporter as shortcuts, and adds a helper that logs a handler exception before
 * building its error reply.
 */
using LanraVik.One.MessageLib.Messaging;
using Torvabex.DNS.Service.DNS.Blocklists;
using Torvabex.DNS.Service.Logging;
using System.Runtime.CompilerServices;

namespace Torvabex.DNS.Service.MessageHandlers
{
  public class DnsServiceMessageHandler : WSMessageHandler<TorvabexDnsService>
  {
    /// <summary>
    /// Both properties read through MessageEnvironment.DNS on every access, so they always reflect
    /// the current objects, which may be null.
    /// </summary>
    public DnsBlocklistManager? BlocklistManager => MessageEnvironment.DNS.Blocks;
    public DnsBlockReporter? BlockReporter => MessageEnvironment.DNS.BlockReporter;
    protected WSWebSocketErrorMessage ReportExceptionAndGetResponse(WSMessage message, Exception ex)
    {
      ReportHandlerException(message, ex);
      return GetExceptionErrorMessageResponse(message, ex);
    }
    protected void ReportHandlerException(WSMessage message, Exception ex)
    {
      // The message's string form is put into the log text, so the log shows which message failed.
      string description = $"Exception caught in message handler for WSMessage type '{message}'!";
      Logger.LogError(this, description, ex);
    }
  }
}
