/*
 * Exposes the JIT driver's process block list through web-socket messages. Requests that add,
 * remove or clear entries act through DeceptorDetector.BlockedProcesses. They reply with a
 * JIT_DRIVER_BLOCKED_PROCS payload that carries a status text. Enable, disable and the state query
 * instead reply with JIT_DRIVER_STATE, built from the driver and service status. Several message
 * types share one handler, which tells them apart by switching on MessageType. Every handler turns
 * an exception into an error response.
 */
#region

using Agent.Messaging.MessageHandlers;
using Agent.WebMessaging.Messages;
using Agent.WebMessaging.Messages.MessagePayloads;
using LanraVik.One.MessageLib.Contexts;
using LanraVik.One.MessageLib.Messaging;
using JitDriverLib;
using Elsavex.Client.Common;
using Microsoft.Win32;

#endregion

namespace Agent.WebMessaging.MessageHandlers;

internal class JitDriverMessageHandler : ElsavexAgentMessageHandler
{
    /// <summary>
    /// Runs once, before the class is first used, and passes this handler type to
    /// WSMessageHandler&lt;App&gt;.AddFactory.
    /// </summary>
    static JitDriverMessageHandler()
    {
        WSMessageHandler<App>.AddFactory<JitDriverMessageHandler>();
    }

    /// <summary>
    /// Message types are grouped by the handler that serves them. A type added to a group also
    /// needs a case in that handler's switch. Otherwise it gets a reply with an empty or null
    /// status text.
    /// </summary>
    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        registrar.MessageSubscribe(WSMessageType.JIT_DRIVER_ENABLE_BLOCKED_PROCS, OnJitDriverEnableBlockedProcs);
        registrar.MessageSubscribe(WSMessageType.JIT_DRIVER_DISABLE_BLOCKED_PROCS, OnJitDriverEnableBlockedProcs);

        registrar.MessageSubscribe(WSMessageType.JIT_DRIVER_GET_DRIVER_STATE, OnJitDriverGetDriverState);
        registrar.MessageSubscribe(WSMessageType.JIT_DRIVER_GET_BLOCKED_PROCS, OnJitDriverGetBlockedProcs);

        registrar.MessageSubscribe(WSMessageType.JIT_DRIVER_ADD_BLOCKED_PROC, OnJitDriverBlockedProcMessage);
        registrar.MessageSubscribe(WSMessageType.JIT_DRIVER_ADD_ALLOWED_PROC, OnJitDriverBlockedProcMessage);
        registrar.MessageSubscribe(WSMessageType.JIT_DRIVER_BLOCK_PROC_CERT, OnJitDriverBlockedProcMessage);

        registrar.MessageSubscribe(WSMessageType.JIT_DRIVER_REMOVE_ALLOWED_PROC, OnJitDriverRemoveBlockedProc);
        registrar.MessageSubscribe(WSMessageType.JIT_DRIVER_REMOVE_BLOCKED_PROC, OnJitDriverRemoveBlockedProc);
        registrar.MessageSubscribe(WSMessageType.JIT_DRIVER_REMOVE_BLOCKED_PROC_CERT, OnJitDriverRemoveBlockedProc);

