using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torvabex.Client.Common.Logging;

namespace LanraVik.One.Messaging.WebSocketLib;

/// <summary>
/// One WebSocket connection over a TcpClient, framed with WebSocketFrame. The server side is built on an
/// accepted TcpClient and answers the RFC 6455 opening handshake in AcceptSocketConnection; the client side
/// connects and sends the handshake in ConnectAsync. ReadNextMessage joins fragments and answers ping and
/// close frames itself. Sends are serialized, so frames of concurrent senders never interleave.
/// </summary>
public class WebSocket
{
    private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    private IClientMessageLog _logger;
    private TcpClient _client;
    private Stream _stream;
    private bool _isClient;
    private volatile bool _isConnected;
    private volatile bool _closeSent;
    private string _debugName;
    private SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Server side: a connection accepted by the listener; call AcceptSocketConnection next.
    /// </summary>
    public WebSocket(TcpClient client, IClientMessageLog logger)
    {
        _client = client;
        _logger = logger;
        _isClient = false;
    }

    /// <summary>
    /// Client side: call ConnectAsync next.
    /// </summary>
    public WebSocket(IClientMessageLog logger)
    {
        _logger = logger;
        _isClient = true;
    }

    public TcpClient Client => _client;

    public bool IsConnected => _isConnected && (_client?.Connected ?? false);

    public WSEndpoint Endpoint { get; private set; }

    /// <summary>
    /// The URL the client asked for: on the server built from the Host header and the request path
    /// (http://host:port/path), on the client the endpoint it connected to.
    /// </summary>
    public string UrlEndpoint { get; private set; }

    /// <summary>
    /// The path of the request, e.g. /messaging/.
    /// </summary>
    public string RelativeEndpoint { get; private set; }

    public void SetEndpoint(WSEndpoint endpoint)
    {
        Endpoint = endpoint;
    }

    public void SetDebugName(string name)
    {
        _debugName = name;
    }

    /// <summary>
    /// Server side of the opening handshake: reads the HTTP upgrade request and answers 101 with the
    /// Sec-WebSocket-Accept of its key. A request that is not a WebSocket upgrade gets 400 and throws.
    /// </summary>
    public void AcceptSocketConnection()
    {
        _stream = _client.GetStream();
        string[] lines = ReadHttpHeader(_stream);
        string[] requestLine = lines[0].Split(' ');
        string host = GetHeader(lines, "Host");
        string key = GetHeader(lines, "Sec-WebSocket-Key");
        string upgrade = GetHeader(lines, "Upgrade");

        if (requestLine.Length < 3 || requestLine[0] != "GET" || host == null || key == null
            || !string.Equals(upgrade, "websocket", StringComparison.OrdinalIgnoreCase))
        {
            WriteAscii(_stream, "HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n");
            throw new Exception($"WebSocket::AcceptSocketConnection - Not a WebSocket upgrade request: '{lines[0]}'.");
        }

        string path = requestLine[1];
        int query = path.IndexOf('?');
        RelativeEndpoint = query >= 0 ? path.Substring(0, query) : path;
        UrlEndpoint = $"http://{host}{RelativeEndpoint}";

        WriteAscii(_stream, "HTTP/1.1 101 Switching Protocols\r\n" +
                            "Upgrade: websocket\r\n" +
                            "Connection: Upgrade\r\n" +
                            $"Sec-WebSocket-Accept: {ComputeAccept(key)}\r\n\r\n");
        _isConnected = true;
        _logger?.LogVerbose(this, $"WebSocket{DebugSuffix} - Accepted connection for '{UrlEndpoint}'.");
    }

    /// <summary>
    /// Client side of the opening handshake: connects to the endpoint's host and port, sends the upgrade
    /// request and checks the 101 answer and its Sec-WebSocket-Accept.
    /// </summary>
    public async Task ConnectAsync(WSEndpoint endpoint)
    {
        var uri = new Uri(endpoint.UriEndpoint);
        _client = new TcpClient();
        await _client.ConnectAsync(uri.Host, uri.Port);
        _stream = _client.GetStream();

        string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        WriteAscii(_stream, $"GET {uri.PathAndQuery} HTTP/1.1\r\n" +
                            $"Host: {uri.Authority}\r\n" +
                            "Upgrade: websocket\r\n" +
                            "Connection: Upgrade\r\n" +
                            $"Sec-WebSocket-Key: {key}\r\n" +
                            "Sec-WebSocket-Version: 13\r\n\r\n");

        string[] lines = ReadHttpHeader(_stream);
        string[] statusLine = lines[0].Split(' ');
        if (statusLine.Length < 2 || statusLine[1] != "101" || GetHeader(lines, "Sec-WebSocket-Accept") != ComputeAccept(key))
        {
            _client.Close();
            throw new Exception($"WebSocket::ConnectAsync - The server refused the WebSocket handshake: '{lines[0]}'.");
        }

        Endpoint = endpoint;
        UrlEndpoint = endpoint.UriEndpoint;
        RelativeEndpoint = uri.AbsolutePath;
        _isConnected = true;
        _logger?.LogVerbose(this, $"WebSocket{DebugSuffix} - Connected to '{UrlEndpoint}'.");
    }

