using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;

namespace LanraVik.One.Messaging.WebSocketLib;

/// <summary>
/// Client that owns one WebSocket, a reader thread and a sender thread. Outgoing messages go
/// through a blocking queue that the sender thread drains, so callers never wait on the socket.
/// </summary>
public class WebSocketClient : IDisposable
{
    public event EventHandler<WebSocketClientDataEventArgs> OnClientMessage = (_, _) => { };
    public event EventHandler<WebSocketClientException> OnWebSocketClientException = (_, _) => { };
    public event EventHandler OnConnected = (_, _) => { };
    public event EventHandler OnClosed = (_, _) => { };

    private Thread _clientThread;
    protected WebSocket _socket = null;
    private string _debugName;

    /// <summary>
    /// The queue is shared by all senders and by Disconnect; a null entry wakes the sender thread,
    /// which stops once its socket is closed.
    /// </summary>
    private BlockingCollection<WSSendData> _sendQueue = new();
    private Thread _sendThread;
    /// <summary>
    /// A fresh random four-byte mask for each outgoing frame.
    /// </summary>
    private static byte[] _maskingBytes => RandomNumberGenerator.GetBytes(4);
    /// <summary>
    /// Throws on invalid characters instead of substituting them, and writes no byte-order mark.
    /// </summary>
    private static UTF8Encoding _encoding = new(false, true);

    private IClientMessageLog _logger;

    private object _lock = new object();

    public WebSocketClient(IClientMessageLog logger, string debugName = null)
    {
        _logger = logger;
        _debugName = debugName;
    }

    public string Uri { get; private set; }

    public bool IsConnected => this._socket?.IsConnected ?? false;

    public WSEndpoint Endpoint => this._socket?.Endpoint ?? null;

    protected AESKeyParams EncryptionParams { get; private set; }

