using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanraVik.One.Messaging.WebSocketLib;

/// <summary>
/// Variant built on WebSocket2 that sends whole arrays without pooled streams. Decryption failures
/// shut the socket; other read errors are reported and reading continues.
/// </summary>
public class WebSocketClient2
{
    public event EventHandler<WebSocketClientDataEventArgs> OnClientMessage = (_, _) => { };
    public event EventHandler<WebSocketClientException> OnWebSocketClientException = (_, _) => { };
    public event EventHandler OnConnected = (_, _) => { };
    public event EventHandler OnClosed = (_, _) => { };

    private Thread _clientThread;
    private WebSocket2 _socket = null;
    private string _debugName;

    private BlockingCollection<WSSendData> _sendQueue = new();
    private Thread _sendThread;
    private static byte[] _maskingBytes = [0, 1, 0, 1];
    /// <summary>
    /// Unlike WebSocketClient, this encoder replaces invalid characters instead of throwing.
    /// </summary>
    private static UTF8Encoding encoding = new();

    private IClientMessageLog _logger;
    private object _lock = new object();
    public WebSocketClient2(IClientMessageLog logger, string debugName = null)
    {
        _logger = logger;
        _debugName = debugName;
    }

    public string Uri { get; private set; }

    public bool IsConnected => this._socket?.IsConnected ?? false;

    public WSEndpoint Endpoint => this._socket?.Endpoint ?? null;

    protected AESKeyParams EncryptionParams { get; private set; }

    public async Task ConnectAsync(string uri, AESKeyParams keyParams = null)
    {
        if (IsConnected) return;

        try
        {
            EncryptionParams = keyParams;

            Uri = uri;
            _socket = new(_logger);
            await _socket.ConnectAsync(new WSEndpoint()
            {
                IsEncrypted = keyParams != null,
                UriEndpoint = uri
            });

            StartReceiving();

            _sendThread = new Thread(SendQueueProc);
            _sendThread.Start();

            OnConnected(this, new EventArgs());
        }
        catch (Exception ex)
        {
            throw new WebSocketClientException("WebSocketClient::ConnectAsync - Could not connect", ex);
        }
    }

    public void Disconnect()
    {
        try
        {
            _socket?.Close();

            _sendQueue?.Add(null); // release the consumer of the blocking collection so it can exit
            OnSocketClosed();
        }
        catch (Exception ex)
        {
            throw new WebSocketClientException("WebSocketClient::Disconnect - Error caught while disconnecting", ex);
        }
    }

    /// <summary>
    /// Always sends a binary frame. With a key, the encrypted copy replaces the buffer; the
    /// ArraySegment values are not used.
    /// </summary>
    public void SendDataAsync(byte[] buffer, Action OnSuccess = null, Action<Exception> OnError = null)
    {
        try
        {
            if (EncryptionParams != null)
            {
                var encryptedBytes = AESEncryption.EncryptBytes(buffer, EncryptionParams);
                var arraySegment = new ArraySegment<byte>(encryptedBytes);
                buffer = encryptedBytes;
            }
            else
            {
                var arraySegment = new ArraySegment<byte>(buffer);
            }

            SendAsync(buffer, OpCode.BinaryFrame, OnSuccess, OnError);
        }
        catch (Exception ex)
        {
            throw new WebSocketClientException("WebSocketClient::SendDataAsync - unexpected exception caught.", ex);
        }
    }

    /// <summary>
    /// Encrypted strings go as binary frames, plain ones as UTF-8 text. On failure OnError runs and
    /// the exception is still rethrown.
    /// </summary>
    public void SendStringAsync(string data, Action OnSuccess = null, Action<Exception> OnError = null)
    {
        try
        {
            if (EncryptionParams != null)
            {
                var buffer = AESEncryption.EncryptStringToBytes(data, EncryptionParams);
                SendAsync(buffer, OpCode.BinaryFrame, OnSuccess, OnError);
            }
            else
            {
                var buffer = encoding.GetBytes(data);
                SendAsync(buffer, OpCode.Textframe, OnSuccess, OnError);
            }
        }
        catch (Exception ex)
        {
            if (OnError != null)
            {
                OnError(ex);
            }

            throw new WebSocketClientException("WebSocketClient::SendStringAsync - unexpected exception caught.", ex);
        }
    }


    /// <summary>
    /// Only enqueues. Data is sent whole on the sender thread.
    /// </summary>
    private void SendAsync(byte[] buffer, OpCode opCode, Action OnSuccess, Action<Exception> OnError)
    {
        var sendData = new WSSendData()
        {
            Data = buffer,
            OpCode = opCode,
            OnSuccess = OnSuccess,
            OnError = OnError
        };

        try
        {
            lock (_lock)
            {
                _sendQueue.Add(sendData);
            }

        }
        catch (Exception ex)
        {
            // if this occurs, it is a bug in this library
            if (OnError != null)
            {
                OnError(ex);
            }
        }
    }