    /// <summary>
    /// Reads frames until one whole message is in: continuation frames are joined to the first fragment,
    /// a ping is answered with a pong and a pong is skipped. A close frame is answered (unless this side
    /// closed first), the connection is closed and the close message returned. A read failure closes the
    /// connection and is thrown.
    /// </summary>
    public WebSocketMessage ReadNextMessage()
    {
        OpCode messageOpCode = OpCode.ContinuationFrame;
        MemoryStream fragments = null;
        try
        {
            while (true)
            {
                WebSocketFrame frame = WebSocketFrame.ReadFrame(_stream);
                byte[] payload = frame.PayloadData ?? Array.Empty<byte>();

                switch (frame.OpCode)
                {
                    case OpCode.Ping:
                        SendAsync(payload, payload.Length, OpCode.Pong, NewMask()).Wait();
                        continue;

                    case OpCode.Pong:
                        continue;

                    case OpCode.ConnectionClose:
                        if (!_closeSent)
                        {
                            _closeSent = true;
                            SendAsync(payload, payload.Length, OpCode.ConnectionClose, NewMask()).Wait();
                        }
                        Close();
                        return new WebSocketMessage(OpCode.ConnectionClose, payload, Endpoint, this);

                    case OpCode.ContinuationFrame:
                        if (fragments == null)
                        {
                            throw new Exception("WebSocket::ReadNextMessage - Continuation frame without a first fragment.");
                        }
                        fragments.Write(payload, 0, payload.Length);
                        break;

                    default:
                        messageOpCode = frame.OpCode;
                        if (frame.FinalFrame)
                        {
                            return new WebSocketMessage(messageOpCode, payload, Endpoint, this);
                        }
                        fragments = new MemoryStream();
                        fragments.Write(payload, 0, payload.Length);
                        break;
                }

                if (frame.FinalFrame)
                {
                    return new WebSocketMessage(messageOpCode, fragments.ToArray(), Endpoint, this);
                }
            }
        }
        catch (Exception)
        {
            Close();
            throw;
        }
    }

    /// <summary>
    /// Sends the first count bytes of data as one final frame. Frames from a client must carry a mask
    /// (RFC 6455 5.3), from a server none.
    /// </summary>
    public async Task SendAsync(byte[] data, int count, OpCode opCode, byte[] maskingBytes = null)
    {
        byte[] bytes = WebSocketFrame.CreateFrame(opCode, data, maskingBytes, count).ToBytes();
        await _sendLock.WaitAsync();
        try
        {
            await _stream.WriteAsync(bytes, 0, bytes.Length);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public Task SendStringAsync(string data)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(data);
        return SendAsync(bytes, bytes.Length, OpCode.Textframe, NewMask());
    }

    /// <summary>
    /// Starts the closing handshake: sends a close frame; the peer's answering close frame ends the read
    /// loop, which then closes the connection. If the frame cannot be sent the connection is closed at once.
    /// </summary>
    public async Task CloseAsync()
    {
        if (_closeSent || !IsConnected)
        {
            return;
        }

        _closeSent = true;
        try
        {
            await SendAsync(Array.Empty<byte>(), 0, OpCode.ConnectionClose, NewMask());
        }
        catch (Exception ex)
        {
            _logger?.LogVerbose(this, $"WebSocket{DebugSuffix} - Close frame could not be sent.", ex);
            Close();
        }
    }

    /// <summary>
    /// Closes the TCP connection at once, without a closing handshake.
    /// </summary>
    public void Close()
    {
        _isConnected = false;
        _client?.Close();
    }

    private string DebugSuffix => string.IsNullOrEmpty(_debugName) ? string.Empty : $" [{_debugName}]";

    private byte[] NewMask()
    {
        return _isClient ? RandomNumberGenerator.GetBytes(4) : null;
    }

    private static string ComputeAccept(string key)
    {
        return Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + HandshakeGuid)));
    }

    private static void WriteAscii(Stream stream, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    /// <summary>
    /// Reads byte by byte up to the empty line that ends an HTTP header, so no frame byte after it is
    /// consumed. Returns the lines without the empty one.
    /// </summary>
    private static string[] ReadHttpHeader(Stream stream)
    {
        var header = new StringBuilder();
        while (header.Length < 4 || header[^1] != '\n' || header[^2] != '\r' || header[^3] != '\n' || header[^4] != '\r')
        {
            int b = stream.ReadByte();
            if (b < 0)
            {
                throw new Exception("WebSocket - The connection closed during the opening handshake.");
            }
            header.Append((char)b);
        }

        return header.ToString(0, header.Length - 4).Split("\r\n");
    }

    private static string GetHeader(string[] lines, string name)
    {
        for (int i = 1; i < lines.Length; i++)
        {
            int colon = lines[i].IndexOf(':');
            if (colon > 0 && string.Equals(lines[i].Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                return lines[i].Substring(colon + 1).Trim();
            }
        }

        return null;
    }
}
