/*
 * Watches process creation through a driver session and opens a NativeMessagingClient WebSocket
 * connection to each new process whose image name equals the configured host name. Start turns on
 * process monitoring and sets the two validation flags. Each PROC_CREATE event is handled on a
 * thread-pool task: the task waits for the process to become visible, reads the port that the host
 * published in the registry under its process id, validates the executable, connects, and stores
 * the client in _connections keyed by process id. Client_Closed removes a closed client from the
 * map, Stop ends monitoring and disconnects every stored client, and SendToHosts broadcasts one
 * message to all connected clients.
 */
using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;
using JitDriverLib;
using LanraVik.One.MessageLib;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using LanraVik.One.MessageLib.Messaging;
using Torvabex.Client.Scans.Deceptors;
using Torvabex.Client.Scans;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Helpers;
using LanraVik.One.MessageLib.WS;

namespace Elsavex.NativeMessaging.SDK
{
    public class NativeMessagingClientManager
    {
        private string _nativeMessagingHostName;
        private JitDriverSessionManager _driverSessionManager;
        private IMessageLog? _log;
        private MeltaTiaMessageHub _hub;
        private IWSMessageObserver _observer;
        /// <summary>
        /// These fields are volatile because Start writes them while ValidateProcess reads them on
        /// thread-pool tasks started by process events.
        /// </summary>
        private volatile bool _validateCert = false;
        private volatile bool _currentDirectoryOnly = false;

        static NativeMessagingClientManager()
        {
            // Runs once, before the first manager is created or any static member is used.
            Autogenous.InitAutogenousObjects();
        }

        /// <summary>
        /// Keyed by host process id. A new connection for an id already in the map replaces the
        /// earlier client, and Client_Closed removes entries. A concurrent dictionary is used
        /// because entries are added from thread-pool tasks while Stop and SendToHosts enumerate
        /// it.
        /// </summary>
        private ConcurrentDictionary<int, NativeMessagingClient> _connections = new ConcurrentDictionary<int, NativeMessagingClient>();

        public NativeMessagingClientManager(IMessageLog log, MeltaTiaMessageHub hub, IWSMessageObserver observer, 
            string nativeMessagingHostName = "Elsavex.NativeMessagingHost")
        {
            _log = log;
            _hub = hub;
            _observer = observer;
            _nativeMessagingHostName = nativeMessagingHostName;
            // Each manager builds its own driver session from a fresh GUID string.
            _driverSessionManager = new JitDriverSessionManager(Guid.NewGuid().ToString());
            _driverSessionManager.OnProcessEvents += _driverSessionManager_OnProcessEvents;
            _driverSessionManager.OnProcessMonitoringEnd += _driverSessionManager_OnProcessMonitoringEnd;
            _driverSessionManager.OnProcessMonitoringStart += _driverSessionManager_OnProcessMonitoringStart;
        }

        public bool CurrentDirectoryOnly => _currentDirectoryOnly;

        public bool ValidateCert => _validateCert;

        public void Start(bool validateCert, bool currentDirectoryOnly)
        {
            try
            {
                // If monitoring is already running, the method returns without touching the flags,
                // so the validateCert and currentDirectoryOnly of the first Start stay in effect.
                if (_driverSessionManager?.IsRunning ?? false == true)
                {
                    LogMessage(LogMessageType.Debug, 
                        "NativeMessagingClientManager::Start() - The driver session manager is already running.");
                    return;
                }

                // The flags are set before monitoring starts, so the first process event already
                // sees them.
                _validateCert = validateCert;
                _currentDirectoryOnly = currentDirectoryOnly;
                LogMessage(LogMessageType.Information, $"NativeMessagingClientManager::Start() - " +
                    $"ValidateCert = {validateCert}, CurrentDirectoryOnly = {_currentDirectoryOnly}");

                _driverSessionManager.StartMonitoringAllProcs(false);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "NativeMessagingClientManager::Start() - Exception caught!", ex);
                // The exception is logged and then rethrown, so the caller learns that monitoring
                // did not start.
                throw;
            }
        }
        public void Stop()
        {
            try
            {
                LogMessage(LogMessageType.Information, "The NativeMessagingClientManager is stopping...");
                Exception? ex = null;
                // A false or null result from Stop is logged together with any exception it
                // reported, and shutdown still goes on to the connections.
                if (_driverSessionManager?.Stop(out ex) != true)
                {
                    LogMessage(LogMessageType.Error, "NativeMessagingClientManager::Stop() - " +
                        "The driver session may not have shutdown correctly.", ex);
                }

                // Entries are not removed here. Disconnect may close a socket and let
                // Client_Closed remove the entry, and enumerating a ConcurrentDictionary while
                // entries are removed does not throw.
                foreach (var kvp in _connections)
                {
                   // A client that throws is ignored, so the remaining clients are still
                   // disconnected.
                   try
                   {
                        kvp.Value.Disconnect();
                   }
                   catch { }
                }
            }
            catch(Exception ex)
            {
                LogMessage(LogMessageType.Error, "NativeMessagingClientManager::Stop() - Exception caught!", ex);
            }
        }

