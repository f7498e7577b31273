/*
 * Exposes the agent's scheduled service commands over web-socket messages: listing the
 * ServiceCommandId names, adding a command with a cadence, clearing all commands and reading the
 * current list. The add, clear and read handlers work on AppController.ScheduledTasks and
 * dereference AppController directly, so a null controller raises an exception that becomes an
 * error response. Add and clear send no reply on success; the enum and list requests reply with
 * payload messages typed as Object.
 */
using Agent.Messaging.MessageHandlers;
using Agent.ServiceCommands;
using Agent.ServiceCommands.ScheduledCommands;
using Agent.WebMessaging.Messages;
using Torvabex.Client.Common.Extensions;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.MessageHandlers
{
    internal class ScheduledCommandsMessageHandler : ElsavexAgentMessageHandler
    {
        static ScheduledCommandsMessageHandler()
        {
            // Registers the handler type with the App factory once, when the static constructor
            // runs.
            WSMessageHandler<App>.AddFactory<ScheduledCommandsMessageHandler>();
        }
        
        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_SERVICE_COMMANDS_ENUM_GET, OnGetServiceCommandsEnum);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_SCHEDULED_COMMANDS_ADD, OnAddScheduledCommand);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_SCHEDULED_COMMANDS_CLEAR, OnClearScheduledCommands);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_SCHEDULED_COMMANDS_GET, OnGetScheduledCommands);
        }

        private MessageCallbackResult OnGetServiceCommandsEnum(WSMessage message, object? context)
        {
            WSMessage? res = null;
            try
            {
                // The reply carries the names produced by GetEnumNames for ServiceCommandId, sent
                // as an untyped Object payload.
                res = new WSPayloadMessage<Object>(WSMessageType.ELSAVEX_SERVICE_COMMANDS_ENUM, this.GetEnumNames<ServiceCommandId>());
            }
            catch (Exception ex)
            {
                res = WSMessageHandler.GetExceptionErrorMessageResponse(message, ex);
            }
            return WSMessageHandler.Continue(res);
        }

        private MessageCallbackResult OnAddScheduledCommand(WSMessage message, object? context)
        {
            WSMessage? res = null;
            try
            {
                var payload = message.GetPayload<AddScheduledCommandMessagePayload>();

                if (payload is null)
                {
                    // A missing payload gets the no-payload response instead of an exception, and
                    // no command is added.
                    res = WSMessageHandler.GetNoPayloadFoundMessageResponse(message);
                }
                else
                {
                    // CommandId and Cadence are passed on as received, with no checks in this
                    // handler.
                    AppController.ScheduledTasks.AddScheduleCommand(payload.CommandId, payload.Cadence);
                }
            }
            catch (Exception ex)
            {
                res = WSMessageHandler.GetExceptionErrorMessageResponse(message, ex);
            }
            return WSMessageHandler.Continue(res);
        }

        private MessageCallbackResult OnGetScheduledCommands(WSMessage message, object? context)
        {
            WSMessage? res = null;
            try
            {
                // The reply reflects the ScheduledCommands value as it stands when the request
                // arrives.
                var cmds = AppController.ScheduledTasks.ScheduledCommands;

                res = new WSPayloadMessage<Object>(WSMessageType.ELSAVEX_SCHEDULED_COMMANDS, cmds);
            }
            catch (Exception ex)
            {
                res = WSMessageHandler.GetExceptionErrorMessageResponse(message, ex);
            }
            return WSMessageHandler.Continue(res);
        }

        private MessageCallbackResult OnClearScheduledCommands(WSMessage message, object? context)
        {
            WSMessage? res = null;
            try
            {
                // Removes all scheduled commands at once; on success res stays null, so the sender
                // gets no confirmation message.
                AppController.ScheduledTasks.ClearScheduledCommands();
            }
            catch (Exception ex)
            {
                res = WSMessageHandler.GetExceptionErrorMessageResponse(message, ex);
            }
            return WSMessageHandler.Continue(res);
        }




    }
}
