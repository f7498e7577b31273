// Stands in for the Azure IoT service SDK's device identity (Microsoft.Azure.Devices.Device and its
// symmetric-key authentication); the in-process hub fills in the keys when the device is added.
namespace Microsoft.Azure.Devices
{
    public class Device
    {
        public Device(string id)
        {
            Id = id;
        }

        internal string Id { get; }

        public AuthenticationMechanism Authentication { get; internal set; }
    }

    public class AuthenticationMechanism
    {
        public SymmetricKey SymmetricKey { get; internal set; }
    }

    public class SymmetricKey
    {
        public string PrimaryKey { get; internal set; }
        public string SecondaryKey { get; internal set; }
    }
}
