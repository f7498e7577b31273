/*
 * Keeps the message hub's IoT device listener connected. Public StartIoT admits one caller at a
 * time through an exclusive barrier and skips the work when the listener is already connected with
 * an unchanged connection string. Otherwise it stops the listener and retries the private
 * StartIoT, waiting longer after each failure, until the hub connects or CancelPendingTasks clears
 * _isActive. Each attempt removes the device from a previously stored, different connection,
 * starts the listener with the stored device keys, persists the new connection info and fires app
 * events. The hub's exception and listen-state handlers fire a disconnect event and call
 * ForceRestart, which after a delay re-enters StartIoT with forceReconnect set.
 */
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Threading;
using Torvabex.Client.DB.Persistence;

using LanraVik.One.MessageLib;
using Agent.AppEvents;
using Agent.AppSettings;
using Agent.State;
using Microsoft.Azure.Devices.Client.Exceptions;
using LanraVik.One.Messaging.IoTLib;
using LanraVik.One.Messaging.WebSocketLib;

namespace Agent.Controllers;

public class IotConnectionManager : MessageLogSource
{
    IDBPersist                  _db;
    MeltaTiaMessageHub             _messageHub;
    IAppEventDistributor        _events;
    AgentStateManager           _state;
    AppSettingsManager          _settings;
    /// <summary>
    /// Serves only as an interruptible sleep between connect attempts; CancelPendingTasks signals
    /// it to end the wait early.
    /// </summary>
    AutoResetEvent              _autoEvent = new AutoResetEvent(false);
    /// <summary>
    /// Cleared by CancelPendingTasks. The retry loop, the listen-state handler and ForceRestart
    /// check it before reconnecting. StartIoT sets it again.
    /// </summary>
    volatile bool               _isActive  = true;
    /// <summary>
    /// Lets only one public StartIoT run at a time; a second concurrent caller gets
    /// IotAlreadyConnectingException.
    /// </summary>
    ExclusiveBarrier            _iotConnectionBarrier = new ExclusiveBarrier();
    /// <summary>
    /// Holds one record: the last connection string and the device keys returned by the listener.
    /// </summary>
    static readonly string 		CONNECTION_INFO_COLLECTION = "IoTConnectionInfo_Collection";


    public IotConnectionManager(MeltaTiaMessageHub hub, AgentStateManager state, AppSettingsManager settings, IAppEventDistributor events, IDBPersist db, IMessageLog log) :
    base (log)
    {
        this._db            = db;
        this._messageHub    = hub;
        this._state         = state;
        this._settings      = settings;
        this._events        = events;

        this._messageHub.OnIoTListenerException += this._messageHub_OnIoTListenerException;
        this._messageHub.IotListenStateChanged  += this._messageHub_IotListenStateChanged;
    }