    /// <summary>
    /// Unlike WebSocketClient, OnSuccess is never invoked and errors are not raised as events, only
    /// passed to the item's OnError.
    /// </summary>
    private void SendQueueProc()
    {
        var socket = _socket;
        WSSendData sendData = null;
        try
        {
            while (socket.IsConnected)
            {
                try
                {
                    sendData = _sendQueue.Take();
                    if (sendData == null)
                    {
                        if (socket.IsConnected)
                        {
                            continue; // marker left by an earlier disconnect
                        }
                        break;
                    }

                    socket.SendAsync(sendData.Data, sendData.OpCode, _maskingBytes).Wait();
                }
                catch (Exception ex)
                {
                    // If Take threw, sendData is the previous item, so its OnError may run again.
                    sendData?.OnError?.Invoke(ex);
                }
            }
        }
        catch (ThreadAbortException ex)
        {
            // clean up any remaining items
            while (true)
            {
                // Fails every item still queued; null markers are skipped.
                if (_sendQueue.Count == 0)
                {
                    return;
                }
                else
                {
                    sendData = _sendQueue.Take();
                    sendData?.OnError?.Invoke(ex);
                }
            }
        }
    }


    #region Start Listen for Messages
    private void StartReceiving()
    {
        // The thread ends at the first await; the loop runs on the thread pool after that.
        _clientThread = new Thread(async () => await ReadClientMessages());
        _clientThread.Start();
    }
    #endregion

    #region Close WebSocket
    /// <summary>
    /// Shut down the client nicely by attempting to send a close message to the client.
    /// </summary>
    public async Task ShutdownAsync()
    {
        try
        {
            if (_socket?.IsConnected ?? false)
            {
                await _socket.CloseAsync();
            }
        }
        catch (Exception ex)
        {
            throw new WebSocketClientException("WebSocketClient::Shutdown() - Exception caught while shutting down.", ex);
        }
    }

    // perpetually listen from here for things coming from the client.
    private async Task ReadClientMessages()
    {
        while (_socket.IsConnected)
        {
            Exception error = null;
            try
            {
                var msg = _socket.ReadNextMessage();

                if (msg.OpCode == OpCode.Ping || msg.OpCode == OpCode.Pong)
                {
                    // Ping and pong frames carry no data for the caller; keep reading.
                    continue;
                }

                if (msg.OpCode == OpCode.ConnectionClose)
                {
                    break;
                }

                byte[] data;

                if (EncryptionParams != null)
                {
                    data = AESEncryption.DecryptBytes(msg.MessageData, EncryptionParams);
                }
                else
                {
                    data = msg.MessageData;
                }

                // We only want the OnClientMessage event to be fired if
                // we got message data in the proper format and are able to respond
                // to the client with a message, so we will isolate the event in
                // this nested try...catch
                try
                {
                    OnClientMessage(this, new WebSocketClientDataEventArgs(data, msg.OpCode));
                }
                catch (Exception ex)
                {
                    OnWebSocketClientException(this, new WebSocketClientException("WebSocketClient - Unhandled exception caught while firing event 'OnClientMessage'(Execution will continue).", ex));
                }
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                OnWebSocketClientException(this, new WebSocketClientException("WebSocketClient - CryptographicException caught in ListenForClientMessages().", ex));
                // error stays null unless shutting down fails, so the loop condition then sees the closed socket and exits.
                try
                {
                    await ShutdownAsync();
                }
                catch (Exception shutdownEx)
                {
                    error = shutdownEx;
                }

                // Check exception type.
                // This one is likely a mismatched encryption keys
                // just shutdown the client, we cannot recover from this
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // report any other error and keep listening
            if (error != null)
            {
                // The loop continues afterward, so a persistent read error is reported again on
                // every pass while the socket stays connected.
                OnWebSocketClientException(this, new WebSocketClientException("WebSocketClient - Exception caught listening for messages. This is expected if you have closed the connection.", error));
            }

            error = null;
        }

        try
        {
            // if we end up here, dispose gracefully

            this.Disconnect();
        }
        catch
        { }
    }
    #endregion


    // notify that we are closing
    private void OnSocketClosed()
    {
        OnClosed(this, new EventArgs());
    }
    #region Dispose
    /// <summary>
    /// Gently close the socket with a double fin handshake
    /// </summary>
    public void Dispose()
    {
        if ((_socket != null) && (_socket.IsConnected))
        {
            _socket.Close();
            _sendQueue?.Add(null); // release the consumer of the blocking collection so it can exit
            _socket = null;
        }
    }
    #endregion
}
