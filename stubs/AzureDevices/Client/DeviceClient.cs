// Stands in for the Azure IoT device SDK's client (Microsoft.Azure.Devices.Client.DeviceClient): a device
// of the in-process hub of its host name opens with its SAS token, receives and completes the
// cloud-to-device messages queued for it, and sends events that the hub keeps for the service side.
using Microsoft.Azure.Devices.Client.Exceptions;

namespace Microsoft.Azure.Devices.Client
{
    public class DeviceClient : IDisposable
    {
        private readonly string _hostName;
        private readonly DeviceAuthenticationWithToken _auth;
        private readonly object _sync = new();
        private HubDevice _device;
        private CancellationTokenSource _closing;
        private ConnectionStatusChangesHandler _statusChanged;
        private IRetryPolicy _retryPolicy;
        private bool _disposed;

        private DeviceClient(string hostName, DeviceAuthenticationWithToken auth)
        {
            _hostName = hostName;
            _auth = auth;
        }

        public static DeviceClient Create(string hostname, IAuthenticationMethod authenticationMethod, TransportType transportType)
        {
            if (authenticationMethod is not DeviceAuthenticationWithToken auth)
                throw new ArgumentException("The in-process hub takes token authentication only.", nameof(authenticationMethod));
            return new DeviceClient(hostname, auth);
        }

        /// <summary>Kept only: in process, a receive waits until a message comes or the client closes.</summary>
        public uint OperationTimeoutInMilliseconds { get; set; }

        /// <summary>Kept only: in process, no operation fails transiently.</summary>
        public void SetRetryPolicy(IRetryPolicy retryPolicy) => _retryPolicy = retryPolicy;

        public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler statusChangesHandler) => _statusChanged = statusChangesHandler;

        /// <summary>Connects when the device is registered and the token is its own; otherwise UnauthorizedException.</summary>
        public Task OpenAsync()
        {
            HubDevice opened = null;
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_device != null) return Task.CompletedTask;

                if (InProcessHub.ForHost(_hostName).Devices.TryGetValue(_auth.DeviceId, out HubDevice device) &&
                    SharedAccessSignatureBuilder.IsValid(_auth.Token, $"{_hostName}/devices/{_auth.DeviceId}",
                        device.Device.Authentication.SymmetricKey.PrimaryKey, device.Device.Authentication.SymmetricKey.SecondaryKey))
                {
                    _device = opened = device;
                    _closing = new CancellationTokenSource();
                }
            }

            if (opened == null)
            {
                _statusChanged?.Invoke(ConnectionStatus.Disconnected, ConnectionStatusChangeReason.Bad_Credential);
                throw new UnauthorizedException($"Device '{_auth.DeviceId}' is not registered at '{_hostName}' or its token is not valid.");
            }
            _statusChanged?.Invoke(ConnectionStatus.Connected, ConnectionStatusChangeReason.Connection_Ok);
            return Task.CompletedTask;
        }

        /// <summary>Ends a pending receive, which then returns null.</summary>
        public Task CloseAsync()
        {
            CancellationTokenSource closing;
            lock (_sync)
            {
                closing = _closing;
                _device = null;
                _closing = null;
            }

            if (closing != null)
            {
                closing.Cancel();
                _statusChanged?.Invoke(ConnectionStatus.Disabled, ConnectionStatusChangeReason.Client_Close);
            }
            return Task.CompletedTask;
        }

        /// <summary>The next unexpired message queued for the device, locked until completed; null when the client closes.</summary>
        public async Task<Message> ReceiveAsync()
        {
            (HubDevice device, CancellationToken closing) = await OpenedAsync();
            try
            {
                while (true)
                {
                    Message message = await device.ToDevice.Reader.ReadAsync(closing);
                    if (message.ExpiryTimeUtc == default || message.ExpiryTimeUtc > DateTime.UtcNow)
                    {
                        device.Locked[message.LockToken] = message;
                        return message;
                    }
                }
            }
            catch (OperationCanceledException) when (closing.IsCancellationRequested)
            {
                return null;
            }
        }

        public async Task CompleteAsync(Message message)
        {
            (HubDevice device, _) = await OpenedAsync();
            if (!device.Locked.TryRemove(message.LockToken, out _))
                throw new DeviceMessageLockLostException("The message is not locked by this device; it was completed already or never received.");
        }

        public async Task SendEventAsync(Message message)
        {
            (HubDevice device, _) = await OpenedAsync();
            device.Events.Enqueue(message.GetBytes());
        }

        public void Dispose()
        {
            CloseAsync();
            _disposed = true;
        }

        private async Task<(HubDevice, CancellationToken)> OpenedAsync()
        {
            await OpenAsync();
            lock (_sync)
            {
                return _device != null ? (_device, _closing.Token) : throw new InvalidOperationException("The device client was closed.");
            }
        }
    }
}