        registrar.MessageSubscribe(WSMessageType.JIT_DRIVER_CLEAR_BLOCKED_PROCS, OnClearBlockedProcsMessage);
    }

    /// <summary>
    /// Serves both enable and disable requests. The status text starts empty, so a type with no
    /// matching case still gets a reply with driver and service state but no message.
    /// </summary>
    private MessageCallbackResult OnJitDriverEnableBlockedProcs(WSMessage message, object caller)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);

            string responseMsg = "";
            switch (message.MessageType)
            {
                case WSMessageType.JIT_DRIVER_ENABLE_BLOCKED_PROCS:
                    // When DeceptorDetector is null, the null-conditional skips the call, but the
                    // status text is still set and the reply is still built.
                    DeceptorDetector?.BlockedProcesses.EnableBlockedProcs(true);
                    responseMsg = "Blocked Processes have been enabled.";
                    break;

                case WSMessageType.JIT_DRIVER_DISABLE_BLOCKED_PROCS:
                    DeceptorDetector?.BlockedProcesses.DisableBlockedProcs(false);
                    responseMsg = "Blocked Processes have been disabled.";
                    break;
            }

            // ServiceState holds the ToString text of the service status, not the raw status
            // value.
            var info = new
            {
                Message = responseMsg,
                DriverState = JitBlockedProcesses.GetBlockedProcessState(),
                ServiceState = JitDriverServiceConrol.GetServiceStatus().ToString(),
            };

            response = new WSPayloadMessage<object>(WSMessageType.JIT_DRIVER_STATE, info);
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }

    /// <summary>
    /// Read-only query that reports the same driver and service state as the enable and disable
    /// reply, but without a Message property.
    /// </summary>
    private MessageCallbackResult OnJitDriverGetDriverState(WSMessage message, object caller)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);

            var info = new
            {
                DriverState = JitBlockedProcesses.GetBlockedProcessState(),
                ServiceState = JitDriverServiceConrol.GetServiceStatus().ToString(),
            };

            response = new WSPayloadMessage<object>(WSMessageType.JIT_DRIVER_STATE, info);
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }

    private MessageCallbackResult OnJitDriverGetBlockedProcs(WSMessage message, object caller)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);
            // The payload is built from an empty status text, the request and DeceptorDetector.
            // Every handler below that replies with JIT_DRIVER_BLOCKED_PROCS uses the same
            // constructor, passing its own status text.
            response = new WSPayloadMessage<JitDriverBlockedProcsPayload>(WSMessageType.JIT_DRIVER_BLOCKED_PROCS,
                new JitDriverBlockedProcsPayload(string.Empty, message, DeceptorDetector));
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }

    /// <summary>
    /// Serves adding a blocked path, adding an allowed path and blocking a path's certificate. All
    /// three read FilePathName and Tag from a JitDriverBlockProcPayload.
    /// </summary>
    private MessageCallbackResult OnJitDriverBlockedProcMessage(WSMessage message, object caller)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);

            var payload = message.GetPayload<JitDriverBlockProcPayload>();
            if (payload == null)
            {
                response = GetNoPayloadFoundMessageResponse(message);
            }
            else
            {
                // Stays null for a message type with no case below. The reply is then built with a
                // null status text.
                string responseMsg = null;
                switch (message.MessageType)
                {
                    case WSMessageType.JIT_DRIVER_ADD_BLOCKED_PROC:
                        {
                            DeceptorDetector?.BlockedProcesses?.BlockProcess(payload.FilePathName, payload.Tag);
                            responseMsg = "The process at '" + payload.FilePathName + "' is now blocked.";
                            break;
                        }

                    case WSMessageType.JIT_DRIVER_ADD_ALLOWED_PROC:
                        {
                            DeceptorDetector?.BlockedProcesses?.AllowProcess(payload.FilePathName, payload.Tag);
                            responseMsg = "The process at '" + payload.FilePathName + "' is now white listed.";
                            break;
                        }
                    case WSMessageType.JIT_DRIVER_BLOCK_PROC_CERT:
                        {
                            // thumbprint is null when DeceptorDetector or its BlockedProcesses is
                            // null. A null value in an interpolated string formats as empty, so
                            // the text then ends with two quotes and nothing between them.
                            var thumbprint = DeceptorDetector?.BlockedProcesses?.BlockProcessCert(payload.FilePathName, payload.Tag);
                            responseMsg = $"The certificate for process '{payload.FilePathName}' is now blocked. Certificate thumbprint: '{thumbprint}'";
                            break;
                        }
                }

                // Built after the switch, so the payload is created only once the change has been
                // made.
                response =
                    new WSPayloadMessage<JitDriverBlockedProcsPayload>(WSMessageType.JIT_DRIVER_BLOCKED_PROCS, new(responseMsg, message, DeceptorDetector));
            }
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }

    /// <summary>
    /// Serves removal from the allowed list, the block list and the blocked-certificate list. The
    /// payload is a plain string naming the entry to remove, and it is echoed into the status text.
    /// </summary>
    private MessageCallbackResult OnJitDriverRemoveBlockedProc(WSMessage message, object caller)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);

            var payload = message.GetPayload<string>();
            if (payload == null)
            {
                response = GetNoPayloadFoundMessageResponse(message);
            }
            else
            {
                string responseMsg = null;
                switch (message.MessageType)
                {
                    case WSMessageType.JIT_DRIVER_REMOVE_ALLOWED_PROC:
                        {
                            // Each Remove call returns whether an entry was removed. A false
                            // result gives a "not in the list" text, not an error, so removing an
                            // absent entry still gets a normal reply.
                            var removed = DeceptorDetector.BlockedProcesses.RemoveAllowedProcess(payload);

                            if (removed)
                            {
                                responseMsg = "The process at '" + payload + "' is no longer white listed.";
                            }
                            else
                            {
                                responseMsg = "The process '" + payload + "' was not in the white list.";
                            }
                            break;
                        }

                    case WSMessageType.JIT_DRIVER_REMOVE_BLOCKED_PROC:
                        {
                            var removed = DeceptorDetector.BlockedProcesses.RemoveBlockedProcess(payload);

                            if (removed)
                            {
                                responseMsg = "The process at '" + payload + "' is no longer blocked.";
                            }
                            else
                            {
                                responseMsg = "The process '" + payload + "' was not in the block list.";
                            }
                            break;
                        }

                    case WSMessageType.JIT_DRIVER_REMOVE_BLOCKED_PROC_CERT:
                        {
                            // One text covers a false result, naming both an unsigned process and
                            // a certificate that was not in the block list.
                            var removed = DeceptorDetector.BlockedProcesses.RemoveBlockedProcessCert(payload);

                            if (removed)
                            {
                                responseMsg = "The certificate for the process '" + payload + "' is no longer blocked.";
                            }
                            else
                            {
                                responseMsg = "The process '" + payload + "' is either not signed or it's cert was not in the block list.";
                            }

                            break;
                        }
                }

                response =
                    new WSPayloadMessage<JitDriverBlockedProcsPayload>(WSMessageType.JIT_DRIVER_BLOCKED_PROCS, new(responseMsg, message, DeceptorDetector));
            }
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }

    /// <summary>
    /// Three flags in JitDriverClearBlockedProcsPayload choose which entries to clear: blocked
    /// paths, allowed paths and blocked certificates. They are passed straight to
    /// ClearAddedBlockedProcs.
    /// </summary>
    private MessageCallbackResult OnClearBlockedProcsMessage(WSMessage message, object caller)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);

            var payload = message.GetPayload<JitDriverClearBlockedProcsPayload>();
            if (payload == null)
            {
                response = GetNoPayloadFoundMessageResponse(message);
            }
            else
            {
                // The null-conditional applies only to BlockedProcesses. When it is null, nothing
                // is cleared, but the reply below is still built.
                DeceptorDetector.BlockedProcesses?.ClearAddedBlockedProcs(payload.ClearBlockedProcs,
                    payload.ClearAllowedProcs, payload.ClearBlockedCerts);

                // The reply carries an empty status text, so no count or confirmation text is
                // returned for the clear.
                response = new WSPayloadMessage<JitDriverBlockedProcsPayload>(WSMessageType.JIT_DRIVER_BLOCKED_PROCS,
                    new(string.Empty, message, DeceptorDetector));
            }
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }
}
