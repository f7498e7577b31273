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
    static JitDriverMessageHandler()
    {
        WSMessageHandler<App>.AddFactory<JitDriverMessageHandler>();
    }

    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        registrar.MessageSubscribe(WSMessageType.EnableJitDriverBlockedProcs, OnJitDriverEnableBlockedProcs);
        registrar.MessageSubscribe(WSMessageType.DisableJitDriverBlockedProcs, OnJitDriverEnableBlockedProcs);

        registrar.MessageSubscribe(WSMessageType.GetJitDriverState, OnJitDriverGetDriverState);
        registrar.MessageSubscribe(WSMessageType.GetJitDriverBlockedProcs, OnJitDriverGetBlockedProcs);

        registrar.MessageSubscribe(WSMessageType.AddJitDriverBlockedProc, OnJitDriverBlockedProcMessage);
        registrar.MessageSubscribe(WSMessageType.AddJitDriverAllowedProc, OnJitDriverBlockedProcMessage);
        registrar.MessageSubscribe(WSMessageType.AddJitDriverBlockedCert, OnJitDriverBlockedProcMessage);

        registrar.MessageSubscribe(WSMessageType.RemoveJitDriverAllowedProc, OnJitDriverRemoveBlockedProc);
        registrar.MessageSubscribe(WSMessageType.RemoveJitDriverBlockedProc, OnJitDriverRemoveBlockedProc);
        registrar.MessageSubscribe(WSMessageType.RemoveJitDriverBlockedCert, OnJitDriverRemoveBlockedProc);

        registrar.MessageSubscribe(WSMessageType.ClearJitBlockedProcs, OnClearBlockedProcsMessage);
    }

    private MessageCallbackResult OnJitDriverEnableBlockedProcs(WSMessage message, object caller)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);

            string responseMsg = "";
            switch (message.MessageType)
            {
                case WSMessageType.EnableJitDriverBlockedProcs:
                    DeceptorDetector?.BlockedProcesses.EnableBlockedProcs(true);
                    responseMsg = "Blocked Processes have been enabled.";
                    break;

                case WSMessageType.DisableJitDriverBlockedProcs:
                    DeceptorDetector?.BlockedProcesses.DisableBlockedProcs(false);
                    responseMsg = "Blocked Processes have been disabled.";
                    break;
            }

            var info = new
            {
                Message = responseMsg,
                DriverState = JitBlockedProcesses.GetBlockedProcessState(),
                ServiceState = JitDriverServiceConrol.GetServiceStatus().ToString(),
            };

            response = new WSPayloadMessage<object>(WSMessageType.JitDriverInfo, info);
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }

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

            response = new WSPayloadMessage<object>(WSMessageType.JitDriverInfo, info);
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
            response = new WSPayloadMessage<JitDriverBlockedProcsPayload>(WSMessageType.JitDriverBlockedProcsInfo,
                new JitDriverBlockedProcsPayload(string.Empty, message, DeceptorDetector));
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }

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
                string responseMsg = null;
                switch (message.MessageType)
                {
                    case WSMessageType.AddJitDriverBlockedProc:
                        {
                            DeceptorDetector?.BlockedProcesses?.BlockProcess(payload.FilePathName, payload.Tag);
                            responseMsg = "The process at '" + payload.FilePathName + "' is now blocked.";
                            break;
                        }

                    case WSMessageType.AddJitDriverAllowedProc:
                        {
                            DeceptorDetector?.BlockedProcesses?.AllowProcess(payload.FilePathName, payload.Tag);
                            responseMsg = "The process at '" + payload.FilePathName + "' is now white listed.";
                            break;
                        }
                    case WSMessageType.AddJitDriverBlockedCert:
                        {
                            var thumbprint = DeceptorDetector?.BlockedProcesses?.BlockProcessCert(payload.FilePathName, payload.Tag);
                            responseMsg = $"The certificate for process '{payload.FilePathName}' is now blocked. Certificate thumbprint: '{thumbprint}'";
                            break;
                        }
                }

                response =
                    new WSPayloadMessage<JitDriverBlockedProcsPayload>(WSMessageType.JitDriverBlockedProcsInfo, new(responseMsg, message, DeceptorDetector));
            }
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }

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
                    case WSMessageType.RemoveJitDriverAllowedProc:
                        {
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

                    case WSMessageType.RemoveJitDriverBlockedProc:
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

                    case WSMessageType.RemoveJitDriverBlockedCert:
                        {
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
                    new WSPayloadMessage<JitDriverBlockedProcsPayload>(WSMessageType.JitDriverBlockedProcsInfo, new(responseMsg, message, DeceptorDetector));
            }
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }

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
                DeceptorDetector.BlockedProcesses?.ClearAddedBlockedProcs(payload.ClearBlockedProcs,
                    payload.ClearAllowedProcs, payload.ClearBlockedCerts);

                response = new WSPayloadMessage<JitDriverBlockedProcsPayload>(WSMessageType.JitDriverBlockedProcsInfo,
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
