using System.Net;
using System.Net.Sockets;
using LanraVik.One.MessageLib.Contexts;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.MessageLib.WS;
using LanraVik.One.Messaging.WebSocketLib;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;
using Xunit;

namespace Security.Tests.Messaging
{
    /// <summary>
    /// The message listener (023) on 025's WebSocket server and the message client, over loopback.
    /// </summary>
    public class MessageListenerTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private static readonly IClientMessageLog Log = new ClientMessageLogConverter(null);

        [Fact]
        public async Task EncryptedRequestIsDispatchedToItsHandlerAndTheReplyCarriesItsToken()
        {
            AESKeyParams key = KeyGen.GetClientSessionKey("messaging-test", Guid.NewGuid());
            WSMessage handled = null;
            var registrar = new MessageHandlerRegistrar();
            registrar.MessageSubscribe(WSMessageType.GET_ENUM_VALUES, (message, caller) =>
            {
                handled = message;
                return WSMessageHandler.Continue(new EnumValuesReply { Payload = "values" });
            });

            using var host = new ListenerHost(registrar, key);
            var observer = new TokenObserver();
            var client = new WSMessageClient(Log, observer);
            client.Initialize<object>(null, new MessageHandlerRegistrar());
            await client.ConnectAsync(host.Uri, key);
            try
            {
                // Two requests in a row: each frame must end where its header says, or the second is lost.
                var first = new EnumValuesRequest { MessageToken = WSMessage.CreateTokenString() };
                var second = new EnumValuesRequest { MessageToken = WSMessage.CreateTokenString() };
                Task<WSMessage> firstReply = observer.Expect(first.MessageToken);
                Task<WSMessage> secondReply = observer.Expect(second.MessageToken);
                client.SendMessageAsync(first);
                client.SendMessageAsync(second);

                var response = Assert.IsType<EnumValuesReply>(await firstReply.WaitAsync(Timeout));
                Assert.Equal("values", response.Payload);
                Assert.IsType<EnumValuesReply>(await secondReply.WaitAsync(Timeout));
                Assert.IsType<EnumValuesRequest>(handled);
            }
            finally
            {
                client.Disconnect();
            }
        }

        [Fact]
        public async Task HandlerThatThrowsIsAnsweredWithInternalErrorCarryingTheRequestToken()
        {
            var registrar = new MessageHandlerRegistrar();
            registrar.MessageSubscribe(WSMessageType.GET_ENUM_VALUES, (message, caller) => throw new InvalidOperationException("handler failed"));

            using var host = new ListenerHost(registrar, null);
            var observer = new TokenObserver();
            var client = new WSMessageClient(Log, observer);
            client.Initialize<object>(null, new MessageHandlerRegistrar());
            await client.ConnectAsync(host.Uri);
            try
            {
                var request = new EnumValuesRequest { MessageToken = WSMessage.CreateTokenString() };
                Task<WSMessage> reply = observer.Expect(request.MessageToken);
                client.SendMessageAsync(request);

                var error = Assert.IsType<WSWebSocketErrorMessage>(await reply.WaitAsync(Timeout));
                Assert.Equal(WSErrorType.INTERNAL_ERROR, error.Payload.ErrorType);
            }
            finally
            {
                client.Disconnect();
            }
        }

        [Fact]
        public async Task ClientConnectedAgainAfterDisconnectStillSends()
        {
            var registrar = new MessageHandlerRegistrar();
            registrar.MessageSubscribe(WSMessageType.GET_ENUM_VALUES, (message, caller) => WSMessageHandler.Continue(new EnumValuesReply { Payload = "values" }));
            using var host = new ListenerHost(registrar, null);
            var observer = new TokenObserver();
            var client = new WSMessageClient(Log, observer);
            client.Initialize<object>(null, new MessageHandlerRegistrar());
            int closed = 0;
            var closedTwice = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            client.OnClosed += (s, e) => { if (Interlocked.Increment(ref closed) == 2) closedTwice.TrySetResult(); };

            await client.ConnectAsync(host.Uri);
            client.Disconnect();
            // The reader thread disconnects a second time as it ends.
            await closedTwice.Task.WaitAsync(Timeout);
            await client.ConnectAsync(host.Uri);
            try
            {
                var request = new EnumValuesRequest { MessageToken = WSMessage.CreateTokenString() };
                Task<WSMessage> reply = observer.Expect(request.MessageToken);
                client.SendMessageAsync(request);

                Assert.IsType<EnumValuesReply>(await reply.WaitAsync(Timeout));
            }
            finally
            {
                client.Disconnect();
            }
        }

        [Fact]
        public async Task SendsStillQueuedWhenTheConnectionClosesAreAllAnswered()
        {
            using var host = new ListenerHost(new MessageHandlerRegistrar(), null);
            var client = new WSMessageClient(Log);
            client.Initialize<object>(null, new MessageHandlerRegistrar());
            await client.ConnectAsync(host.Uri);
            const int count = 200;
            int answered = 0;
            var allAnswered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Action answer = () => { if (Interlocked.Increment(ref answered) == count) allAnswered.TrySetResult(); };

            for (int i = 0; i < count; i++)
            {
                client.SendDataAsync(new byte[1024 * 1024], OpCode.BinaryFrame, -1, answer, ex => answer());
            }
            client.Disconnect();

            await allAnswered.Task.WaitAsync(Timeout);
        }

        [Fact]
        public void FrameArrivingOneByteAtATimeIsReadWhole()
        {
            byte[] payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            byte[] wire = WebSocketFrame.CreateFrame(OpCode.BinaryFrame, payload, new byte[] { 1, 2, 3, 4 }).ToBytes();

            WebSocketFrame frame = WebSocketFrame.ReadFrame(new OneByteAtATimeStream(wire));

            Assert.Equal(OpCode.BinaryFrame, frame.OpCode);
            Assert.Equal(payload, frame.PayloadData);
        }