    /// <summary>
    /// With forceReconnect false, a connected listener whose connection string is unchanged is left
    /// alone. Otherwise the listener is stopped if it is running and then reconnected with retries.
    /// </summary>
    public async Task StartIoT(bool forceReconnect)
    {
        try
        {
            using (SingleAcquire barrier = new SingleAcquire(this._iotConnectionBarrier))
            {
                // ForceRestart catches this exception, so overlapping restart requests collapse
                // into the one already running.
                if (barrier.Acquired == false)
                {
                    throw new IotAlreadyConnectingException("IotConnectionManager::StartIoT() - IoT is already connecting!");
                }
                
                string connectionString = this._settings.AppSettings.IotConnectionString;
                if (string.IsNullOrEmpty(connectionString) == true)
                {
                    throw new ArgumentNullException("IotConnectionManager::StartIoT() - No IoT connection string could be found.");
                }
                
                base.LogMessage(LogMessageType.Information, "IotConnectionManager - Starting the IoT device listener...");
                
                string currentConnectionString = this._messageHub.IotConnectionString?.ConnectionString;
                // This is true only when the hub already holds a non-empty string that differs
                // from the settings. Example: an empty hub string gives false, so a first connect
                // relies on IOTConnected being false.
                bool connectionChanged          = (string.IsNullOrEmpty(currentConnectionString) == false && currentConnectionString != connectionString) ? true : false;

                if (this._messageHub.IOTConnected == true && connectionChanged == false && forceReconnect == false)
                {
                    base.LogMessage(LogMessageType.Information, "IotConnectionManager::StartIoT() - IoT is connected and the connection info has not changed. IoT will not be reconnected.");
                    return;
                }
                
                if (this._messageHub.IOTConnected == true)
                {
                    base.LogMessage(LogMessageType.Information, "IotConnectionManager::StartIoT() - Stopping the current listener...");
                    // The listener must be stopped so that IOTConnected turns false; otherwise the
                    // retry loop below exits without reconnecting.
                    await this._messageHub.StopIotListenerAsync();
                    base.LogMessage(LogMessageType.Information, "IotConnectionManager::RestartIoT() - The current listener has stopped");
                }
                
                // Undoes an earlier CancelPendingTasks so that this explicit start can run its
                // retry loop.
                this._isActive = true;
                // This is awaited inside the using block, so the barrier stays held through every
                // retry.
                await this.StartIoTWithRetries();
            }
        }
        catch (ArgumentNullException)
        {
            // Both of these exceptions reach the caller without logging; all other exceptions are
            // logged and then rethrown.
            throw;
        }
        catch (IotAlreadyConnectingException)
        {
            throw;
        }
        catch (Exception ex)
        {
            base.LogMessage(LogMessageType.Error, "IotConnectionManager::RestartIoT() - exception caught restarting the IoT device listener.", ex);
            throw;
        }
    }

    /// <summary>
    /// Stops the retry loop and blocks later automatic restarts; Set wakes a retry wait that is in
    /// progress.
    /// </summary>
    public void CancelPendingTasks()
    {
        this._isActive = false;
        this._autoEvent.Set();
    }

    /// <summary>
    /// Makes a single connect attempt and rethrows any failure to the retry loop.
    /// </summary>
    async Task StartIoT (string uuid, string iotConnectionString, IoTConnectionInfo connectionInfo)
    {
        if (this._messageHub == null)
        {
            throw new Exception ("IotConnectionManager::StartIoT() - Cannot start the IoTDeviceListener. The mesage hub is null!");
        }

        try
        {
            string currentConnection = iotConnectionString;
            string registeredConnectionString = connectionInfo?.ConnectionString;
            
            // The connection is treated as changed when no connection is stored or the stored
            // string differs. Example: with nothing stored, it is true, but no device removal
            // happens because the registered string is empty.
            bool connectionChanged = (string.IsNullOrEmpty(registeredConnectionString) == true || registeredConnectionString != currentConnection) ? true : false;
            if (connectionChanged == true && string.IsNullOrEmpty(registeredConnectionString) == false)
            {
                // Removes this device's registration under the old connection string before
                // connecting with the new one.
                await this._messageHub.RemoveIoTDevice(registeredConnectionString, uuid);
            }

            // The stored keys are passed along; they are null if nothing was saved or if they were
            // cleared after an UnauthorizedException.
            this._messageHub.StartIotDeviceListener<IotConnectionManager>(this, currentConnection, uuid, connectionInfo?.PrimaryKey, connectionInfo?.SecondaryKey);
            
            // Saved after the listener starts so that the keys it now holds are persisted for the
            // next attempt.
            this.SaveIoTConnectionInfo(new IoTConnectionInfo()
                                        {
                    ConnectionString    = currentConnection,
                    PrimaryKey          = this._messageHub.IotClientListener?.PrimaryDeviceKey,
                    SecondaryKey        = this._messageHub.IotClientListener?.SecondaryDeviceKey,
            });

            /* Fire an event if connection info has changed. */
            if (connectionChanged == true && this._events != null)
            {
                // This also fires on the first connect, when no connection info was stored.
                this._events?.FireEvent<IotConnectionString>(this, AppEventType.IoTConnectionChanged, this._messageHub.IotConnectionString);
            }
            
            // Fires on every successful start, whether or not the connection changed.
            this._events.FireEvent<IotConnectionString>(this, AppEventType.IoTDeviceClientStarted, this._messageHub.IotConnectionString);

            base.LogMessage(LogMessageType.Notification, "IoT is connected.");
        }
        catch (Exception ex)
        {
            base.LogMessage(LogMessageType.Error, "IotConnectionManager::StartIoT() - Could not start the IoT device listener.", ex);
            throw;
        }
    }

