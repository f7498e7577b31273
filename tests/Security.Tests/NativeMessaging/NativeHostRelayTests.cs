using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Elsavex.Client.Common;
using Elsavex.NativeMessaging.SDK;
using LanraVik.One.MessageLib;
using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json.Linq;
using Security.Tests.DnsService;
using Xunit;

namespace Security.Tests.NativeMessaging
{
    /// <summary>
    /// The native messaging relay: a browser extension's length-prefixed message on the host's stdin reaches the
    /// agent's hub through the agent's <see cref="NativeMessagingClient"/>, and the hub's reply comes back on the
    /// host's stdout, length-prefixed.
    /// </summary>
    public class NativeHostRelayTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        [Fact]
        public async Task ExtensionMessageReachesTheAgentHubAndTheReplyComesBackOnStdout()
        {
            // The host takes the first free port of its range; here the registry that tells the agent which one
            // is not there, so the test looks for it the same way before starting the host.
            int port = FirstFreePort(ElsavexPorts.NativeMessageHostMinPort, ElsavexPorts.NativeMessageHostMaxPort);
            string logPath = Path.Combine(Path.GetTempPath(), $"native-host-{Guid.NewGuid():N}.log");
            string[] arguments = ["exec", typeof(NativeHostRelayProgram).Assembly.Location, NativeHostRelayProgram.Argument, logPath];
            var start = new ProcessStartInfo("dotnet", arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };

            using Process host = Process.Start(start);
            try
            {
                var handled = new TaskCompletionSource<WSMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
                var hub = new MeltaTiaMessageHub();
                hub.MessageRegistrar.MessageSubscribe(WSMessageType.HEARTBEAT, (message, caller) =>
                {
                    handled.TrySetResult(message);
                    return WSMessageHandler.Continue();
                });
                var client = new NativeMessagingClient(new Log(), hub, host.Id, null);
                await ConnectWithRetries(client, $"http://127.0.0.1:{port}/messaging");

                Stream fromHost = host.StandardOutput.BaseStream;
                JObject connected = await ReadNativeMessage(fromHost);
                Assert.Equal("control", (string)connected["MessageType"]);

                byte[] request = Encoding.UTF8.GetBytes(
                    "{\"MessageType\":\"wsmessage\",\"Payload\":{\"MessageType\":\"HEARTBEAT\",\"MessageToken\":\"t-1\"}}");
                Stream toHost = host.StandardInput.BaseStream;
                byte[] length = new byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)request.Length);
                await toHost.WriteAsync(length);
                await toHost.WriteAsync(request);
                await toHost.FlushAsync();

                Assert.IsType<WSHeartbeatMessage>(await handled.Task.WaitAsync(Timeout));
                JObject reply = await ReadNativeMessage(fromHost);
                Assert.Equal("WsMessage", (string)reply["MessageType"]);
                Assert.Equal(nameof(WSMessageType.TOKEN_RESPONSE), (string)reply["Payload"]["MessageType"]);
                Assert.Equal("t-1", (string)reply["Payload"]["MessageToken"]);
            }
            finally
            {
                if (!host.HasExited)
                {
                    host.Kill();
                }
                File.Delete(logPath);
            }
        }

        private static int FirstFreePort(int min, int max)
        {
            for (int port = min; port <= max; port++)
            {
                try
                {
                    var probe = new TcpListener(IPAddress.Loopback, port);
                    probe.Start();
                    probe.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
            throw new InvalidOperationException("No free port in the native host range.");
        }

        private static async Task ConnectWithRetries(NativeMessagingClient client, string url)
        {
            var deadline = DateTime.UtcNow + Timeout;
            while (true)
            {
                try
                {
                    await client.Connect(url);
                    return;
                }
                catch (Exception) when (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(200);
                }
            }
        }

        private static async Task<JObject> ReadNativeMessage(Stream stream)
        {
            using var cts = new CancellationTokenSource(Timeout);
            byte[] length = new byte[4];
            await stream.ReadExactlyAsync(length, cts.Token);
            byte[] json = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
            await stream.ReadExactlyAsync(json, cts.Token);
            return JObject.Parse(Encoding.UTF8.GetString(json));
        }
    }
}
