/*
 * Answers diagnostic and maintenance requests that arrive over the web-socket message channel:
 * emptying a process working set, forcing a full garbage collection, pinching the memory of helper
 * apps, and reporting port ranges, stream cache information and geo data. The static constructor
 * registers a factory for this handler with WSMessageHandler<App>, and MessageSubscribe binds each
 * message type to one callback. Each callback logs the message and does its work inside a try
 * block. It turns any exception into an error response and hands the result to Continue, which
 * gets null when nothing was built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using Agent.Messaging.MessageHandlers;
using Agent.WebMessaging.Messages;
using Torvabex.Client.Common.Helpers;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.Messaging.WebSocketLib;
using Elsavex.Client.Common;
using Elsavex.Front.SDK;
using Elsavex.Front.SDK.Model;
using static LanraVik.One.MessageLib.Messaging.WSMessageHandler;

namespace Agent.WebMessaging.MessageHandlers
{
    internal class UnitTestMessageHandler : ElsavexAgentMessageHandler
    {
        private static byte[] _testData = new byte[655360];

        /// <summary>
        /// A static constructor runs once, before the first instance is created or any static
        /// member is used, so the factory is added only once for the type.
        /// </summary>
        static UnitTestMessageHandler()
        {
            WSMessageHandler<App>.AddFactory<UnitTestMessageHandler>();
        }

        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            // Seven message types are routed here, each to exactly one private callback below.
            // None of the callbacks reads its second argument.
            registrar.MessageSubscribe(WSMessageType.EMPTY_WORKING_SET, OnEmptyWorkingSet);
            registrar.MessageSubscribe(WSMessageType.GC_COLLECT, OnGCCollect);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_MEMORY_MISER_PINCH, OnPinchMemoryMessage);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_PORT_RANGES_GET, OnGetPortRanges);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_STREAM_CACHE_INFO_GET, OnGetStreamCacheInfo);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_GEO_DATA_UPDATE, OnUpdateGeoData);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_GEO_DATA_GET, OnGetGeoData);
        }

        private MessageCallbackResult OnEmptyWorkingSet(WSMessage message, object arg2)
        {
            WSMessage responseMessage = null;
            try
            {
                LogMessageReceived(message);

                // GetPayload may yield null, and the null-conditional read then leaves processName
                // null; it is passed to EmptyWorkingSet unchanged.
                var payload = message.GetPayload<EmptyWorkingSetMessagePayload>();
                string processName = payload?.AppName;

                if (!MemoryMiser.EmptyWorkingSet(processName))
                {
                    // The current process name is substituted only for the error text. The success
                    // text below uses the name as it was received.
                    if (string.IsNullOrEmpty(processName))
                        processName = Process.GetCurrentProcess().ProcessName;

                    responseMessage = GetErrorMessageResponse(
                        WSErrorType.NonExistentError,
                        $"Failed to empty working set for payload '{processName}'! The process may not be running.",
                        message);
                }
                else
                {
                    responseMessage = new WSPayloadMessage<string>(
                        WSMessageType.STANDARD_STRING_RESPONSE,
                        $"EmptyWorkingSet() has been called on {processName}");
                }
            }
            catch (Exception ex)
            {
                responseMessage = GetExceptionErrorMessageResponse(message, ex);
            }

            // On this path responseMessage is always set, either to the success or failure
            // response or to the exception response.
            return Continue(responseMessage);
        }
        private MessageCallbackResult OnGCCollect(WSMessage message, object context)
        {
            WSMessage responseMessage = null;

            try
            {
                LogMessageReceived(message);

                // Configure the garbage collector to do a comprehensive and blocking of the entire heap,
                // including the Large Object HEaps
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                // This is a forced, blocking collection of every generation. With CompactOnce set
                // just before it, the large object heap is compacted during this collection, and
                // the runtime then resets the mode to Default.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
                // Waits for the finalizers queued by that collection. Memory that those finalizers
                // release is reclaimed only by a later collection, which this method does not
                // start.
                GC.WaitForPendingFinalizers();

                responseMessage = new WSPayloadMessage<string>(
                    WSMessageType.STANDARD_STRING_RESPONSE,
                    "GC.Collect() has been called");
            }
            catch (Exception ex)
            {
                responseMessage = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(responseMessage);
        }
        private MessageCallbackResult OnPinchMemoryMessage(WSMessage message, object context)
        {
            WSMessage responseMessage = null;

            try
            {
                LogMessageReceived(message);

                // The flag and the four helper app names are passed to MemoryMiser.Pinch as they
                // stand. On success no response is built, so Continue receives null.
                MemoryMiser.Pinch(true,
                    new List<string>
                    {
                        ElsavexAppNames.UserAgent.Name,
                        ElsavexAppNames.DNS.Name,
                        ElsavexAppNames.Watchdog.Name,
                        ElsavexAppNames.NativeMessageHost.Name
                    });
            }
            catch (Exception ex)
            {
                responseMessage = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(responseMessage);
        }

        private MessageCallbackResult OnGetPortRanges(WSMessage message, object context)
        {
            WSMessage responseMessage = null;

            try
            {
                LogMessageReceived(message);

                // The anonymous type is serialized with these property names as they stand, so
                // renaming one changes what clients receive. AllPortsMin and AllPortsMax are fixed
                // here, while the other ranges come from ElsavexPorts.
                var data = new
                {
                    AllPortsMin = 49215,
                    AllPortsMax = 65535,
                    IPCReportServerMinPort = Elsavex.Client.Common.ElsavexPorts.ElsavexMinPort,
                    IPCServerMinPort = Elsavex.Client.Common.ElsavexPorts.AgentMinPort,
                    IPCMaxPort = Elsavex.Client.Common.ElsavexPorts.AgentMaxPort,
                    IPCCloudReportServerMinPort = Elsavex.Client.Common.ElsavexPorts.AgentHttpMinPort,
                    IPCCloudReportServerMaxPort = Elsavex.Client.Common.ElsavexPorts.AgentHttpMaxPort,
                    DnsMinPort = Elsavex.Client.Common.ElsavexPorts.DnsMinPort,
                    DnsMaxPort = Elsavex.Client.Common.ElsavexPorts.DnsMaxPort,
                    NativeMessageHostMinPort = Elsavex.Client.Common.ElsavexPorts.NativeMessageHostMinPort,
                    NativeMessageHostMaxPort = Elsavex.Client.Common.ElsavexPorts.NativeMessageHostMaxPort
                };

                // The payload is typed as object so that the anonymous type can be carried as it
                // is.
                responseMessage = new WSPayloadMessage<object>(
                    WSMessageType.ELSAVEX_PORT_RANGES,
                    data);
            }
            catch (Exception ex)
            {
                responseMessage = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(responseMessage);
        }

        private MessageCallbackResult OnGetStreamCacheInfo(WSMessage message, object context)
        {
            WSMessage responseMessage = null;

            try
            {
                LogMessageReceived(message);

                // The payload is whatever WsSocketLib.GetStreamCacheInfo returns at the moment of
                // the request; nothing is cached in this handler.
                responseMessage = new WSPayloadMessage<StreamCacheInfo>(
                    WSMessageType.ELSAVEX_STREAM_CACHE_INFO,
                    WsSocketLib.GetStreamCacheInfo());
            }
            catch (Exception ex)
            {
                responseMessage = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(responseMessage);
        }

        private MessageCallbackResult OnUpdateGeoData(WSMessage message, object context)
        {
            WSMessage responseMessage = null;

            try
            {
                LogMessageReceived(message);
                // This only starts the update. On success no response is built and Continue
                // receives null, so the data itself is read through the ELSAVEX_GEO_DATA_GET
                // message handled by OnGetGeoData.
                AppController.NetworkMonitor.UpdateGeoData();
            }
            catch (Exception ex)
            {
                responseMessage = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(responseMessage);
        }

        private MessageCallbackResult OnGetGeoData(WSMessage message, object context)
        {
            WSMessage responseMessage = null;

            try
            {
                LogMessageReceived(message);

                // Sends the GeoData currently held by AppController.NetworkMonitor; this callback
                // does not refresh it first.
                responseMessage = new WSPayloadMessage<Torvabex.Client.Scans.Model.GeoData>(WSMessageType.ELSAVEX_GEO_DATA,
                    AppController.NetworkMonitor.GeoData);
            }
            catch (Exception ex)
            {
                responseMessage = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(responseMessage);
        }
    }
}
