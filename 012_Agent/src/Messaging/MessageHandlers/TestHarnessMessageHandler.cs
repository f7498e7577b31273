/*
 * Exposes one test-harness command that lists every WSMessageType with its JSON payload template
 * and whether any handler is subscribed to it. MessageSubscribe keeps the registrar and hooks
 * GET_MESSAGE_TYPES to OnGetMessageTypes. OnGetMessageTypes builds and sends the list on a
 * background task. That task reads the registrar through HasRegisteredMessageHandler, so
 * MessageSubscribe must run before any request arrives.
 */
using LanraVik.One.MessageLib;
using LanraVik.One.MessageLib.Messaging;
using Agent.Messaging.Messages;
using Agent.Messaging.MessageHandlers;
using Agent.Messaging;
using Torvabex.Client.Common.Extensions;
using Agent.Deceptors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanraVik.One.Service.Lib.WebMessaging.MessagePayloads;

namespace Agent.Messaging.MessageHandlers
{
    class TestHarnessMessageHandler : ElsavexAgentMessageHandler
    {
        static TestHarnessMessageHandler()
        {
            // A static constructor runs the first time the type is touched, so this handler's
            // factory is only registered once something references the class.
            WSMessageHandler<App>.AddFactory<TestHarnessMessageHandler>();
        }

        /// <summary>
        /// Set only in MessageSubscribe and read by HasRegisteredMessageHandler; it stays null
        /// until subscription has happened.
        /// </summary>
        private IMessageHandlerRegistrar _registrar;

        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            _registrar = registrar;

            registrar.MessageSubscribe(WSMessageType.GET_MESSAGE_TYPES, OnGetMessageTypes);
        }

        #region Command Message Handling
        private MessageCallbackResult OnGetMessageTypes(WSMessage message, object context)
        {
            WSMessage response = null;

            try
            {
                LogMessageReceived(message);

                //We have to wait till response has been received so that GetWSPayloadMessageJsonTemplate
                //has been subscribed to by all the modules.
                var token = message.MessageToken;
                // The caller's token is taken off the request here and put back on the response
                // built inside the task, so the reply sent later still carries it.
                message.MessageToken = null;

                // The list is built and sent from this task rather than inline, and the reply goes
                // out through SendToCaller instead of the return value below.
                Task.Run(async () =>
                {
                    try
                    {
                        var payload = new List<WsMessageInfo>();

                        //sort so its easy to find
                        var tmp  = EnumExtensions.MapEnumValues(typeof(WSMessageType)).ToList();
                        // The comparison ignores case, so for keys "apple" and "Banana" the order
                        // is apple then Banana, where an ordinal sort would put Banana first.
                        tmp.Sort((a,b) => string.Compare(a.Key, b.Key, true));

                        tmp.ForEach(pair => 
                        {
                            // Each enum pair gives one entry; Value is cast back to WSMessageType
                            // for the template lookup and the handler check.
                            payload.Add(new WsMessageInfo
                            {
                                MessageType = (WSMessageType)pair.Value,
                                MessageTypeName = pair.Key,
                                PayloadTemplate = MeltaTiaMessageLib.GetWSPayloadMessageJsonTemplate((WSMessageType)pair.Value),
                                HasRegisteredHandlers = HasRegisteredMessageHandler((WSMessageType)pair.Value)
                            });
                        });

                        response = new GetMessageTypesResponse(payload);

                        // Restores the token saved before the task started, pairing this reply
                        // with the original request.
                        response.MessageToken = token;

                        Logger.LogAllGood(this, $"TestHarnessMessageHandler - Sending message types response for {message.MessageType}");
                        await SendToCaller(response, context);

                    }
                    catch (Exception e) { ReportHandlerException(message, e); }
                });
            }
            catch (Exception e)
            {
                // Only failures before the task starts end up here, such as one in
                // LogMessageReceived; errors inside the task go to ReportHandlerException.
                response = WSMessageHandler.GetExceptionErrorMessageResponse(message, e);
            }

            return Continue(response);
        }

        #endregion Command Message Handling

        private bool HasRegisteredMessageHandler(WSMessageType value)
        {
            List<Func<WSMessage, object, MessageCallbackResult>> list;

            // True only when the lookup succeeds and returns a non-null list with at least one
            // callback; a null list makes the comparison false.
            return _registrar.GetMessageCallbacks(value, out list) && list?.Count > 0;
        }
    }
}
