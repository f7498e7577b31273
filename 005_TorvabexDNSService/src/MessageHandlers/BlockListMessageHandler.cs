/*
 * Handles the DNS service's blocklist and block-report messages. Each callback logs receipt, reads
 * a payload where one is needed, and calls the DNS environment, its blocklist manager or its block
 * reporter. It then passes any reply to Continue. Query-style messages reply with a state, result
 * or report message, while command-style ones reply with null on success. Exceptions are logged
 * through ReportExceptionAndGetResponse and returned as an error reply, and a missing payload gets
 * its own error reply.
 */
using LanraVik.One.MessageLib.Messaging;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Extensions;
using Torvabex.DNS.Service.DNS.Blocklists;
using Torvabex.DNS.Service.Logging;
using Torvabex.DNS.Service.SDK.Messages;
using Torvabex.DNS.Service.SDK.Model;

namespace Torvabex.DNS.Service.MessageHandlers
{
  public class BlockListMessageHandler : DnsServiceMessageHandler
  {
    /// <summary>
    /// Runs once, before the type is first used, so the handler is registered with AddFactory only
    /// one time.
    /// </summary>
    static BlockListMessageHandler()
    {
      AddFactory<BlockListMessageHandler>();
    }
    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_DNSBLOCKS_ENABLE, OnEnableBlocksMessage);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_DNSBLOCKS_DISABLE, OnDisableBlocksMessage);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_BLOCKLISTS_UPDATE, OnUpdateBlockList);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_BLOCKLIST_ENABLE, OnEnableBlockListMessage);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_BLOCKLISTS_ENABLE_ALL, OnEnableAllBlockListMessage);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_BLOCKLISTS_STATE_GET, OnGetBlockListState);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_BLOCKLIST_SHOW, OnShowBlocklistMessage);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_QUERY_DOMAIN_BLOCK, OnQueryBlockMessage);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_LIVE_BLOCK_RECORDS_GET, OnGetLiveBlockRecords);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_LIVE_BLOCK_HISTORY_CLEAR, OnClearBlockHistoryMessage);
    }
    private MessageCallbackResult OnEnableBlocksMessage(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        // The state is read after the switch, so the reply shows the service with blocking already
        // turned on.
        MessageEnvironment.DNS.EnableBlocks(true);
        response = new DnsStateMessage(MessageEnvironment.DNS.GetServiceState());
      }
      catch (Exception ex)
      {
        response = ReportExceptionAndGetResponse(message, ex);
      }
      return Continue(response);
    }
    private MessageCallbackResult OnDisableBlocksMessage(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        // Mirrors the enable callback with false. The reply carries the state read after blocking
        // is turned off.
        MessageEnvironment.DNS.EnableBlocks(false);
        response = new DnsStateMessage(MessageEnvironment.DNS.GetServiceState());
      }
      catch (Exception ex)
      {
        response = ReportExceptionAndGetResponse(message, ex);
      }
      return Continue(response);
    }
    private MessageCallbackResult OnUpdateBlockList(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        UpdateBlockListMessagePayload? payload = message.GetPayload<UpdateBlockListMessagePayload>();
        if (payload == null)
        {
          response = GetNoPayloadFoundMessageResponse(message);
        }
        else
        {
          // The update runs on a thread-pool task that is not awaited. The handler returns at once
          // with a null reply, before any list has been updated. Exceptions raised inside the task
          // do not reach the catch block below.
          Task.Run(async () => {
            await BlocklistManager?.UpdateBlockLists(
              payload.BlockListInfos,
              payload.SettingsURL,
              payload.OnlyIfChanged);
          });
        }
      }
      catch (Exception ex)
      {
        response = ReportExceptionAndGetResponse(message, ex); 
      }
      return Continue(response);
    }

    private MessageCallbackResult OnEnableBlockListMessage(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        EnableBlockListMessagePayload? payload = message.GetPayload<EnableBlockListMessagePayload>();
        if (payload == null)
        {
          response = GetNoPayloadFoundMessageResponse(message);
        }
        else
        {
          // Only the one list named by payload.BlockListType is switched, to the value in
          // payload.Enable. If the manager is null, nothing happens and the reply is still null.
          BlocklistManager?.EnableBlockList(payload.BlockListType, payload.Enable);
        }
      }
      catch (Exception ex)
      {
        response = ReportExceptionAndGetResponse(message, ex);
      }
      return Continue(response);
    }
    private MessageCallbackResult OnEnableAllBlockListMessage(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        // Needs no payload and sends no reply on success.
        BlocklistManager?.EnableAllBlockLists();
      }
      catch (Exception ex)
      {
        response = ReportExceptionAndGetResponse(message, ex);
      }
      return Continue(response);
    }
    private MessageCallbackResult OnGetBlockListState(WSMessage message, object? arg2)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        // If BlocklistManager is null, the state message is still built and is given null.
        response = new BlockListStateMessage(BlocklistManager?.GetBlockListState());
      }
      catch (Exception ex)
      {
        response = ReportExceptionAndGetResponse(message, ex);
      }
      return Continue(response);
    }

    private MessageCallbackResult OnQueryBlockMessage(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        QueryBlockPayload? payload = message.GetPayload<QueryBlockPayload>();
        if (payload == null)
        {
          response = GetNoPayloadFoundMessageResponse(message);
        }
        else
        {
          // If BlocklistManager is null, the result message is built around null rather than an
          // error being sent.
          response = new DnsQueryBlockResult(BlocklistManager?.QueryBlock(payload.DomainName));
        }
      }
      catch (Exception ex)
      {
        response = ReportExceptionAndGetResponse(message, ex);
      }
      return Continue(response);
    }
    private MessageCallbackResult OnGetLiveBlockRecords(WSMessage message, object? arg2)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        GetLiveBlockRecordsPayload? payload = message.GetPayload<GetLiveBlockRecordsPayload>();
        if (payload == null)
        {
          response = GetNoPayloadFoundMessageResponse(message);
        }
        else
        {
          // payload.Reset is passed unchanged to GetBlockReport, and the report it returns is sent
          // back as the reply.
          response = new LiveBlockRecordsMessage(BlockReporter?.GetBlockReport(payload.Reset));
        }
      }
      catch (Exception ex)
      {
        response = ReportExceptionAndGetResponse(message, ex);
      }
      return Continue(response);
    }
    private MessageCallbackResult OnClearBlockHistoryMessage(WSMessage message, object? arg2)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        // Needs no payload. On success nothing is sent back, so the caller learns only of
        // failures.
        BlockReporter?.ResetBlockHistory();
      }
      catch (Exception ex)
      {
        response = ReportExceptionAndGetResponse(message, ex);
      }
      return Continue(response); 
    }
    private MessageCallbackResult OnShowBlocklistMessage(WSMessage message, object? arg2)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        ShowBlockListMessagePayload? payload = message.GetPayload<ShowBlockListMessagePayload>();
        if (payload == null)
        {
          response = GetNoPayloadFoundMessageResponse(message);
        }
        else
        {
          // The list is looked up by the name the caller sent. An unknown name gets a
          // ServiceIntegrity error that quotes that name.
          BlockListInfo? blockListInfo = BlocklistManager.GetBlockListInfo(payload.BlocklistName);
          if (blockListInfo == null)
          {
            response = GetErrorMessageResponse(WSErrorType.ServiceIntegrity,
              $"No blocklist info could be found for '{payload.BlocklistName}'",
              message);
          }
          else
          {
            // The file is checked before it is read, so a missing local copy gets a named
            // ServiceIntegrity error with its path instead of an IO exception.
            if (!File.Exists(blockListInfo.LocalBlockSource))
            {
              response = GetErrorMessageResponse(WSErrorType.ServiceIntegrity,
              $"No blocklist file could be found for '{payload.BlocklistName}' " +
              $"at location {blockListInfo.LocalBlockSource}.",
              message);
            }
            else
            {
              // The local file holds AES-encrypted bytes. The whole file is read and decrypted
              // with the key from GetTestEncryptionKey.
              string listText = AESEncryption.DecryptStringFromBytes(
                File.ReadAllBytes(blockListInfo.LocalBlockSource),
                AESEncryption.GetTestEncryptionKey()
                );
              // The decrypted text goes to ShowExternal, and no reply message is built, so on
              // success Continue receives null.
              listText.ShowExternal(true, null);
            }
          }
        }
      }
      catch (Exception ex)
      {
        response = ReportExceptionAndGetResponse(message, ex);
      }
      return Continue(response);
    }
  }
}
