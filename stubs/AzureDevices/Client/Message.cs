// Stands in for the Azure IoT device SDK's message (Microsoft.Azure.Devices.Client.Message): a message a
// device receives from the hub or sends to it as an event.
namespace Microsoft.Azure.Devices.Client
{
    public class Message(byte[] byteArray)
    {
        private readonly byte[] _body = byteArray;

        internal Guid LockToken { get; } = Guid.NewGuid();

        internal DateTime ExpiryTimeUtc { get; init; }

        public byte[] GetBytes() => _body;
    }
}
