using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using LanraVik.One.Messaging.WebSocketLibDotNet;
using Xunit;

namespace Security.Tests.Messaging
{
    /// <summary>
    /// 026's HttpListener WebSocket server with a System.Net.WebSockets client, over loopback.
    /// </summary>
    public class DotNetWebSocketServerTests
    {
        [Fact]
        public async Task ServerAcceptsAClientWebSocketAndRelaysTextBothWays()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new EchoListener(port);
            var server = new WebSocketServer();
            server.AddListener("http://127.0.0.1", listener);
            // The server is not stopped: on Linux's managed HttpListener, Stop makes the pending GetContextAsync
            // throw ObjectDisposedException (http.sys throws HttpListenerException, which the loop catches),
            // and that escapes the server's async accept loop and ends the process.
            server.Start();

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var client = new ClientWebSocket();
            await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/messaging"), cts.Token);
            await client.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, cts.Token);

            var buffer = new byte[256];
            WebSocketReceiveResult result = await client.ReceiveAsync(buffer, cts.Token);

            Assert.Equal(WebSocketMessageType.Text, result.MessageType);
            Assert.Equal("echo:hello", Encoding.UTF8.GetString(buffer, 0, result.Count));
            Assert.Equal("hello", listener.Received);
        }

        /// <summary>Answers each text message with "echo:" and the text.</summary>
        private sealed class EchoListener : IWebSocketListener
        {
            public EchoListener(int port)
            {
                Endpoints = new List<WSEndpoint> { new WSEndpoint { Port = port, RelativeURIEndpoint = "messaging" } };
            }

            public List<WSEndpoint> Endpoints { get; }
            public string Received { get; private set; }

            public bool OnWebSocketConnect(WebSocketServer server, WSEndpoint endpoint, HttpListenerRequest originalRequest, WebSocketContext context) => true;

            public void OnWebSocketData(WebSocketServer webSocketServer, WSEndpoint endpoint, WebSocketContext webSocketContext, WebSocketReceiveResult result, byte[] array)
            {
                Received = Encoding.UTF8.GetString(array);
                webSocketServer.SendStringAsync(webSocketContext, "echo:" + Received).Wait();
            }

            public void OnWebSocketClosed(WebSocketServer server, WSEndpoint endpoint, WebSocketContext context) { }
        }
    }
}