    /// <summary>
    /// Returns at once if already connected. Any failure, including one raised by an OnConnected
    /// handler, is rethrown wrapped in WebSocketClientException.
    /// </summary>
    public async Task ConnectAsync(string uri, AESKeyParams keyParams = null)
    {
        if (IsConnected) return;

        try
        {
            // Set before the socket opens so the reader thread started below already sees the key
            // when the first message arrives.
            EncryptionParams = keyParams;

            Uri = uri;
            _socket = new(_logger);
            await _socket.ConnectAsync(new WSEndpoint()
            {
                IsEncrypted = keyParams != null,
                UriEndpoint = uri
            });

            // Receiving starts before the sender thread and before OnConnected, so a message can
            // arrive before handlers learn of the connection.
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

    /// <summary>
    /// Closes the socket, wakes the sender thread and raises OnClosed. The reader thread also calls
    /// this on exit, so OnClosed can be raised more than once.
    /// </summary>
    public void Disconnect()
    {
        try
        {
            _socket?.Close();

            // Take blocks until an item arrives, and the null entry is what ends the wait.
            _sendQueue?.Add(null); // release the consumer of the blocking collection so it can exit
            OnSocketClosed();
        }
        catch (Exception ex)
        {
            throw new WebSocketClientException("WebSocketClient::Disconnect - Error caught while disconnecting", ex);
        }
    }

    /// <summary>
    /// Queues a buffer for sending. A size of -1 means the whole buffer. With a key, the payload is
    /// encrypted into a pooled stream and always sent as a binary frame, whatever dataType is
    /// given.
    /// </summary>
    public void SendDataAsync(byte[] buffer, OpCode dataType, int size = -1, Action OnSuccess = null, Action<Exception> OnError = null)
    {
        try
        {
            size = size > -1 ? size : buffer.Length;
            if (EncryptionParams != null)
            {
                // The stream is sized for the plaintext, so the pool can hand back one whose
                // capacity fits.
                var stream = WsSocketLib.GetStream(size);
                AESEncryption.EncryptBytesToStream(buffer, size, EncryptionParams, stream);
                // GetBuffer exposes the whole pooled array, which can be longer than the data, so
                // the length is passed separately. The stream must not go back to the pool until
                // the send finishes, which is why both callbacks return it.
                SendAsync(stream.GetBuffer(), (int)stream.Length, OpCode.BinaryFrame, () =>
                {
                    WsSocketLib.ReturnStream(stream);
                    OnSuccess?.Invoke();
                }, (ex) =>
                {
                    WsSocketLib.ReturnStream(stream);
                    OnError?.Invoke(ex);
                });
            }
            else
            {
                SendAsync(buffer, size, dataType, OnSuccess, OnError);
            }
        }
        catch (Exception ex)
        {
            throw new WebSocketClientException("WebSocketClient::SendDataAsync - unexpected exception caught.", ex);
        }
    }

    /// <summary>
    /// Encrypted strings go as binary frames; plain strings go as UTF-8 text frames. OnError is
    /// called and then the exception is also rethrown.
    /// </summary>
    public void SendStringAsync(string data, Action OnSuccess = null, Action<Exception> OnError = null)
    {
        try
        {
            if (EncryptionParams != null)
            {
                // We can get the buffer direcetly because the stream suports gettting the underlying buffer
                var stream = WsSocketLib.GetStream();
                AESEncryption.EncryptStringToStream(data, EncryptionParams, stream);
                SendAsync(stream.GetBuffer(), (int)stream.Length, OpCode.BinaryFrame, () =>
                {
                    WsSocketLib.ReturnStream(stream);
                    OnSuccess?.Invoke();
                }, (ex) =>
                {
                    WsSocketLib.ReturnStream(stream);
                    OnError?.Invoke(ex);
                });
            }
            else
            {
                var buffer = _encoding.GetBytes(data);
                // -1 makes the sender thread use the full array length.
                SendAsync(buffer, -1, OpCode.Textframe, OnSuccess, OnError);
            }
        }
        catch (Exception ex)
        {
            OnError?.Invoke(ex);
            throw new WebSocketClientException("WebSocketClient::SendStringAsync - unexpected exception caught.", ex);
        }
    }

    /// <summary>
    /// Only enqueues the item; the send happens on the sender thread and the outcome is reported
    /// through the callbacks.
    /// </summary>
    private void SendAsync(byte[] buffer, int size, OpCode opCode, Action OnSuccess, Action<Exception> OnError)
    {
        var sendData = new WSSendData()
        {
            Data = buffer,
            Size = size,
            OpCode = opCode,
            OnSuccess = OnSuccess,
            OnError = OnError
        };

        try
        {
            // Add can throw if the collection has been completed or disposed; such errors go to
            // OnError instead of the caller.
            lock (_lock)
            {
                _sendQueue.Add(sendData);
            }

        }
        catch (Exception ex)
        {
            // if this occurs, it is a bug in this library
            OnError?.Invoke(ex);
        }
    }


    /// <summary>
    /// Sends one item at a time in queue order and blocks until each send finishes. Loops until the
    /// socket it started with drops or a null entry arrives after that. Per-item errors go to that
    /// item's OnError and to OnWebSocketClientException, and the loop goes on; items still queued
    /// when it ends get OnError.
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
                        // The loop test ends the loop once this socket is closed; a marker left
                        // by an earlier disconnect is skipped.
                        continue;
                    }

                    // Same rule as on enqueue: -1 means the whole array.
                    var size = sendData.Size > -1 ? sendData.Size : sendData.Data.Length;
                    socket.SendAsync(sendData.Data, size, sendData.OpCode, _maskingBytes).Wait();
                    sendData.OnSuccess?.Invoke();
                }
                catch (Exception ex)
                {
                    // sendData still holds the previous item if Take itself threw, so that item's
                    // OnError could be called a second time.
                    sendData?.OnError?.Invoke(ex);
                    OnWebSocketClientException(this, new WebSocketClientException("WebSocketClient - Exception caught processing send queue.", ex));
                }
            }
        }
        finally
        {
            var ex = new WebSocketClientException("WebSocketClient - The connection closed before the data was sent.", null);
            // clean up any remaining items
            while (true)
            {
                // Drains what is left so every pending caller gets OnError. Null markers are
                // skipped.
                if (_sendQueue.Count == 0)
                {
                    break;
                }
                else
                {
                    sendData = _sendQueue.Take();
                    if (sendData != null)
                    {
                        sendData.OnError?.Invoke(ex);
                    }
                }
            }
        }
    }

    // set this class as listening to see incoming messages.
    private void StartReceiving()
    {
        // The async lambda returns at its first await, so the thread ends early and the read loop
        // continues on the thread pool.
        _clientThread = new Thread(async () => await ReadClientMessages());
        _clientThread.Start();
    }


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
        while (_socket?.IsConnected ?? false)
        {
            Exception error = null;
            try
            {
                WebSocketMessage msg = _socket.ReadNextMessage();

                // Ping and pong frames carry no data for the caller; keep reading.
                if (msg.OpCode == OpCode.Ping || msg.OpCode == OpCode.Pong)
                {
                    continue;
                }

                if (msg.OpCode == OpCode.ConnectionClose)
                {
                    break;
                }

                byte[] data;
                if (EncryptionParams != null)
                {
                    // A wrong key surfaces here as CryptographicException, handled below.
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
                // Recorded so the shared error path below shuts the socket down, which reports it
                // a second time.
                error = ex;

                // Check exception type.
                // This one is likely a mismatched encryption keys
                // just shutdown the client, we cannot recover from this
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // If we catch any error, stop listening for client messages.
            // Ultimately this is the outcome we want in every instance
            if (error != null)
            {
                // any exception terminates the socket
                await ShutdownAsync();

                OnWebSocketClientException(this, new WebSocketClientException("WebSocketClient - Exception caught listening for messages. This is expected if you have closed the connection.", error));
                // Leaves the loop so Disconnect runs below.
                break;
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

    // notify that we are closing
    private void OnSocketClosed()
    {
        OnClosed(this, new EventArgs());
    }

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
}