    /// <summary>
    /// Retries until the hub connects or _isActive is cleared. Waits grow as the square of the
    /// attempt number: 1, 4, 9, 16 seconds, with no upper limit. Only MeltaTiaMessageHubException
    /// is retried; any other exception ends the loop in the outer catch, where it is logged.
    /// </summary>
    async Task StartIoTWithRetries()
    {
        try
        {
            int retry = 1;
            while (this._isActive == true && this._messageHub.IOTConnected == false)
            {
                base.LogMessage(LogMessageType.Information, "IotConnectionManager - Connecting IoT...");
                
                try
                {
                    string uuid = this._state.UUID;
                    string connectionString = this._settings.AppSettings.IotConnectionString;
                    // The UUID, the settings and the stored info are reread on every attempt, so
                    // changes made between attempts take effect.
                    await this.StartIoT(uuid, connectionString, this.LoadIoTConnectionInfo());
                }
                catch (MeltaTiaMessageHubException ex)
                {
                    base.LogMessage(LogMessageType.Error, "IotConnectionManager - MeltaTiaMessageHubException caught starting the IoT device listener.", ex);
                }
                
                if (this._messageHub.IOTConnected == true) 
                { 
                    break;
                }
                
                base.LogMessage(LogMessageType.Warning, "IotConnectionManager - " + $"IoT failed to connect. Will retry in {retry * retry} seconds.");
                // Blocks the thread for the wait. When CancelPendingTasks signals the event, the
                // wait ends early and the loop condition then fails.
                this._autoEvent.WaitOne(TimeSpan.FromSeconds(retry * retry));
                retry++;
            }
        }
        catch (Exception ex)
        {
            base.LogMessage(LogMessageType.Error, "IotConnectionManager - Unexpected exception in StartIoT retry task.", ex);
        }
    }

    /// <summary>
    /// Handles listener exceptions. Rejected credentials clear the stored keys and trigger a
    /// restart. A listener that has stopped listening raises the disconnect event and waits 3
    /// seconds before ForceRestart, whose own 3-second delay brings the total to about 6 seconds.
    /// </summary>
    async void _messageHub_OnIoTListenerException(object sender, MeltaTiaMessageHubException e)
    {
        bool restart = false;

        // Only the innermost exception is examined, because the authorization failure may be
        // wrapped.
        Exception connectionException = e.Innermost();
        if (connectionException is UnauthorizedException)
        {
            IoTConnectionInfo info = this.LoadIoTConnectionInfo();
            if (info != null)
            {
                // The keys are cleared so the next start passes null keys instead of the rejected
                // ones.
                info.PrimaryKey     = null;
                info.SecondaryKey   = null; 
                this.SaveIoTConnectionInfo(info);
            }

            restart = true;
        }

        if (this._messageHub.IsIotClientListening == false)
        {
            base.LogMessage(LogMessageType.Information, $"IotConnecectionManager - The IoT device listener has reported an exception and the IoT client is no longer listening. The device listener will be restarted in 3 seconds...");
            
            this._events.FireEvent(this, AppEventType.IoTDeviceClientDisconnected);
            
            restart = true;
            await Task.Delay(3000);
        }

        if (restart == true)
        {
            await this.ForceRestart();
        }
    }

