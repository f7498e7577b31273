/*
 * Answers URL block-status requests, returns or shows the current block lists, and applies
 * whitelist and blacklist edits through the BlockedUrls manager inherited from the base handler. A
 * status request is first checked locally. If the URL is neither blocked nor whitelisted, the
 * handler asks the DNS service about the URL's host. The reply to that lookup is then sent to
 * clients from a callback, under the original request's token. Every callback catches its own
 * exceptions and turns them into an error response before returning through Continue.
 */
using System;
using Agent.Messaging.Messages;
using Agent.State;
using Torvabex.Client.Common.Extensions;
using Torvabex.DNS.Service.SDK.Messages;
using Torvabex.DNS.Service.SDK.Model;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.Messaging.MessageHandlers
{ 
    /// <summary>
    /// Relies on the base class for its BlockedUrls and Comm properties and for its logging and
    /// response helpers.
    /// </summary>
    internal class BlockedUrlsMessageHandler 
        : ElsavexAgentMessageHandler
    {
        /// <summary>
        /// A C# static constructor runs once, before the type is first used, so the handler factory
        /// is registered through the base AddFactory at that point.
        /// </summary>
        static BlockedUrlsMessageHandler()
        {
            AddFactory<BlockedUrlsMessageHandler>();
        }

        /// <summary>
        /// The four add and remove types share OnUrlUpdateMessage, and the two clear types share
        /// OnUrlClearMessage; those methods tell them apart by MessageType, so a new type
        /// subscribed here also needs a matching switch case there.
        /// </summary>
        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_IS_URL_BLOCKED, OnIstItBlockedMessage);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_URL_BLOCKLISTS_GET, OnGetBlocklists);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_URL_BLOCKLISTS_SHOW, OnShowBlocklists);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_WHITELIST_ADD_URL, OnUrlUpdateMessage);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_WHITELIST_REMOVE_URL, OnUrlUpdateMessage);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_WHITELIST_CLEAR_URLS, OnUrlClearMessage);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_BLACKLIST_ADD_URL, OnUrlUpdateMessage);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_BLACKLIST_REMOVE_URL, OnUrlUpdateMessage);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_BLACKLIST_CLEAR_URLS, OnUrlClearMessage);
        }

        private MessageCallbackResult OnIstItBlockedMessage(WSMessage message, object context)
        {
            WSMessage? response = null;

            try
            {
                LogMessageReceived(nameof(BlockedUrlsMessageHandler), message);
                var urlNameMessage = message.GetPayload<Messages.IsUrlBlockedPayloadMessage>();

                // A null payload produces the no-payload error response, and the block check is
                // skipped.
                if (urlNameMessage is null)
                {
                    response = GetNoPayloadFoundMessageResponse(message);
                }
                else
                {
                    var isit = BlockedUrls.IsItBlocked(urlNameMessage.URL);

                    // The local result goes straight back when it already says blocked or when its
                    // Reason is exactly the string "WhitelistedUrl". Any other unblocked result
                    // falls through to the DNS lookup, so an unlisted URL is answered
                    // asynchronously rather than by this method.
                    if (isit.IsItBlocked || isit.Reason == "WhitelistedUrl")
                    {
                        response = new WSPayloadMessage<Agent.BlockedURLs.IsItBlockedResult>(WSMessageType.ELSAVEX_IS_URL_BLOCKED_RESPONSE, isit);
                    }
                    else
                    {
                        // capture token so we can immediately reply if required after
                        // dns lookup
                        var savedToken = message.MessageToken;

                        // next, removed so we dont expect replys, plenty of changes are required for WSMessage to be more dynamic.... I know this looks bad but needs to be done or elsavex is unusable
                        message.MessageToken = null;

                        var uri = new Uri(urlNameMessage.URL);

                        // The lookup gets a fresh token of its own, and the callback runs after
                        // this method has already returned.
                        Comm.SendDnsMessage(
                            new DnsQueryBlockMessage(uri.Host),
                            messageToken: WSMessage.CreateTokenString(),
                            (queryResponseMessage) =>
                            {
                                var queryResult = queryResponseMessage.GetPayload<BlockedDomainQueryResult>();

                                // A DNS reply without a payload ends the callback without sending
                                // anything, so the client gets no answer to this request.
                                if (queryResult is null)
                                {
                                    return;
                                }

                                // The DNS list name and reason replace the local ones even when
                                // the domain is not blocked.
                                isit.BlockListName = queryResult.BlockListName;
                                isit.Reason = queryResult.BlockReason;

                                // Both flags become true only when DNS reports a block; on this
                                // path the local IsItBlocked was already false, so it stays false
                                // otherwise.
                                if (queryResult.IsBlocked)
                                {
                                    isit.IsItBlocked = true;
                                    isit.IsDomainBlocked = true;
                                }

                                isit.IsNeverBlock = queryResult.IsNeverBlock;

                                // Carrying savedToken lets the client match this late reply to the
                                // request it sent.
                                var response = new WSPayloadMessage<Agent.BlockedURLs.IsItBlockedResult>(WSMessageType.ELSAVEX_IS_URL_BLOCKED_RESPONSE, isit)
                                {
                                    // immediately respond if necessary, includeing original message token
                                    MessageToken = savedToken
                                };

                                // This reply goes out through SendToClients, not through the
                                // method's return value.
                                Comm.SendToClients(response);
                            },
                            actionOverridesHandlers: true
                            );

                        // No response was built on this path, so Continue receives null.
                        message.MessageToken = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a payload or Uri failure, becomes an error response
                // here without going through ReportHandlerException.
                response = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(response);
        }

        private MessageCallbackResult OnGetBlocklists(WSMessage message, object context)
        {
            WSMessage? response = null;

            try
            {
                LogMessageReceived(nameof(BlockedUrlsMessageHandler), message);
                // The reply uses the URL_BLOCKLISTS type, not the _GET request type, and carries
                // the whole collection returned by GetBlockLists.
                response = new WSPayloadMessage<Agent.BlockedURLs.BlockedUrlsCollection>(WSMessageType.ELSAVEX_URL_BLOCKLISTS, BlockedUrls.GetBlockLists());
            }
            catch (Exception ex)
            {
                response = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(response);
        }

        private MessageCallbackResult OnShowBlocklists(WSMessage message, object context)
        {
            WSMessage? response = null;

            try
            {
                LogMessageReceived(nameof(BlockedUrlsMessageHandler), message);
                // The lists are serialised to JSON and shown externally, and no response message
                // is built on success.
                BlockedUrls.GetBlockLists().ToJson().ShowExternal(closeAfter: true);
            }
            catch (Exception ex)
            {
                response = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(response);
        }

        private MessageCallbackResult OnUrlUpdateMessage(WSMessage message, object context)
        {
            WSMessage? response = null;

            try
            {
                LogMessageReceived(nameof(BlockedUrlsMessageHandler), message);

                // The same payload class serves both whitelist and blacklist messages; only
                // MessageType decides which list changes.
                var payload = message.GetPayload<UrlWhiteListMessagePayload>();

                if (payload is null)
                {
                    response = GetNoPayloadFoundMessageResponse(message);
                }
                else
                {
                    // A type with no case here changes nothing and still returns a null response.
                    switch (message.MessageType)
                    {
                        case WSMessageType.ELSAVEX_WHITELIST_ADD_URL:
                            BlockedUrls.AddToWhitelist(payload.Url);
                            break;
                        case WSMessageType.ELSAVEX_WHITELIST_REMOVE_URL:
                            BlockedUrls.RemoveFromWhitelist(payload.Url);
                            break;
                        case WSMessageType.ELSAVEX_BLACKLIST_ADD_URL:
                            BlockedUrls.AddToBlacklist(payload.Url);
                            break;
                        case WSMessageType.ELSAVEX_BLACKLIST_REMOVE_URL:
                            BlockedUrls.RemoveFromBlacklist(payload.Url);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                response = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(response);
        }

        private MessageCallbackResult OnUrlClearMessage(WSMessage message, object context)
        {
            WSMessage? response = null;

            try
            {
                LogMessageReceived(nameof(BlockedUrlsMessageHandler), message);
                
                // The clear messages carry no payload, so MessageType alone selects the list to
                // empty.
                switch (message.MessageType)
                {
                    case WSMessageType.ELSAVEX_WHITELIST_CLEAR_URLS:
                        BlockedUrls.ClearWhitelist();
                        break;
                    case WSMessageType.ELSAVEX_BLACKLIST_CLEAR_URLS:
                        BlockedUrls.ClearBlacklist();
                        break;
                }
            }
            catch (Exception ex)
            {
                response = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(response);
        }
    }
}
