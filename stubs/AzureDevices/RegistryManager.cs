// Stands in for the Azure IoT service SDK's registry client (Microsoft.Azure.Devices.RegistryManager
// and its paged IQuery): adds, reads and removes devices and reads and patches twins of the
// in-process hub named by the connection string's HostName.
using System.Security.Cryptography;
using Microsoft.Azure.Devices.Common.Exceptions;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices
{
    public class RegistryManager
    {
        private readonly InProcessHub _hub;

        private RegistryManager(InProcessHub hub)
        {
            _hub = hub;
        }

        public static RegistryManager CreateFromConnectionString(string connectionString)
        {
            return new RegistryManager(InProcessHub.ForConnectionString(connectionString));
        }

        /// <summary>Registers the device under its id with two new symmetric keys and returns it.</summary>
        public Task<Device> AddDeviceAsync(Device device)
        {
            var added = new Device(device.Id)
            {
                Authentication = new AuthenticationMechanism
                {
                    SymmetricKey = new SymmetricKey { PrimaryKey = NewKey(), SecondaryKey = NewKey() }
                }
            };
            if (!_hub.Devices.TryAdd(device.Id, new HubDevice(added)))
                throw new DeviceAlreadyExistsException($"Device '{device.Id}' already exists.");
            return Task.FromResult(added);
        }

        /// <summary>The device, or null when none has the id.</summary>
        public Task<Device> GetDeviceAsync(string deviceId)
        {
            return Task.FromResult(_hub.Devices.TryGetValue(deviceId, out HubDevice device) ? device.Device : null);
        }

        /// <summary>Removes the device and ends the receive of its clients.</summary>
        public Task RemoveDeviceAsync(string deviceId)
        {
            if (!_hub.Devices.TryRemove(deviceId, out HubDevice device))
                throw new DeviceNotFoundException($"Device '{deviceId}' not found.");
            device.ToDevice.Writer.TryComplete();
            return Task.CompletedTask;
        }

        public Task<Twin> GetTwinAsync(string deviceId)
        {
            return Task.FromResult(Find(deviceId).Twin);
        }

        /// <summary>Applies the patch when <paramref name="etag"/> is the twin's current one; otherwise it fails.</summary>
        public Task<Twin> UpdateTwinAsync(string deviceId, string jsonTwinPatch, string etag)
        {
            Twin twin = Find(deviceId).Twin;
            lock (twin)
            {
                if (twin.ETag != etag)
                    throw new InvalidOperationException($"The twin of device '{deviceId}' has changed (ETag mismatch).");
                twin.ETag = Guid.NewGuid().ToString("N");
            }
            return Task.FromResult(twin);
        }

        /// <summary>Only "SELECT * FROM devices" (without a condition) is understood; it pages the twins of all devices.</summary>
        public IQuery CreateQuery(string sqlQueryString, int? pageSize)
        {
            string compact = string.Concat((sqlQueryString ?? string.Empty).Where(c => !char.IsWhiteSpace(c)));
            if (!compact.Equals("SELECT*FROMdevices", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"The in-process hub runs no query but 'SELECT * FROM devices': '{sqlQueryString}'.");
            return new TwinQuery(_hub.Devices.Values.Select(d => d.Twin).ToList(), pageSize ?? 100);
        }

        private HubDevice Find(string deviceId)
        {
            return _hub.Devices.TryGetValue(deviceId, out HubDevice device) ? device
                : throw new DeviceNotFoundException($"Device '{deviceId}' not found.");
        }

        private static string NewKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        private sealed class TwinQuery(List<Twin> twins, int pageSize) : IQuery
        {
            private int _next;

            public bool HasMoreResults => _next < twins.Count;

            public Task<IEnumerable<Twin>> GetNextAsTwinAsync()
            {
                var page = twins.Skip(_next).Take(pageSize).ToList();
                _next += page.Count;
                return Task.FromResult<IEnumerable<Twin>>(page);
            }
        }
    }

    public interface IQuery
    {
        bool HasMoreResults { get; }

        Task<IEnumerable<Twin>> GetNextAsTwinAsync();
    }
}
