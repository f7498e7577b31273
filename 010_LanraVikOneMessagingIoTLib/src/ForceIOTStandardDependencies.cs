/*
 * Holds static Type references to the IoT device client, IoT service client and HttpClient
 * classes, assigned once by the static constructor before the class is first used.
 */
using System;
using Microsoft.Azure.Devices;
using Microsoft.Azure.Devices.Client;
using System.Net.Http;

namespace LanraVik.One.Messaging.IoTLib
{
    public class ForceIOTStandardDependencies
    {
        public static Type _clientDependency;
        public static Type _deviceDependency;
        public static Type _serviceBusDependency;
        public static Type _httpClient;

        static ForceIOTStandardDependencies()
        {

            _clientDependency = typeof(DeviceClient);
            _deviceDependency = typeof(ServiceClient);
            _httpClient = typeof(HttpClient);
        }
    }
}
