/*
 * Wraps one IoT Hub device. InitializeAsync gets a shared IotRegistry for the hub connection
 * string and fetches or creates the device's keys when none are given. It then builds a SAS-token
 * AMQP DeviceClient and a ServiceClient, and can start listening. Listening runs on a thread-pool
 * work item that opens the device client and loops on ReceiveAsync, completing each
 * cloud-to-device message before raising OnClientMessage; errors go to
 * OnDeviceClientListenException. The volatile IsListening flag is shared by that loop, both stop
 * methods and the connection-status handler, and clearing it ends the loop at its next check.
 * Sending, listening and twin updates need InitializeAsync to have run first.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Sockets;

using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Common.Exceptions;
using Microsoft.Azure.Devices;
using Torvabex.Client.Common.Extensions;
using Newtonsoft.Json;

namespace LanraVik.One.Messaging.IoTLib
{
    public class ClientMessageEventArgs : EventArgs
    {
        public ClientMessageEventArgs(Microsoft.Azure.Devices.Client.Message message)
        {
            ClientMessage = message;
            // The body is read once here, at construction, so handlers should use MessageBytes or
            // ClientMessageUtf8Payload rather than reading ClientMessage's body again.
            MessageBytes = message.GetBytes();
        }
        public Microsoft.Azure.Devices.Client.Message ClientMessage { get; private set; }
        public byte[] MessageBytes { get; private set; }

        /// <summary>
        /// Decodes MessageBytes again on every access rather than caching the string.
        /// </summary>
        public string ClientMessageUtf8Payload => System.Text.Encoding.UTF8.GetString(MessageBytes);
    }

    public class ConnectionChangedEventArgs : EventArgs
    {
        public string Status { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// Fixed-wait retry policy: ShouldRetry always hands back RetryInterval as the delay and allows
    /// a retry while currentRetryCount is at most RetryCount. With RetryCount 3, counts up to 3
    /// retry and 4 stops; with int.MaxValue, as InitializeAsync passes, the test is always true.
    /// </summary>
    internal class DeviceRetryPolicy(int retryCount, TimeSpan retryInterval) : Microsoft.Azure.Devices.Client.IRetryPolicy
    {
        public int RetryCount { get; set; } = retryCount;
        public TimeSpan RetryInterval { get; set; } = retryInterval;
        public bool ShouldRetry(int currentRetryCount, Exception lastException, out TimeSpan retryInterval)
        {
            retryInterval = RetryInterval;
            return currentRetryCount <= RetryCount;
        }
    }

    public class IotDeviceClientException : Exception
    {
        public IotDeviceClientException() : base() { }
        public IotDeviceClientException(string message) : base(message) { }
        public IotDeviceClientException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class IotDeviceClient : IDisposable
    {
        /// <summary>
        /// Read by the listen loop on a pool thread and written from other threads, hence volatile.
        /// </summary>
        private volatile bool _isListening = false;

        private IotRegistry _registry;
        /// <summary>
        /// Created on the first InitializeAsync, reused by later calls and set back to null by
        /// Dispose.
        /// </summary>
        private volatile DeviceClient? _deviceClient;
        private volatile ServiceClient? _serviceClient;

        #region EventHandlers
        /// <summary>
        /// Each event starts with an empty handler, so the code raises them directly with no null
        /// check even when nobody has subscribed.
        /// </summary>
        public event EventHandler<ClientMessageEventArgs> OnClientMessage = (sender, args) => { };
        public event EventHandler<Exception> OnDeviceClientListenException = (sender, args) => { };
        public event EventHandler ListenStateChanged = (sender, args) => { };
        public event EventHandler<ConnectionChangedEventArgs> ConnectionStatusChanged = (sender, args) => { };
        #endregion

        #region Properties
        public bool IsListening 
        {
            get => _isListening;
            private set => _isListening = value;
        }

        /// <summary>
        /// Becomes true once InitializeAsync has created the device client and false again after
        /// Dispose.
        /// </summary>
        public bool IsInitialized => (null != _deviceClient);

        public string DeviceId { get; private set; }
        public string PrimaryKey { get; private set; }
        public string SecondaryKey { get; private set; }
        #endregion

        #region Public Methods
        public async Task InitializeAsync(IotConnectionString connectionString, string deviceId, string primaryKey, string secondaryKey, bool bListen = false)
        {
            try
            {
                DeviceId = deviceId;
                // Registries are shared per exact connection-string text, so clients on the same
                // hub string use one RegistryManager.
                _registry = IotRegistry.GetRegistry(connectionString);

                // if we do not have keys then create them and get the responding key information
                if (string.IsNullOrEmpty(primaryKey) || string.IsNullOrEmpty(secondaryKey))
                {
                    // If either key is missing, both are replaced with the keys stored in the hub,
                    // and the device is created first when the hub does not have it.
                    await UpdateDeviceKeys();
                }
                else
                {
                    // if we already have keys then set them
                    PrimaryKey = primaryKey;
                    SecondaryKey = secondaryKey;
                }

                // create a new device client to work with this device and add its retry policies, etc.

                string host = _registry.ConnectionString.HubUri;

                // The token is signed with PrimaryKey for the target "host/devices/deviceId", for
                // example "h/devices/d" for host "h" and device "d", and lives 3650 days, about
                // ten years; nothing here renews it.
                SharedAccessSignatureBuilder builder = new ()
                {
                    Key = PrimaryKey,
                    Target = $"{host}/devices/{deviceId}",
                    TimeToLive = TimeSpan.FromDays(3650)
                };
                // The device id passed in is used directly here, matching the id just stored in
                // DeviceId.
                DeviceAuthenticationWithToken auth = new (deviceId, builder.ToSignature());
                // A client that already exists is kept, so a repeated call does not apply the
                // newly built token to it, while the retry policy, timeout and handler below are
                // set again each time.
                _deviceClient = _deviceClient ?? DeviceClient.Create(connectionString.HubUri, auth, Microsoft.Azure.Devices.Client.TransportType.Amqp);
                // Reconnect attempts wait 500 ms each, with no limit on their number.
                _deviceClient.SetRetryPolicy(new DeviceRetryPolicy(int.MaxValue, TimeSpan.FromMilliseconds(500)));
                // int.MaxValue milliseconds is about 24.8 days per operation.
                _deviceClient.OperationTimeoutInMilliseconds = int.MaxValue;
                _deviceClient.SetConnectionStatusChangesHandler(ConnectionStatusChangedHandler);

                // create a new service client to communicate to the device
                _serviceClient = _serviceClient ?? ServiceClient.CreateFromConnectionString(connectionString.ConnectionString);

                // start listening if requested
                if (bListen)
                {
                    // Returns at once; the client is opened later on the pool thread, not before
                    // InitializeAsync completes.
                    StartListening();
                }
            }
            catch (Exception e)
            {
                // Any failure, including key lookup or device creation, reaches the caller as an
                // IotDeviceClientException with the original as inner exception.
                throw new IotDeviceClientException("Unexpected exception caught in IotDeviceClient::InitializeAsync()", e);
            }
        }

        /// <summary>
        /// Reads the device record, creating it when the lookup returns null, and copies both
        /// symmetric keys from whatever record comes back.
        /// </summary>
        private async Task UpdateDeviceKeys()
        {
            // ensure we have a device
            var device = await GetDeviceAsync();
            if (null == device)
            {
                device = await AddDeviceAsync();
            }

            // get the keys
            PrimaryKey = device?.Authentication.SymmetricKey.PrimaryKey;
            // The null-conditional leaves both keys null when no device record came back.
            SecondaryKey = device?.Authentication.SymmetricKey.SecondaryKey;
        }

        /// <summary>
        /// Queues the listen loop and sets IsListening before that loop runs, so its while test
        /// sees true; a failed open in the loop sets the flag back to false.
        /// </summary>
        public void StartListening()
        {
            // Fails when InitializeAsync has not created the device client or Dispose has cleared
            // it.
            if (null == _deviceClient) throw new IotDeviceClientException("IotDeviceClient::Listen() - The client is not properly initialized.");

            // Create a parallel task that will listen for each device.

            ThreadPool.QueueUserWorkItem(async obj =>
            {
                await ListenForClientMessages();
            });

            // set the flag for listening
            IsListening = true;
        }
        /// <summary>
        /// Clears the flag first so the loop leaves at its next check, then closes the device
        /// client and the service client; ConfigureAwait(false) lets those continuations resume on
        /// any thread.
        /// </summary>
        public async Task StopListening()
        {
            IsListening = false;
            if (null == _deviceClient) return;

            await _deviceClient.CloseAsync().ConfigureAwait(false);
            await _serviceClient.CloseAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Performs the same steps as StopListening but awaits without ConfigureAwait(false), so
        /// continuations return to the caller's context.
        /// </summary>
        public async Task StopListeningAsync()
        {
            IsListening = false;
            if (null == _deviceClient) return;

            await _deviceClient.CloseAsync();
            await _serviceClient.CloseAsync();
        }

        /// <summary>
        /// Opens the device client and then receives until IsListening is cleared or an
        /// unrecoverable exception breaks the loop; ListenStateChanged reports the open, a failed
        /// open and an end that was not requested.
        /// </summary>
        private async Task ListenForClientMessages()
        {
            // open the client before listening
            try
            {
                await _deviceClient.OpenAsync();
                IsListening = true;
                // Raised only after the open succeeded, with IsListening already true.
                ListenStateChanged(this, new EventArgs());
            }
            catch (Exception ex)
            {
                IsListening = false;
                // A failed open does not return; the while loop below is skipped because the flag
                // is now false.
                OnDeviceClientListenException(this, new IotDeviceClientException("IotDeviceClient::ListenForClientMessages() - Exception caught while opening the device client.", ex));
                ListenStateChanged(this, new EventArgs());
            }

            // while the client is supposed to be listening
            while (IsListening)
            {
                // A null result from ReceiveAsync sends control straight back to the flag check.
                try
                {
                    // check for messagees from the IoT Hub/this device(blocking)
                    var receivedMessage = await _deviceClient.ReceiveAsync();

                    // if we got a message from the hub
                    if (null != receivedMessage)
                    {
                        // complete the message
                        try
                        {
                            // Completing happens before the handler runs, so the message leaves
                            // the hub's queue even if the handler then throws; if completing
                            // fails, the handler is skipped for that message.
                            await _deviceClient.CompleteAsync(receivedMessage);
                        }
                        catch (Exception ex)
                        {
                            OnDeviceClientListenException(this, new IotDeviceClientException("IotDeviceClient::ListenForClientMessages() - Exception caught while calling _deviceClient.CompleteAsync.", ex));
                            continue;
                        }

                        // trigger using the OnClientMessage event
                        try
                        {
                            // Handler exceptions are reported and receiving continues with the
                            // next message.
                            OnClientMessage(this, new ClientMessageEventArgs(receivedMessage));
                        }
                        catch (Exception ex)
                        {
                            OnDeviceClientListenException(this, new IotDeviceClientException("IotDeviceClient::ListenForClientMessages() - Exception caught while calling OnCLientMessage event handler.", ex));
                            continue;
                        }
                    }
                }
                catch (Microsoft.Azure.Devices.Client.Exceptions.DeviceMessageLockLostException e)
                {
                    // Lock-lost and timeout errors are reported and the loop keeps running.
                    OnDeviceClientListenException(this, new IotDeviceClientException("IotDeviceClient::ListenForClientMessages() - DeviceMessageLockLostException caught", e));
                }
                catch (TimeoutException e)
                {
                    OnDeviceClientListenException(this, new IotDeviceClientException("IotDeviceClient::ListenForClientMessages() - TimeoutException caught", e));
                }
                catch (Exception ex)
                {
                    // Any other error is reported, then the loop continues when the inner
                    // exception is a TaskCanceledException or a SocketException with ErrorCode 0,
                    // and ends otherwise.
                    OnDeviceClientListenException(this, new IotDeviceClientException("IotDeviceClient::Listen() - Exception caught. This is expected if the client was closed.", ex));
                    if (ex.InnerException is TaskCanceledException)
                    {
                        // After a stop call clears the flag, this continue returns to the while
                        // test, which then exits.
                        continue;
                    }

                    if (ex.InnerException is SocketException && ((SocketException)ex.InnerException).ErrorCode == 0)
                        continue;

                    break;
                }
            }
            // True only after the break above, so ListenStateChanged fires here when the loop
            // ended on its own, not after a stop call.
            if (IsListening)
            {
                IsListening = false;
                ListenStateChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// When the hub reports that the device already exists, this reads and returns that device
        /// instead of failing; other errors are wrapped.
        /// </summary>
        private async Task<Device> AddDeviceAsync()
        {
            // validate we have the conditions for this operation
            if (_registry == null || string.IsNullOrEmpty(DeviceId))
                throw new IotDeviceClientException("IotDeviceClient::AddDeviceAsync() - Cannot add device. The client is not properly initialized.");

            // add this device to the IoT hub using the registry
            try
            {
                return await _registry.AddDeviceAsync(DeviceId);
            }
            catch (Microsoft.Azure.Devices.Common.Exceptions.DeviceAlreadyExistsException)
            {
                return await GetDeviceAsync();
            }
            catch (Exception ex)
            {
                throw new IotDeviceClientException("IotDeviceClient::AddDeviceAsync() - unexpected exception caught.", ex);
            }
        }

        /// <summary>
        /// Wraps any registry failure; a device that is absent comes back as whatever the registry
        /// returns, which UpdateDeviceKeys treats as null.
        /// </summary>
        private async Task<Device> GetDeviceAsync()
        {
            // validate we have the conditions for this operation
            if (_registry == null || string.IsNullOrEmpty(DeviceId))
                throw new IotDeviceClientException("IotDeviceClient::AddDeviceAsync() - Cannot add device. The client is not properly initialized.");

            // get this device from the IoT hub using the registry
            try
            {
                return await _registry.GetDeviceAsync(DeviceId);
            }
            catch (Exception ex)
            {
                throw new IotDeviceClientException("IotDeviceClient::GetDeviceAsync() - unexpected exception caught.", ex);
            }
        }

        /// <summary>
        /// Serializes the payload to JSON, encodes it as UTF-8 and sends it as a device-to-cloud
        /// event through RetryExtensions.RetryActionAsync.
        /// </summary>
        public async Task SendDeviceToCloudMessageAsync(object payload)
        {
            try
            {
                if (null == _deviceClient)
                    throw new IotDeviceClientException("IotDeviceClient::SendDeviceToCloudMessageAsync() - Cannot send the payload message. The client is not properly initialized.");

                // convert paylaod to a JSON string
                var messageString = Newtonsoft.Json.JsonConvert.SerializeObject(payload);

                // Encode the message payload into a UTF-8 binary blob
                var eventMessage = new Microsoft.Azure.Devices.Client.Message(Encoding.UTF8.GetBytes(messageString));
                // The lambda captures a single Message, so every attempt RetryActionAsync makes
                // sends that same instance.
                await RetryExtensions.RetryActionAsync(this, 2, async () =>
                {
                    await _deviceClient.SendEventAsync(eventMessage);
                }, () => { return true; }, 500);
            }
            catch (Exception e)
            {
                // A SocketException inner exception with ErrorCode 0 is swallowed and the call
                // returns normally; anything else, including the not-initialized error above, is
                // wrapped.
                if (e.InnerException != null)
                    if (e.InnerException is SocketException && ((SocketException)e.InnerException).ErrorCode == 0)
                        return;

                throw new IotDeviceClientException("IotDeviceClient::SendDeviceToCloudMessageAsync() - unexpected exception caught.", e);
            }
        }

        /// <summary>
        /// Sends a cloud-to-device message through the ServiceClient to any device id given, not
        /// only this client's device, with the expiry copied as given; the default argument is
        /// DateTime's default value.
        /// </summary>
        public async Task SendToDeviceAsync(string deviceID, object payload, DateTime utcExpiration = default)
        {
            try
            {
                // The argument check sits inside the try, so callers receive it wrapped in an
                // IotDeviceClientException.
                if (string.IsNullOrEmpty(deviceID) || null == payload)
                    throw new ArgumentNullException("IotDeviceClient::SendToDevice() - all arguments are required and cannot be null");

                if (null == _serviceClient)
                    throw new IotDeviceClientException("IotDeviceClient::SendToDevice() - Cannot send the payload message. The client is not properly initialized.");

                // convert paylaod to a JSON string
                var messageString = Newtonsoft.Json.JsonConvert.SerializeObject(payload);

                // Encode the message payload into a UTF-8 binary blob
                var message = new Microsoft.Azure.Devices.Message(Encoding.UTF8.GetBytes(messageString));
                message.ExpiryTimeUtc = utcExpiration;

                // send the message to the device
                await _serviceClient.SendAsync(deviceID, message);
            }
            catch (Exception ex)
            {
                throw new IotDeviceClientException("IotDeviceClient::SendDeviceToCloudMessageAsync() - unexpected exception caught.", ex);
            }
        }

        /// <summary>
        /// Replaces this device's twin tags through the registry; it needs InitializeAsync to have
        /// set the registry and DeviceId.
        /// </summary>
        public async Task UpdateTwin(object tags)
        {
            try
            {
                await _registry.UpdateDeviceTwinAsync(tags, DeviceId);
            }
            catch (Exception e)
            {
                throw new IotDeviceClientException("IotDeviceClient::UpdateTags() - unexpected exception caught.", e);
            }
        }

        /// <summary>
        /// Disposal errors are swallowed and both fields are cleared, so IsInitialized turns false
        /// and StartListening throws afterwards; IsListening is left as it was.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _deviceClient?.Dispose();
                _serviceClient?.Dispose();
            }
            catch (Exception)
            {
            }
            _deviceClient = null;
            _serviceClient = null;
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Forwards each status change with enum names as strings, for example Status
        /// "Disconnected" and Reason "Retry_Expired".
        /// </summary>
        private void ConnectionStatusChangedHandler(ConnectionStatus status, ConnectionStatusChangeReason reason)
        {
            ConnectionStatusChanged(this, new ConnectionChangedEventArgs { Reason = Enum.GetName(typeof(ConnectionStatusChangeReason), reason), Status = Enum.GetName(typeof(ConnectionStatus), status) });
            // Only that pair clears IsListening here and raises ListenStateChanged, which stops
            // the receive loop at its next check.
            if(status == ConnectionStatus.Disconnected && reason == ConnectionStatusChangeReason.Retry_Expired)
            {
                IsListening = false;
                ListenStateChanged(this, new EventArgs());
            }
        }

        #endregion
    }
}
