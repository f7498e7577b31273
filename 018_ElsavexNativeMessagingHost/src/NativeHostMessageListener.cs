/*
 * Runs a local websocket server that bridges connected clients and the browser on standard output.
 * Start tries each port from ElsavexPorts.NativeMessageHostMinPort upward, builds a fresh server
 * and endpoint for each attempt, and stops at the first one that starts, then records that port in
 * the current user's registry under this process's id. Accepted client contexts are kept in a list
 * guarded by _lock. Frames from clients are wrapped as "WsMessage" and written to stdout with a
 * length prefix. SendClientMessage pushes JSON to every client. When the last client closes, the
 * process exits, and the ProcessExit handler removes the registry value.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;

using LanraVik.One.Messaging.WebSocketLibDotNet;

using Elsavex.Client.Common;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading.Tasks;
using System.IO;

namespace Elsavex.NativeMessagingHost;

/// <summary>
/// This listener has these jobs...
/// 1) Stores the active port in the registry so that clients can find the websocket endpoint.
/// 2) Listens for websocket connections on a local websocket address.
/// 3) Sends messages to the connected websocket clients.
/// 4) Receives messages sent from the websocket clients.
/// 5) Sends messages to the browser extension.
/// 6) Sends a "client connected" control message to the browser extension when a client connects.
/// 7) Shuts down when there are no connected clients.
/// </summary>
internal class NativeHostMessageListener : IWebSocketListener
{
    /// <summary>
    /// Guards every read and write of _connections, so the connect and close callbacks and the send
    /// snapshot see a consistent list.
    /// </summary>
    private object _lock = new object();
    /// <summary>
    /// Stays null until Start runs; each port attempt replaces it with a new server.
    /// </summary>
    private WebSocketServer _ws = null;
    /// <summary>
    /// Contexts are added by OnWebSocketConnect and removed by OnWebSocketClosed; their count
    /// drives HasConnection and the exit on last close.
    /// </summary>
    private List<WebSocketContext> _connections = new List<WebSocketContext>();
    /// <summary>
    /// Stdout stream used for every outbound native message; Stop disposes it.
    /// </summary>
    private Stream _stdOut;
    /// <summary>
    /// Shared log supplied by the caller; LogLocal writes through it without a null check.
    /// </summary>
    private LocalLogFile _log;
    /// <summary>
    /// Subkey name under the Chrome NativeMessagingHosts key where this process publishes its port.
    /// </summary>
    private string _nativeClientKeyName;

    //****************************************************************************************
    // Public properties
    //****************************************************************************************
    public bool IsRunning => _ws?.IsRunning ?? false;
    /// <summary>
    /// NativeMessagingApp's processing task polls this and waits until it is true before taking
    /// queued messages.
    /// </summary>
    public bool IsReady => IsRunning && HasConnection;
    // The port the host extension is listening on
    public ushort ActivePort { get; private set; }
    // The list of endpoints supported
    public List<WSEndpoint> Endpoints { get; private set; }

    public bool HasConnection
    {
        get
        {
            // Locking here keeps the count read in step with concurrent adds and removes.
            lock (_lock)
            {
                return _connections.Count > 0;
            }
        }
    }

    //****************************************************************************************
    // Constructors
    //****************************************************************************************
    public NativeHostMessageListener(string nativeClientKeyName, LocalLogFile localLogFile)
    {
        // Cleanup the registry by clearing the active port when the process is closed
        AppDomain.CurrentDomain.ProcessExit += (s, e) =>
        {
            // Runs on any normal exit, including the Environment.Exit in OnWebSocketClosed, so
            // this process's port value is removed; ClearActivePort logs its own failures.
            ClearActivePort();
        };

        // A stream separate from the one NativeMessagingApp opens, but both write to the same
        // process output.
        _stdOut = Console.OpenStandardOutput();

        _nativeClientKeyName = nativeClientKeyName;
        _log = localLogFile;
    }

    //****************************************************************************************
    // Public methods
    //****************************************************************************************
    public void Start()
    {
        try
        {
            LogLocal("NativeClientMessageListener is starting...");
            // Worked case: if the first port throws HttpListenerException and the second starts,
            // the second becomes ActivePort. If every port fails, no port is registered and
            // ActivePort stays 0.
            for (ushort port = ElsavexPorts.NativeMessageHostMinPort; port <= ElsavexPorts.NativeMessageHostMaxPort; port++)
            {
                try
                {
                    // A new server for every attempt, so each try starts from an empty set of
                    // listeners.
                    _ws = new WebSocketServer();
                    Endpoints = new List<WSEndpoint>
                    {
                        new WSEndpoint
                        {
                            // Each websocket endpoint buffers at most 65535 bytes.
                            MaxBufferSize = 65535,
                            Port = port,
                            RelativeURIEndpoint = "messaging",
                            IsEncrypted = false,
                        },
                    };
                    // This object is registered as the listener for both loopback host forms, the
                    // IP and the name.
                    _ws.AddListener("http://127.0.0.1", this);
                    _ws.AddListener("http://localhost", this);
                    _ws.Start();
                    // The port is published only after Start succeeded, so the registry never
                    // points at a port that failed to start.
                    SetActivePort(port);
                    break;
                }
                catch (HttpListenerException ex)
                {
                    // Only HttpListenerException moves on to the next port; it is logged and the
                    // loop continues.
                    LogLocal($"NativeClientMessageListener - {port} is unavailable. " +
                        $"Message was: {ex.Message}");
                }
            }

        }
        catch (Exception ex)
        {
            // Any other exception ends the port search; it is logged, not rethrown, so the caller
            // goes on with no running server.
            LogLocal("NativeClientMessageListener::Start() - Exception caught!");
            LogLocal(ex.ToString());
        }
    }

    public void Stop()
    {
        try
        {
            LogLocal("NativeClientMessageListener is stopping...");
            // When the server isn't running this returns before clearing the registry value or
            // disposing stdout.
            if(_ws.IsRunning == false ) { return; }
            _ws?.Stop();
            ClearActivePort();
            // After disposal, any later SendNativeHostMessage write throws inside its try and is
            // only logged.
            _stdOut?.Dispose();
        }
        catch (Exception)
        {

        }

    }

    public async Task SendClientMessage(JToken message)
    {
        // Does nothing unless a server has started and is still running.
        if (_ws?.IsRunning != true) { return; }
        List<WebSocketContext> connections = null;
        lock (_lock)
        {
            // Takes a copy under the lock so the awaited sends below run without holding it while
            // clients come and go.
            connections = _connections.ToList();
        }

        // Serialized once and reused for every client.
        var json = message.ToString();
        foreach (var ctx in connections)
        {
            // Sends go one client at a time, so a slow client delays the ones after it.
            await SendToContext(ctx, json);
        }
    }

    public async Task SendToContext(WebSocketContext context, string message)
    {
        try
        {
            // Each send's exception is swallowed, so one failing client doesn't stop delivery to
            // the rest.
            await _ws?.SendStringAsync(context, message);
        }
        catch (Exception)
        {

        }

    }

    //****************************************************************************************
    // Private, Internal methods
    //****************************************************************************************
    private void SetActivePort(ushort port)
    {
        try
        {
            ActivePort = port;
            // The process id becomes the value name, so several host processes can publish their
            // own ports under one key.
            int processId = Process.GetCurrentProcess().Id;
            // Always the Chrome path under HKEY_CURRENT_USER, whichever browser launched the host.
            string keyPath = @"Software\Google\Chrome\NativeMessagingHosts\" + _nativeClientKeyName;
            using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                LogLocal($"NativeClientMessageListener - Setting active port in registry path {keyPath} " +
                    $"to {port} for process {processId}");
                // Example: process 4120 listening on 5001 stores the DWORD value named "4120" with
                // data 5001.
                key.SetValue($"{processId}", port, RegistryValueKind.DWord);
                key.Close();
            }
        }
        catch (Exception ex)
        {
            LogLocal("NativeClientMessageListener - Exception caught setting active port.");
            LogLocal(ex.ToString());
        }

    }

    private void ClearActivePort()
    {
        try
        {
            LogLocal("NativeClientMessageListener - Clearing active port.");
            int processId = Process.GetCurrentProcess().Id;
            string keyPath = @"Software\Google\Chrome\NativeMessagingHosts\" + _nativeClientKeyName;
            // CreateSubKey opens the key or creates it, so clearing works even when the key was
            // never written.
            using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                // Checks for the value first, since deleting an absent value name throws.
                if (key.GetValueNames().Contains(processId.ToString()))
                {
                    key.DeleteValue(processId.ToString());
                }
                key.Close();
            }
        }
        catch (Exception ex)
        {
            LogLocal("NativeClientMessageListener - Exception caught clearing active port.");
            LogLocal(ex.ToString());
        }

    }

    //****************************************************************************************
    // IWebSocketListener methods
    //****************************************************************************************
    public void OnWebSocketClosed(WebSocketServer server, WSEndpoint endpoint, WebSocketContext context)
    {
        lock (_lock)
        {
            // Removes the context first, so the count check sees the list without the closed
            // client.
            _connections.Remove(context);
            if (_connections.Count == 0)
            {
                // When the last client closes, the whole host exits; ProcessExit handlers then
                // clear the port and complete NativeMessagingApp's queue.
                Environment.Exit(0);
            }
        }
    }

    public bool OnWebSocketConnect(WebSocketServer server, WSEndpoint endpoint, HttpListenerRequest originalRequest, WebSocketContext context)
    {
        // Browser pages always send an Origin header; local native clients do not.
        if (!string.IsNullOrEmpty(originalRequest?.Headers["Origin"]))
        {
            // Returning false turns the connection away before it is added to _connections.
            LogLocal("NativeMessageHostListener - Rejected a connection that carried an Origin header.");
            return false;
        }

        LogLocal("NativeMessageHostListener - A client has connected.");
        lock (_lock)
        {
            // Added before the control message is sent, so HasConnection is already true when the
            // browser hears of the client.
            _connections.Add(context);
        }

        LogLocal("NativeMessageHostListener - Sending 'client connected' control message to the host.");
        // The payload is the JSON string "client connected", sent with type "control".
        var ccMessage = new NativeHostMessage()
        {
            MessageType = "control",
            Payload = JToken.FromObject("client connected")
        };
        // Written straight to stdout on this callback's thread, not queued.
        SendNativeHostMessage(ccMessage);
        return true;
    }

    public void OnWebSocketData(WebSocketServer webSocketServer, WSEndpoint endpoint, WebSocketContext webSocketContext, WebSocketReceiveResult result, byte[] data)
    {
        // The frame must hold UTF-8 JSON text; JToken.Parse throws otherwise, and this method has
        // no catch.
        var message = new NativeHostMessage()
        {
            MessageType = "WsMessage",
            Payload = JToken.Parse(Encoding.UTF8.GetString(data))
        };
        SendNativeHostMessage(message);
    }

    private void SendNativeHostMessage(NativeHostMessage nativeMessage)
    {
        try
        {
            // The whole message, with type and payload, becomes UTF-8 JSON bytes.
            var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(nativeMessage));
            using (BinaryWriter bw = new BinaryWriter(new MemoryStream()))
            {
                // BinaryWriter writes the int as 4 little-endian bytes, the length prefix native
                // messaging expects before the JSON.
                bw.Write(data.Length);
                bw.Write(data);
                // Counts the prefix too. Example: 40 bytes of JSON give 44 bytes, 28 00 00 00
                // followed by the JSON.
                int length = (int)bw.BaseStream.Length;
                using (BinaryReader reader = new BinaryReader(bw.BaseStream))
                {
                    // The writer leaves the position at the end, so it rewinds to read from the
                    // prefix.
                    reader.BaseStream.Seek(0, SeekOrigin.Begin);
                    // Prefix and body go out in a single write to stdout.
                    _stdOut.Write(reader.ReadBytes(length));
                }
            }
        }
        catch (Exception e)
        {
            LogLocal("NativeHostMessageListener::SendNativeHostMessage() - unexpected exception!");
            LogLocal(e.ToString());
        }
    }

    //****************************************************************************************
    // Logging methods
    //****************************************************************************************
    private void LogLocal(string message)
    {
        // Every entry ends with a newline and never clears earlier log content.
        _log.LogLocal(message, true, false);
    }
}
