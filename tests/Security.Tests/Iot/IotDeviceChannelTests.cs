using LanraVik.One.MessageLib;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.Messaging.IoTLib;
using Microsoft.Azure.Devices;
using Newtonsoft.Json;
using Torvabex.Client.Common.Logging;
using Xunit;

namespace Security.Tests.Iot
{
    public class IotDeviceChannelTests
    {
        /// <summary>A connection string of a hub of its own (the in-process stand-in of stubs/AzureDevices).</summary>
        private static string NewHubConnectionString() =>
            $"HostName=hub-{Guid.NewGuid():N}.azure-devices.net;SharedAccessKeyName=iothubowner;SharedAccessKey={Convert.ToBase64String(Guid.NewGuid().ToByteArray())}";

        /// <summary>The agent's side: a hub listening as the device "agent-device", its handlers registered before it starts.</summary>
        private async Task<MeltaTiaMessageHub> StartAgentHub(string connectionString, Action<MessageHandlerRegistrar> register)
        {
            Device agentDevice = await IotRegistry.GetRegistry(new IotConnectionString(connectionString)).AddDeviceAsync("agent-device");
            var hub = new MeltaTiaMessageHub();
            hub.Initialize(this, new ClientMessageLogConverter(null));
            register(hub.MessageRegistrar);
            hub.StartIotDeviceListener(this, connectionString, "agent-device",
                agentDevice.Authentication.SymmetricKey.PrimaryKey, agentDevice.Authentication.SymmetricKey.SecondaryKey);
            return hub;
        }

        [Fact]
        public async Task MessageSentToTheAgentDevice_IsDispatchedToItsHandler_AndTheReplyReachesTheSender()
        {
            string connectionString = NewHubConnectionString();
            WSMessage handled = null;
            var hub = await StartAgentHub(connectionString, registrar => registrar.MessageSubscribe(WSMessageType.HEARTBEAT, (message, caller) =>
            {
                handled = message;
                return WSMessageHandler.Continue(new WSTokenResponseMessage(new TokenResponseMessagePayload(message.MessageType)));
            }));

            // The other end: a device of the same hub that sends through the service side and listens for the reply.
            var console = new IotDeviceClient();
            var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            console.OnClientMessage += (sender, e) => reply.TrySetResult(e.ClientMessageUtf8Payload);
            try
            {
                await console.InitializeAsync(new IotConnectionString(connectionString), "console-device", null, null, true);
                var request = new WSHeartbeatMessage { MessageFrom = "console-device" };
                await console.SendToDeviceAsync("agent-device", request);

                WSMessage response = JsonConvert.DeserializeObject<WSMessage>(await reply.Task.WaitAsync(TimeSpan.FromSeconds(10)));

                Assert.IsType<WSHeartbeatMessage>(handled);
                Assert.Equal(request.MessageID, handled.MessageID);
                Assert.Equal(WSMessageType.TOKEN_RESPONSE, response.MessageType);
                Assert.Equal("agent-device", response.MessageFrom);
            }
            finally
            {
                await console.StopListeningAsync();
                await hub.StopIotListenerAsync();
            }
        }

        [Fact]
        public async Task SendToAMissingDevice_FailsToTheCaller()
        {
            var hub = await StartAgentHub(NewHubConnectionString(), registrar => { });
            try
            {
                await Assert.ThrowsAsync<MeltaTiaMessageHubException>(() => hub.SendToDeviceAsync("missing-device", new WSHeartbeatMessage()));
            }
            finally
            {
                await hub.StopIotListenerAsync();
            }
        }

        [Fact]
        public void HubUri_IsReadWhenHostNameIsTheLastEntryWithoutASemicolon()
        {
            Assert.Equal("hub.example", new IotConnectionString("SharedAccessKeyName=owner;HostName=hub.example").HubUri);
        }
    }
}
