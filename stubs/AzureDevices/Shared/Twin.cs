// Stands in for the Azure IoT SDK's device twin (Microsoft.Azure.Devices.Shared.Twin). The stand-in
// keeps no twin properties, since no caller reads them; an update renews the ETag.
namespace Microsoft.Azure.Devices.Shared
{
    public class Twin
    {
        internal Twin(string deviceId)
        {
            DeviceId = deviceId;
            ETag = Guid.NewGuid().ToString("N");
        }

        public string DeviceId { get; }

        public string ETag { get; internal set; }
    }
}
