// Stands in for the exception types of the Azure IoT SDK that callers catch or test for
// (Microsoft.Azure.Devices.Common.Exceptions and Microsoft.Azure.Devices.Client.Exceptions).
namespace Microsoft.Azure.Devices.Common.Exceptions
{
    public class DeviceAlreadyExistsException(string message) : Exception(message)
    {
    }

    public class DeviceNotFoundException(string message) : Exception(message)
    {
    }
}

namespace Microsoft.Azure.Devices.Client.Exceptions
{
    public class DeviceMessageLockLostException(string message) : Exception(message)
    {
    }

    public class UnauthorizedException(string message) : Exception(message)
    {
    }
}
