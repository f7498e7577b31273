/*
 * Runs a downloaded installer silently on a worker thread. The constructor checks that the
 * installer file exists and keeps any extra command-line arguments; failures there are logged, not
 * thrown, and leave IsInitialized false. StartInstall marks an install as running under a lock and
 * starts the worker. The worker makes sure a /S switch is in the argument list and launches the
 * installer process without waiting for it to exit. The private helpers split the argument string,
 * find or insert the switch, and join the parts back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Common.Logging;

namespace Agent.ClientUpdate
{
    public class UpdateInstaller
    {
        //Private variables
        private Process _installerProcess;

        private bool _timeoutExceeded;
        private IMessageLog _log;
        private FileInfo _installerFile;
        private string _externalCommandLineArgs;

        /// <summary>
        /// Becomes true only after both the path check and the file-exists check pass.
        /// </summary>
        public bool IsInitialized;

        //Public properties
        public FileInfo InstallerFile
        {
            get
            {
                return _installerFile;
            }
            private set
            {
                _installerFile = value;
            }
        }

        public string ExternalCommandLineArgs
        {
            get
            {
                return _externalCommandLineArgs;
            }
            private set
            {
                _externalCommandLineArgs = value;
            }
        }

        /// <summary>
        /// An empty path raises ArgumentNullException and a missing file FileNotFoundException;
        /// both are caught by the block below and only logged.
        /// </summary>
        public UpdateInstaller(string installerPath, string cmdLnArgs, IMessageLog log)
        {
            try
            {
                _log = log;
                if (string.IsNullOrEmpty(installerPath))
                {
                    throw new ArgumentNullException("installerPath");
                }
                _installerFile = new FileInfo(installerPath);
                if (!_installerFile.Exists)
                {
                    throw new FileNotFoundException();
                }
                // Empty arguments leave ExternalCommandLineArgs null, which GetCommandLineParts
                // turns into just "/S".
                if (!string.IsNullOrEmpty(cmdLnArgs))
                {
                    _externalCommandLineArgs = cmdLnArgs;
                }
                IsInitialized = true;
            }
            catch (Exception ex)
            {
                log.LogMessage(
                    this, LogMessageType.Error,
                    "UpdateInstaller - unexpected exception", ex);
            }
        }

        public bool InstallRunning
        {
            get
            {
                return _installRunning;
            }
            private set
            {
                _installRunning = value;
            }
        }

        private bool _installRunning;
        private Thread _installThread;

        private Thread InstallThread
        {
            get
            {
                return _installThread;
            }
            set
            {
                _installThread = value;
            }
        }

        private readonly object _installLock = new object();

        /// <summary>
        /// The lock makes the running check and the flag set one step, so two concurrent calls
        /// cannot both start a worker. The losing call's InvalidOperationException is caught and
        /// logged, so the caller sees no exception.
        /// </summary>
        public void StartInstall()
        {
            try
            {
                lock (_installLock)
                {
                    if (InstallRunning)
                    {
                        throw new InvalidOperationException(
                            "An install is already running");
                    }
                    InstallRunning = true;
                    InstallThread = ThreadUtility.CreateBackgroundThread(
                        StartInstallNullsoft, "InstallerHelper.Worker");
                    InstallThread.Start();
                }
            }
            catch (Exception ex)
            {
                _log.LogMessage(
                    this, LogMessageType.Error,
                    "UpdateInstaller::StartInstall() - unexpected exception", ex);
            }
        }

        /// <summary>
        /// Runs on the worker thread. Arguments "/s /D=C:\App" keep their order with "/s" replaced
        /// by "/S"; "/D=C:\App" gains "/S" in front; no arguments give just "/S". The process is
        /// started but not awaited, so the thread ends once Start returns.
        /// </summary>
        private void StartInstallNullsoft()
        {
            try
            {
                //These are for Nullsoft
                string[] cmdLns = GetCommandLineParts(
                    ExternalCommandLineArgs, "/S", "/S", false);
                string fullCmdLn = this.GetCommandLine(cmdLns);
                _installerProcess = new Process();
                _installerProcess.StartInfo.FileName = _installerFile.FullName;
                if (!string.IsNullOrEmpty(fullCmdLn))
                {
                    _installerProcess.StartInfo.Arguments = fullCmdLn;
                }
                _installerProcess.Start();
            }
            catch (Exception ex)
            {
                _log.LogMessage(
                    this, LogMessageType.Error,
                    "UpdateInstaller::StartInstallNullsoft() - unexpected exception", ex);
            }
        }

        /// <summary>
        /// An empty result leaves the process Arguments unset.
        /// </summary>
        private string GetCommandLine(string[] commandLineParts)
        {
            //This function turns an array of command line parts into a single string
            if (commandLineParts == null || commandLineParts.Length == 0)
            {
                return string.Empty;
            }
            return string.Join(" ", commandLineParts);
        }

        /// <summary>
        /// An empty command line returns only the replacement, so the switch is present in every
        /// case; an empty search value falls back to the replacement text before the split on
        /// spaces.
        /// </summary>
        private string[] GetCommandLineParts(string commandLine,
            string commandLineSearch, string commandLineReplace, bool startsWith)
        {
            //Check if the command line is null, if so return an array with
            //only the command line search
            if (string.IsNullOrEmpty(commandLine))
            {
                return new [] { commandLineReplace};
            }
            if (!string.IsNullOrEmpty(commandLineReplace) &&
                string.IsNullOrEmpty(commandLineSearch))
            {
                commandLineSearch = commandLineReplace;
            }
            //Split the command line parameter using empty spaces
            string[] parts =
                commandLine.Split(
                    new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return ReplaceCommandLineParts(
                parts, commandLineSearch, commandLineReplace, startsWith);
        }

        /// <summary>
        /// Replaces the first matching part in place; with no match the replacement goes to the
        /// front. An empty search returns the parts unchanged.
        /// </summary>
        private string[] ReplaceCommandLineParts(
            string[] commandLineParts, string commandLineSearch,
            string commandLineReplace, bool startsWith)
        {
            //This method replaces the part of a command line argument array
            //with a new command line argument
            if (String.IsNullOrEmpty(commandLineSearch))
            {
                return commandLineParts;
            }
            int index = GetCommandLinePartIndex(
                commandLineParts, commandLineSearch, startsWith);
            if (index >= 0)
            {
                commandLineParts[index] = commandLineReplace;
            }
            else
            {
                commandLineParts = InsertCommandLinePart(commandLineParts, commandLineReplace, 0);
            }
            return commandLineParts;
        }

        /// <summary>
        /// With startsWith, a part matches when it begins with the search text, ignoring case;
        /// otherwise the whole part must equal it, ignoring case. The first match wins, and no
        /// match or a null array gives -1.
        /// </summary>
        private int GetCommandLinePartIndex(string[] commandLineParts, string commandLineSearch, bool startsWith)
        {
            //This method returns the index of a command line part (0 is the first one)
            if (commandLineParts != null)
            {
                for (int i = 0; i < commandLineParts.Length; i++)
                {
                    string part = commandLineParts[i];
                    if (startsWith && part.StartsWith(commandLineSearch, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                    if (string.Compare(part, commandLineSearch, true) == 0)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// The index is clamped to 0..Length-1, so the new part is inserted before an existing one
        /// and never appended; with two parts and index 5 it lands at position 1. An empty insert
        /// returns the array unchanged, and a null or empty array yields just the new part.
        /// </summary>
        private string[] InsertCommandLinePart(string[] commandLineParts, string commandLineInsert, int index)
        {
            //This method inserts a new command line part in the array
            if (String.IsNullOrEmpty(commandLineInsert))
            {
                return commandLineParts;
            }
            if (commandLineParts == null || commandLineParts.Length == 0)
            {
                return new[] { commandLineInsert };
            }
            if (index < 0)
            {
                index = 0;
            }
            if (index >= commandLineParts.Length)
            {
                index = commandLineParts.Length - 1;
            }
            var parts = new List<string>(commandLineParts);
            parts.Insert(index, commandLineInsert);
            return parts.ToArray();
        }

        private bool CheckTimeout()
        {
            if (_timeoutExceeded)
            {
                return true;
            }
            return false;
        }
    }
}
