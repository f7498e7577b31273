// Stands in for the Azure IoT device SDK's transport, retry and connection-status types
// (Microsoft.Azure.Devices.Client TransportType, IRetryPolicy, ConnectionStatus,
// ConnectionStatusChangeReason, ConnectionStatusChangesHandler).
namespace Microsoft.Azure.Devices.Client
{
    public enum TransportType
    {
        Amqp
    }

    public interface IRetryPolicy
    {
        bool ShouldRetry(int currentRetryCount, Exception lastException, out TimeSpan retryInterval);
    }

    public enum ConnectionStatus
    {
        Disconnected,
        Connected,
        Disabled
    }

    public enum ConnectionStatusChangeReason
    {
        Connection_Ok,
        Expired_SAS_Token,
        Device_Disabled,
        Bad_Credential,
        Retry_Expired,
        No_Network,
        Communication_Error,
        Client_Close
    }

    public delegate void ConnectionStatusChangesHandler(ConnectionStatus status, ConnectionStatusChangeReason reason);
}