        private void _driverSessionManager_OnProcessMonitoringStart(object? sender, EventArgs e)
        {
            LogMessage(LogMessageType.Information, "The NativeMessagingClientManager is monitoring processes.");
        }

        private void _driverSessionManager_OnProcessMonitoringEnd(object? sender, EventArgs e)
        {
            LogMessage(LogMessageType.Information, "The NativeMessagingClientManager is no longer monitoring processes.");
        }

        private void _driverSessionManager_OnProcessEvents(object? sender, JitProcessEventEventArgs e)
        {
            try
            {
                e.JitProcessEvents.ForEach(ev =>
                {
                    // Only process creation is acted on, and every other event type falls through
                    // the switch.
                    switch (ev.eventType)
                    {
                        case JitEventType.PROC_CREATE:
                                // Each check runs on its own task because it can block for several
                                // seconds while it waits for the process and retries the port
                                // lookup.
                                Task.Run(() =>
                                {
                                    CheckForNativeMessagingClient(ev);
                                });
                            break;

                    }
                });                
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "NativeMessagingClientManager - Exception caught processing process events!", ex);
            }
        }

        private void CheckForNativeMessagingClient(JitProcessEvent ev)
        {
            try
            {
                Process? process = null;

                // Is this event from the native messaging client?
                string? name = Path.GetFileNameWithoutExtension(ev.imageFilePathName?.TrimStart('\\', '?'));
                // The image path is trimmed of leading backslashes and question marks, so
                // \??\C:\Apps\Host.exe yields the name Host. The comparison with the configured
                // host name is exact and case-sensitive.
                if (name == _nativeMessagingHostName)
                {
                    // The event's hProcess value is used as the process id, both for the lookup
                    // and later as the registry value name for the port.
                    int processId = ev.hProcess.ToInt32();
                    // The host is coming up. Wait for it..
                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            // GetProcessById throws while the id is not yet visible, so the loop
                            // tries up to 10 times, 100 ms apart, for about one second in all. If
                            // every try fails, process stays null and no connection is made.
                            process = Process.GetProcessById(processId);
                            break;
                        }
                        catch
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }

                // Connect NativeMessagingClient
                if (process != null)
                {
                    ConnectNativeMessagingClient(process);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "NativeMessagingClientManager - Exception caught processing process events!", ex);
            }
        }

        /// <summary>
        /// As an async void method it returns to its caller at the first await, and each attempt's
        /// exceptions are handled inside the loop.
        /// </summary>
        private async void ConnectNativeMessagingClient(Process process, int retries = 3)
        {
            LogMessage(LogMessageType.Debug, $"Connecting... (ProcessName: {process?.ProcessName}, ProcessID: {process?.Id})");

            int iRetry = 0;
            // Makes at most retries attempts, 3 by default. The finally block increments iRetry
            // even after continue, so a missing port also uses up an attempt. An
            // UnauthorizedAccessException from ValidateProcess leaves the loop at once with no
            // further attempts.
            while(iRetry < retries)
            {
                try
                {
                    // GetActivePort retries up to 10 times on its own, so a single attempt here
                    // can take about three seconds before it returns 0.
                    int port = GetActivePort(process.Id);
                    if (port == 0)
                    {
                        LogMessage(LogMessageType.Debug, "Native messaging port could not be found. Cannot connect. " +
                            $"Retry {iRetry} out of 3");
                        // Sleeps only while the process is still running; once the process has
                        // exited, the remaining attempts run without the delay.
                        if (process.HasExited == false)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                        continue;
                    }

                    // Validation runs after the port is found and before connecting, and it
                    // rejects a process by throwing UnauthorizedAccessException.
                    ValidateProcess(process);

                    NativeMessagingClient client = new NativeMessagingClient(_log, _hub, process.Id, _observer);
                    client.Closed += Client_Closed;
                    // Connects only to the loopback address on the port the host published. The
                    // client is stored only after Connect completes without throwing.
                    string url = $"http://127.0.0.1:{port}/messaging";                    
                    await client.Connect(url);
                    // An existing entry for the same process id is replaced by the new client.
                    _connections.AddOrUpdate(client.ProcessId, client, (key, existing) =>
                    {
                        return client;
                    });

                    LogMessage(LogMessageType.Success, $"NativeMessagingClientManager - " +
                        $"Native messaging client (procID = {process.Id}) is connected to url '{url}'");
                    return;
                }
                catch (UnauthorizedAccessException ex)
                {
                    LogMessage(LogMessageType.Warning, "NativeMessagingClientManager - " + 
                        "Could not validate NativeMessagingClient. Message was: " + ex.Message, ex);
                    break;
                }
                catch (Exception ex)
                {
                    LogMessage(LogMessageType.Debug, $"NativeMessagingClientManager - " +
                        $"Exception caught connecting to remote NativeMessagingHost. Retry count = {iRetry}", ex);
                    if (process.HasExited == false)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                }
                finally
                {
                    iRetry++;
                }
            }
            LogMessage(LogMessageType.Warning, "NativeMessagingClientManager - Could not connect to the remote NativeMessagingClient");
        }

        private void ValidateProcess(Process process)
        {
            // The path is lowercased before both checks, so the directory comparison ignores case.
            string? fileName = process.MainModule.FileName.ToLower();

            // All trailing separators are trimmed and exactly one is appended, so a prefix test
            // against c:\app\ does not also accept c:\app2\host.exe.
            string currentDir = Environment.CurrentDirectory.ToLower().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (CurrentDirectoryOnly && fileName.StartsWith(currentDir, StringComparison.Ordinal) == false)
            {
                throw new UnauthorizedAccessException("NativeMessageClientManager - The process '" + fileName + "' is not in the current directory.");
            }
            
            if (ValidateCert)
            {
                X509Certificate? cert = Hashes.GetProcessCert(fileName);
                if (cert == null)
                {
                    throw new UnauthorizedAccessException("NativeMessageClientManager - The process '" + fileName + "' is not signed.");
                }
                // The certificate must pass both substring tests, one on the lowercased issuer and
                // one on the lowercased subject, and failing either one rejects the process.
                if (cert.Issuer.ToLower().Contains("microsoft corporation") == false
                    || cert.Subject.ToLower().Contains("examplesoft, lp") == false)
                {
                    throw new UnauthorizedAccessException("NativeMessageClientManager - The process '" +
                        fileName + "' cert does not match. Issuer: " + cert.Issuer + " Subject:" + cert.Subject);
                }
            }

            _log.LogMessage(this, LogMessageType.Success, 
                "NativeMessageClientManager - '" + fileName + "' has been validated.");
        }

        private void Client_Closed(object? sender, EventArgs e)
        {
            NativeMessagingClient? client = sender as NativeMessagingClient;
            // TryRemove succeeds only on the first close for a given id, so the warning and the
            // unsubscribe happen once. The handler is removed from the instance that was taken out
            // of the map.
            if (client != null && _connections.TryRemove(client.ProcessId, out var outRemoved))
            {
                LogMessage(LogMessageType.Warning, "NativeMessagingClientManager - a native messaging host connection has closed.");
                outRemoved.Closed -= Client_Closed;
            }
        }

        /// <summary>
        /// Searches every user hive under HKEY_USERS for the key path that ChromeRegKey also
        /// builds, and reads the value named by the decimal process id. For process 4312 it reads
        /// the value "4312" and returns it if it is nonzero.
        /// </summary>
        private int GetActivePort(int processId)
        {
            // Makes up to 10 scans with 300 ms pauses, which gives a host about three seconds to
            // write its port. A return of 0 means that no port was found.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    string regKey = "Software\\Google\\Chrome\\NativeMessagingHosts\\" + _nativeMessagingHostName;
                    foreach (string? outSubKey in Registry.Users.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey? subKey = Registry.Users.OpenSubKey(outSubKey + "\\" + regKey))
                            {
                                if (subKey == null) continue;
                                // A missing value defaults to 0 and is skipped. A value that
                                // cannot be cast to int throws, and the inner catch then moves on
                                // to the next hive.
                                int portNum = (int)subKey.GetValue(processId.ToString(), 0);
                                if (portNum == 0) continue;
                                return portNum;
                            }
                        }
                        catch (Exception) { }
                    }
                    LogMessage(LogMessageType.Warning, $"NativeMessagingClientManager::GetActivePort() - " +
                        $"cannot retrieve port. The regKey '{regKey}' does not exist or there is no user found with " +
                        $"NativeMessagingHost and processID {processId}. Will retry...");
                    Thread.Sleep(300);

                }
                catch (Exception) 
                {
                    Thread.Sleep(300);
                }
            }
            return 0;
        }

        /// <summary>
        /// When _log is null, the null-conditional call drops the message.
        /// </summary>
        private void LogMessage(LogMessageType type, string message, Exception? ex = null)
        {
            _log?.LogMessage(this, type, message, ex);
        }

        /// <summary>
        /// Returns at once because the whole broadcast runs on a thread-pool task. ToList takes a
        /// snapshot first, so connects and closes during the send do not change the set being
        /// walked.
        /// </summary>
        public void SendToHosts(WSMessage message)
        {
            Task.Run(() =>
            {
                // ForEach with an async lambda starts each send without waiting for it, so sends
                // to different hosts overlap and the loop never observes their completion.
                _connections.ToList().ForEach(async kvp =>
                {
                    try
                    {
                        var client = kvp.Value;
                        // A client known to be disconnected is skipped.
                        if (client?.IsConnected == false) return;
                        await client.SendMessageAsync(message);
                    }
                    catch (Exception ex)
                    {
                        LogMessage(LogMessageType.Debug, $"Could not send the WS message {message.MessageType} " +
                            $"to native message host (procID: {kvp.Value.ProcessId} ).", ex);
                    }
                });
            });
        }
    }
}
