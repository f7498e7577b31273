// Stands in for the Azure IoT hub service itself: an in-process hub per host name holding the
// registered devices, their twins, the cloud-to-device queue of each device and the events each
// device sent. RegistryManager, ServiceClient and DeviceClient of this stand-in all work on it.
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices
{
    public sealed class InProcessHub
    {
        private static readonly ConcurrentDictionary<string, InProcessHub> _hubs = new(StringComparer.OrdinalIgnoreCase);

        internal ConcurrentDictionary<string, HubDevice> Devices { get; } = new(StringComparer.Ordinal);

        /// <summary>The hub of a host name, made on first use.</summary>
        public static InProcessHub ForHost(string hostName)
        {
            if (string.IsNullOrEmpty(hostName)) throw new ArgumentException("The IoT hub host name is required.", nameof(hostName));
            return _hubs.GetOrAdd(hostName, _ => new InProcessHub());
        }

        /// <summary>The hub named by the HostName entry of a service connection string.</summary>
        internal static InProcessHub ForConnectionString(string connectionString)
        {
            string host = (connectionString ?? string.Empty).Split(';')
                .Select(part => part.Trim())
                .FirstOrDefault(part => part.StartsWith("HostName=", StringComparison.OrdinalIgnoreCase))?
                .Substring("HostName=".Length);
            if (string.IsNullOrEmpty(host)) throw new FormatException("The IoT hub connection string has no HostName.");
            return ForHost(host);
        }

        /// <summary>The bodies of the device-to-cloud events a device has sent, oldest first (the service side's read).</summary>
        public IReadOnlyList<byte[]> GetDeviceEvents(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out HubDevice device) ? device.Events.ToArray() : Array.Empty<byte[]>();
        }
    }

    internal sealed class HubDevice(Device device)
    {
        public Device Device { get; } = device;
        public Twin Twin { get; } = new Twin(device.Id);
        public Channel<Client.Message> ToDevice { get; } = Channel.CreateUnbounded<Client.Message>();
        public ConcurrentDictionary<Guid, Client.Message> Locked { get; } = new();
        public ConcurrentQueue<byte[]> Events { get; } = new();
    }
}