    /// <summary>
    /// Reconnects when the listener stops listening, unless cancellation has cleared _isActive.
    /// </summary>
    async void _messageHub_IotListenStateChanged(object sender, EventArgs e)
    {
        if (this._isActive == true && this._messageHub.IsIotClientListening == false)
        {
            base.LogMessage(LogMessageType.Warning, "IotConnecectionManager - The IoT device listener has stopped listening.");
            
            this._events.FireEvent(this, AppEventType.IoTDeviceClientDisconnected);

            await this.ForceRestart();
        }
    }

    /// <summary>
    /// Waits 3 seconds, checks _isActive again so that a cancel during the wait prevents the
    /// reconnect, then runs a forced StartIoT. All exceptions are logged here because the callers
    /// are async void handlers.
    /// </summary>
    async Task ForceRestart()
    {
        try
        {
            await Task.Delay(3000);

            if (this._isActive == true)
            {
                base.LogMessage(LogMessageType.Information, "IotConnecectionManager - Reconnecting IoT...");
                await this.StartIoT(true);
                base.LogMessage(LogMessageType.Information, "IotConnecectionManager - IoT has been reconnected.");
            }
        }
        catch (IotAlreadyConnectingException)
        {
            base.LogMessage(LogMessageType.Information, "IotConnecectionManager:: ForceRestart() - The IoT client is already reconnecting. Returning.");
        }
        catch (Exception ex)
        {
            base.LogMessage(LogMessageType.Error,"IotConnecectionManager::ForceRestart() - Unexpected exception caught while reconnecting.", ex);
        }
    }

    /// <summary>
    /// Returns the stored connection info, or null when nothing is stored or the read fails; errors
    /// are logged.
    /// </summary>
    IoTConnectionInfo LoadIoTConnectionInfo()
    {
        try
        {
            IoTConnectionInfo connectionInfo = this._db.FindMaxJSONRecordType<IoTConnectionInfo>(collectionName: CONNECTION_INFO_COLLECTION);
            if (connectionInfo == null)
            {
                connectionInfo = null;
            }
            
            return connectionInfo;
        }
        catch (Exception ex)
        {
            string error = "IotConnectionManager::LoadIoTConnectionInfo() - Could not load connection info.";
            base.LogMessage(LogMessageType.Error, error, ex);
        }

        return null;
    }

    /// <summary>
    /// Replaces the stored record with info. Errors are logged, and the return value is always
    /// null.
    /// </summary>
    IoTConnectionInfo SaveIoTConnectionInfo(IoTConnectionInfo info)
    {
        try
        {
            this._db.PurgeJSONRecords<IoTConnectionInfo>(CONNECTION_INFO_COLLECTION);
            this._db.StoreJSONRecord(info, CONNECTION_INFO_COLLECTION);
        }
        catch (Exception ex)
        {
            string error = "IotConnectionManager::SaveIoTConnectionInfo() - Could not store IoT connection info.";
            base.LogMessage(LogMessageType.Error, error, ex);
        }

        return null;
    }

    /// <summary>
    /// Uses a separate hub instance, so the managed listener is not touched.
    /// </summary>
    public static async Task RemoveIoTDevice (string uuid, string connectionString)
    {
        MeltaTiaMessageHub mh = new MeltaTiaMessageHub();
        await mh.RemoveIoTDevice(connectionString, uuid);
    }
}

#region IotAlreadyConnectingException

public class IotAlreadyConnectingException : Exception
{
    public IotAlreadyConnectingException()
    {
    }


    public IotAlreadyConnectingException(string message)
        : base(message)
    {
    }

    public IotAlreadyConnectingException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

#endregion

/// <summary>
/// Holds a WebSocket listener's start time, ports, AES key parameters and endpoints; Endpoints can
/// be set only within its assembly.
/// </summary>
public class WSListenerInfo
{
    public DateTime                 StartTime           { get; set; }
    
    public ushort                   WsClearPort         { get; set; }
    public ushort                   WsEncryptedPort     { get; set; }
    public ushort                   LocalHttp           { get; set; }
    public AESKeyParams             Key                 { get; set; }
    
    public List<WSEndpoint>         Endpoints           { get; internal set; }
}