        [Fact]
        public async Task HeartbeatReachesTheClientAndADisconnectedClientIsDropped()
        {
            using var host = new ListenerHost(new MessageHandlerRegistrar(), null);
            var dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            host.Listener.OnSocketDisconnect += (s, e) => dropped.TrySetResult();

            var heartbeat = new TaskCompletionSource<WSMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registrar = new MessageHandlerRegistrar();
            registrar.MessageSubscribe(WSMessageType.HEARTBEAT, (message, caller) =>
            {
                heartbeat.TrySetResult(message);
                return WSMessageHandler.Continue();
            });
            var client = new WSMessageClient(Log);
            client.Initialize<object>(null, registrar);
            await client.ConnectAsync(host.Uri);

            Assert.IsType<WSHeartbeatMessage>(await heartbeat.Task.WaitAsync(Timeout));

            client.Disconnect();
            await dropped.Task.WaitAsync(Timeout);
        }

        [Fact]
        public async Task MessageOfATypeWithoutFactoryGetsMessageNotFoundError()
        {
            using var host = new ListenerHost(new MessageHandlerRegistrar(), null);
            var error = new TaskCompletionSource<WSMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registrar = new MessageHandlerRegistrar();
            registrar.MessageSubscribe(WSMessageType.WEB_SOCKET_ERROR, (message, caller) =>
            {
                error.TrySetResult(message);
                return WSMessageHandler.Continue();
            });
            var client = new WSMessageClient(Log);
            client.Initialize<object>(null, registrar);
            await client.ConnectAsync(host.Uri);
            try
            {
                client.SendMessageAsync(new WSMessage(WSMessageType.SOCKET_ERROR_ENUM_VALUES));

                var reply = Assert.IsType<WSWebSocketErrorMessage>(await error.Task.WaitAsync(Timeout));
                Assert.Equal(WSErrorType.MESSAGE_NOT_FOUND, reply.Payload.ErrorType);
                Assert.Contains("SOCKET_ERROR_ENUM_VALUES", reply.Payload.OriginalMessageContent);
            }
            finally
            {
                client.Disconnect();
            }
        }

        [Fact]
        public async Task BaseConnectionContextSendCompletesWithFalse()
        {
            Assert.False(await new ConnectionContext().SendMessageAsync(new WSHeartbeatMessage()).WaitAsync(Timeout));
        }

        [Fact]
        public void InitAutogenousObjectsRegistersTheMessageClassFactories()
        {
            Autogenous.InitAutogenousObjects();

            WSMessage message = WSJSONMessageFactory.CreateObject("{\"MessageType\":\"TOKEN_RESPONSE\",\"MessageToken\":\"t-1\"}");

            Assert.IsType<WSTokenResponseMessage>(message);
            Assert.Equal("t-1", message.MessageToken);
        }

        /// <summary>
        /// A WebSocket server with one WSMessageListener on a free loopback port, wired as the hub does it.
        /// </summary>
        private sealed class ListenerHost : IDisposable
        {
            private readonly WebSocketServer _server = new WebSocketServer(Log);

            public ListenerHost(IMessageHandlerRegistrar registrar, AESKeyParams key)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                Uri = $"http://127.0.0.1:{port}/messaging/";
                Listener = new WSMessageListener(Log);
                Listener.Initialize<object>(null, registrar,
                    new List<WSEndpoint> { new WSEndpoint { UriEndpoint = Uri, IsEncrypted = key != null } }, key);
                _server.AddListener(Listener);
                _server.Start();
                Listener.Start();
            }

            public string Uri { get; }
            public WSMessageListener Listener { get; }

            public void Dispose()
            {
                Listener.Shutdown();
                _server.Stop();
            }
        }

        /// <summary>A stream that hands out one byte per read, as a TCP stream may when a frame is split.</summary>
        private sealed class OneByteAtATimeStream(byte[] data) : MemoryStream(data)
        {
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));

            public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 1)]);
        }

        /// <summary>
        /// Matches received messages to the tokens of sent requests, as the SDK clients' observers do.
        /// </summary>
        private sealed class TokenObserver : IWSMessageObserver
        {
            private readonly Dictionary<string, TaskCompletionSource<WSMessage>> _pending = new();

            public Task<WSMessage> Expect(string token)
            {
                var tcs = new TaskCompletionSource<WSMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (_pending) { _pending[token] = tcs; }
                return tcs.Task;
            }

            public void PreProcessReceive(ConnectionContext context, ref WSMessage message)
            {
                lock (_pending)
                {
                    if (message.MessageToken != null && _pending.Remove(message.MessageToken, out var tcs))
                    {
                        tcs.TrySetResult(message);
                    }
                }
            }

            public void PreProcessSend(ConnectionContext context, ref WSMessage message) { }

            public void BytesSent(ConnectionContext context, OpCode dataType, int byteCount) { }
        }
    }

    /// <summary>Request bound to GET_ENUM_VALUES through the factory its static constructor registers.</summary>
    public class EnumValuesRequest : WSMessage
    {
        static EnumValuesRequest() { AddFactory<EnumValuesRequest>(); }

        public EnumValuesRequest() : base(WSMessageType.GET_ENUM_VALUES) { }
    }

    /// <summary>Reply bound to ENUM_VALUES.</summary>
    public class EnumValuesReply : WSPayloadMessage<string>
    {
        static EnumValuesReply() { AddFactory<EnumValuesReply>(); }

        public EnumValuesReply() : base(WSMessageType.ENUM_VALUES) { }
    }
}
