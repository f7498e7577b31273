// Stands in for the Azure IoT service SDK's cloud-to-device messaging (Microsoft.Azure.Devices.ServiceClient
// and Microsoft.Azure.Devices.Message): SendAsync queues the message for the device's DeviceClient.
using Microsoft.Azure.Devices.Common.Exceptions;

namespace Microsoft.Azure.Devices
{
    public class ServiceClient : IDisposable
    {
        private readonly InProcessHub _hub;

        private ServiceClient(InProcessHub hub)
        {
            _hub = hub;
        }

        public static ServiceClient CreateFromConnectionString(string connectionString)
        {
            return new ServiceClient(InProcessHub.ForConnectionString(connectionString));
        }

        public Task SendAsync(string deviceId, Message message)
        {
            if (!_hub.Devices.TryGetValue(deviceId, out HubDevice device))
                throw new DeviceNotFoundException($"Device '{deviceId}' not found.");
            device.ToDevice.Writer.TryWrite(new Client.Message(message.Body) { ExpiryTimeUtc = message.ExpiryTimeUtc });
            return Task.CompletedTask;
        }

        /// <summary>Nothing is held open in process.</summary>
        public Task CloseAsync() => Task.CompletedTask;

        public void Dispose()
        {
        }
    }

    public class Message(byte[] byteArray)
    {
        internal byte[] Body { get; } = byteArray;

        /// <summary>The message is dropped undelivered after this time; the default value means never.</summary>
        public DateTime ExpiryTimeUtc { internal get; set; }
    }
}
