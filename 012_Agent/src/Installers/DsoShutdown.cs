/*
 * Stops a fixed set of named processes and runs a Windows scheduled task afterwards. Shutdown
 * calls KillWatchdog first, so the five watchdog names are gone before the main processes are
 * killed. It then kills one live main process and returns its name. StartFromTask only logs an
 * error unless running as SYSTEM. Otherwise it starts cmd.exe through
 * ProcessExtension.StartProcessAsCurrentUser to run the task, and kills that cmd.exe after a fixed
 * wait. Each method wraps its work in a catch-all handler that logs instead of rethrowing.
 */
using Torvabex.Client.Common;
using Torvabex.Client.Common.Helpers;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.SystemLayer;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Agent.Installers
{
    public class DsoShutdown
    {

        /// <summary>
        /// Results for all five names are merged, so the empty check covers them together. The loop
        /// returns right after trying to kill the first listed process that is still running, so
        /// later entries are not touched in the same call. Reading MainModule sits outside the
        /// inner try. An exception from it reaches the outer catch, which logs it and returns null,
        /// the same value as when nothing is running.
        /// </summary>
        public static string Shutdown(IMessageLog log)
        {
            try
            {
                // Kill the watchdog first... this prevents the watchdog from
                // restarting MeltaTia when we shutdown MeltaTia
                KillWatchdog(log);

                // Kill MeltaTia
                var processes = Process.GetProcessesByName("MeltaTia").ToList();

                processes.AddRange(Process.GetProcessesByName("MeltaTiaWeb").ToList());
                processes.AddRange(Process.GetProcessesByName("SolveiQWeb").ToList());
                processes.AddRange(Process.GetProcessesByName("SolveIQBusiness").ToList());
                processes.AddRange(Process.GetProcessesByName("SolveIQ").ToList());
                

                if (processes.Count < 1)
                {
                    log?.LogMessage(null, LogMessageType.Info, $"{nameof(DsoShutdown)}::{nameof(Shutdown)}() - No DSO instances are running.");
                    return null;
                }

                log?.LogMessage(null, LogMessageType.Info, $"{nameof(DsoShutdown)} - Shutting down MeltaTia...");


                foreach (var proc in processes)
                {
                    if (!proc.HasExited)
                    {
                        var path = Path.GetDirectoryName(proc.MainModule?.FileName);

                        try
                        {
                            if (!proc.HasExited)
                            {
                                // The second HasExited check and the empty catch cover a process
                                // that exits or refuses the kill. The method still returns that
                                // process's name.
                                proc.Kill();
                            }
                        }
                        catch { }

                        return proc.ProcessName;
                    }
                }
            }
            catch (Exception ex)
            {
                log?.LogMessage(null, LogMessageType.Error, $"{nameof(DsoShutdown)} - Exception caught shutting down MeltaTia.", ex);
            }

            return null;
        }


        /// <summary>
        /// Each kill has its own empty catch, so one process that cannot be killed, or that exits
        /// between HasExited and Kill, does not stop the rest. Kill does not wait for the exit, so
        /// watchdogs may still be shutting down when this returns.
        /// </summary>
        public static void KillWatchdog(IMessageLog log)
        {

            try
            {
                var processes = Process.GetProcessesByName("MeltaTiaWD").ToList();

                processes.AddRange(Process.GetProcessesByName("MeltaTiaWebWD").ToList());
                processes.AddRange(Process.GetProcessesByName("SolveiQWebWD").ToList());
                processes.AddRange(Process.GetProcessesByName("SolveIQBusinessWD").ToList());
                processes.AddRange(Process.GetProcessesByName("SolveIQWD").ToList());
                

                if (processes.Count < 1)
                {
                    log?.LogMessage(null, LogMessageType.Info, $"{nameof(DsoShutdown)}::KillDsoWatchdog() - No instances are running.");
                    return;
                }

                log?.LogMessage(null, LogMessageType.Info, $"{nameof(DsoShutdown)}::KillDsoWatchdog() - Shutting down the watchdog...");


                foreach (var proc in processes)
                {
                    try
                    {

                        if (!proc.HasExited)
                        {
                            proc.Kill();
                        }
                    }
                    catch { }
                }

            }
            catch (Exception ex)
            {
                log?.LogMessage(null, LogMessageType.Error, $"{nameof(DsoShutdown)}::KillDsoWatchdog() - Exception caught shutting down MeltaTia Watchdog.", ex);
            }
        }


        /// <summary>
        /// Called by the install process to start MeltaTia after the install / shutdown.
        /// If we are running as SYSTEM we can't return to the active user session
        /// thus the need for the Startup Task to run and restart the application.
        /// </summary>
        /// <param name="log"></param>
        internal static void StartFromTask(IMessageLog log)
        {
            try
            {
                if (!WindowsSession.IsSystemUser())
                {
                    throw new Exception("Not running as SYSTEM. MeltaTia will not be restarted.");
                }

                var cmdExe = Path.Combine(Environment.GetEnvironmentVariable("windir"), "system32\\cmd.exe");
                // /K keeps cmd.exe open after schtasks finishes, so the process is killed
                // explicitly after the wait below.
                var cmdArgs = "/K schtasks /Run /TN \"LanraVik One Agent\"";
                var info = ProcessExtension.StartProcessAsCurrentUser(cmdArgs, cmdExe, null, true);
                if (info == null)
                {
                    throw new Exception("Could not start Windows task from command line");
                }

                // Give it some time for the task to start and then kill the process
                Thread.Sleep(TimeSpan.FromMilliseconds(3000));

                // If cmd.exe has already exited, GetProcessById throws ArgumentException. The
                // outer catch then logs an error even though the task may have started.
                Process.GetProcessById(info.dwProcessId)?.Kill();
            }
            catch (Exception ex)
            {
                log?.LogMessage(null, LogMessageType.Error, $"{nameof(DsoShutdown)}::{nameof(StartFromTask)}() - " + ex.Message, ex);
            }
        }
    }
}
