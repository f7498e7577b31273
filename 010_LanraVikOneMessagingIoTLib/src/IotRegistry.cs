/*
 * Keeps one IotRegistry per distinct connection-string text in a static list guarded by a lock,
 * each wrapping a RegistryManager built from that string. GetRegistry looks up an entry by exact
 * string match, and creates and stores one when none matches; IotDeviceClient gets its registry
 * this way. Instance methods pass device creation, lookup, paged twin queries, tag updates and
 * removal to the RegistryManager, and most of them wrap failures in IotRegistryException.
 */
using Microsoft.Azure.Devices;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Azure.Devices.Common.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LanraVik.One.Messaging.IoTLib
{
    public class IotRegistryException : Exception
    {
        public IotRegistryException() : base() { }
        public IotRegistryException(string message) : base(message) { }
        public IotRegistryException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class IotRegistry
    {
        #region Singleton Registry
        /// <summary>
        /// Serializes every access to _listRegistries made within this class.
        /// </summary>
        private static object _lock = new object();

        private static List<IotRegistry> _listRegistries = new List<IotRegistry>();

        /// <summary>
        /// The lock covers only reading the reference; callers get the shared list itself and use
        /// it outside the lock.
        /// </summary>
        public static List<IotRegistry> Registries
        {
            get
            {
                lock (_lock)
                {
                    return _listRegistries;
                }
            }
        }

        /// <summary>
        /// Matching is on the full connection-string text, so two IotConnectionString objects with
        /// identical text share one registry, and entries whose text is null or empty never match.
        /// </summary>
        public static IotRegistry GetRegistry(IotConnectionString connectionString)
        {
            if (null == connectionString)
                throw new ArgumentNullException("IotRegistry::GetRegistry() - argument connectionString cannot be null.");

            IotRegistry? registry = null;
            string cs = connectionString.ToString();

            try
            {
                // See if this registry exists in our collection
                lock (_lock)
                {
                    registry = _listRegistries.Find(reg => reg.ConnectionString != null &&
                        !string.IsNullOrEmpty(reg.ConnectionString.ToString()) &&
                        reg.ConnectionString.ToString() == cs);
                }

                // if the registry is null create it
                registry = registry ?? CreateRegistry(connectionString);

                // A newly created registry has already been added to the list by CreateRegistry,
                // so the next call with the same text finds it.
                return registry;
            }
            catch (Exception e)
            {
                // Creation failures arrive here already wrapped once, so they are wrapped a second
                // time.
                throw new IotRegistryException("IotRegistry::GetRegistry() - unexpected exception caught.", e);
            }
        }
        /// <summary>
        /// Builds a RegistryManager from the raw connection string and stores the new registry
        /// before returning it.
        /// </summary>
        private static IotRegistry? CreateRegistry(IotConnectionString connectionString)
        {
            if (null == connectionString)
                throw new ArgumentNullException("IotRegistry::CreateRegistry() - argument connectionString cannot be null.");

            try
            {
                // create the regsitry object
                IotRegistry registry = new IotRegistry(RegistryManager.CreateFromConnectionString(connectionString.ConnectionString), connectionString);

                // add this registry to the singleton list
                lock (_lock)
                {
                    _listRegistries.Add(registry);
                }

                return registry;
            }
            catch (Exception e)
            {
                throw new IotRegistryException("IotRegistry::CreateRegistry() - unexpected exception caught.", e);
            }
        }
        #endregion
        private RegistryManager? _registryManager;

        /// <summary>
        /// Private, so new instances come only from CreateRegistry.
        /// </summary>
        private IotRegistry(RegistryManager? registry, IotConnectionString connectionString)
        {
            _registryManager = registry;
            ConnectionString = connectionString;
        }
        #region Properties
        /// <summary>
        /// The setter is public; changing it alters which later GetRegistry calls match this entry.
        /// </summary>
        public IotConnectionString ConnectionString { get; set; }

        public RegistryManager? RegistryManager => _registryManager;

        #endregion
        #region Public Methods

        /// <summary>
        /// Creates a Device holding only its id; SDK exceptions are not wrapped here, which lets
        /// IotDeviceClient.AddDeviceAsync catch DeviceAlreadyExistsException by type.
        /// </summary>
        public async Task<Device> AddDeviceAsync(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
                throw new ArgumentNullException("IotRegistry::AddDeviceAsync() - the argument 'deviceId' must be a valid string.");

            return await RegistryManager.AddDeviceAsync(new Device(deviceId));
        }

        /// <summary>
        /// Returns the RegistryManager's result unchanged and wraps any failure.
        /// </summary>
        public async Task<Device> GetDeviceAsync(string deviceId)
        {
            try
            {
                // get the device
                return await RegistryManager.GetDeviceAsync(deviceId);
            }
            catch (Exception e)
            {
                throw new IotRegistryException("IotRegistry::GetDeviceAsync() - could not get device.", e);
            }
        }

        /// <summary>
        /// Collects only device ids. The optional clause is appended after a space, so passing
        /// "where STARTSWITH(deviceId,'SIM-')" filters the query, while null queries every device.
        /// </summary>
        public async Task<List<string>> GetDevicesAsync(string? whereClause = null)
        {
            try
            {
                // valid example query to select devices
                // SELECT * FROM devices where STARTSWITH(deviceId,'HDV-') or STARTSWITH(deviceId,'SIM-')

                // IoT Hub doesn't retrieve device details through a device manager object

                // hence we need to create a query
                string queryString = "SELECT* FROM devices";

                // If we have a where clause then add it
                if (whereClause != null)
                {
                    // append it to the query
                    queryString = $"{queryString} {whereClause}";
                }

                // Create a query with a page size of 1000. 
                var query = RegistryManager.CreateQuery(queryString, 1000);

                // Instantiate a list for the resulting devices.
                var listDevices = new List<string>();

                // Each page holds at most 1000 twins, and pages are read until the query reports
                // no more results.
                while (query.HasMoreResults)
                {
                    // get the next page of results from that query.
                    IEnumerable<Twin> twins = await query.GetNextAsTwinAsync();
                    foreach (Twin twin in twins)
                    {
                        listDevices.Add(twin.DeviceId);
                    }
                }
                return listDevices;
            }
            catch (Exception e)
            {
                throw new IotRegistryException("IotRegistry::GetDevicesAsync() - could not get device list.", e);
            }
        }

        /// <summary>
        /// Reads the twin first to get its id and ETag, then sends a patch that sets the serialized
        /// object as tags.
        /// </summary>
        public async Task UpdateDeviceTwinAsync(object tags, string deviceId)
        {
            try
            {
                var twin = await RegistryManager.GetTwinAsync(deviceId);
                var json = JsonConvert.SerializeObject(tags);
                // The doubled braces are literal, so tags new { site = "A" } become { tags:
                // {"site":"A"}}.
                var twinChanges = $"{{ tags: {json}}}";
                // Passing the ETag read above makes the update conditional on the twin not having
                // changed in between.
                await RegistryManager.UpdateTwinAsync(twin.DeviceId, twinChanges, twin.ETag);
            }
            catch (Exception e)
            {
                throw new IotRegistryException("IotRegistry::UpdateDeviceTwin() - unexpected exception caught.", e);
            }
        }

        /// <summary>
        /// Thin wrapper that only adds IotRegistryException wrapping around
        /// RegistryManager.CreateQuery.
        /// </summary>
        public IQuery CreateQuery(string queryString, int pageSize)
        {
            try
            {
                return RegistryManager.CreateQuery(queryString, pageSize);
            }
            catch(Exception ex)
            {
                throw new IotRegistryException("IotRegistry::CreateQuery - unexpected exception caught.", ex);
            }
        }
        
        /// <summary>
        /// A DeviceNotFoundException is swallowed, so removing a device that is absent just
        /// returns; other failures are wrapped.
        /// </summary>
        public async Task RemoveDeviceAsync(string deviceId)
        {
            try
            {
                await RegistryManager.RemoveDeviceAsync(deviceId);
            }
            catch(DeviceNotFoundException)
            {

            }
            catch (Exception e)
            {
                throw new IotRegistryException("IotRegistry::RemoveDeviceAsync() - could not remove device.", e);
            }
        }
        #endregion
    }
}
