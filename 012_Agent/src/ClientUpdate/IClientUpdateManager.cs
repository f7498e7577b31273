/*
 * Starts an update check, optionally forced, and raises the package download lifecycle events:
 * starting, progress, retry, completed and failed, each with ClientPackageUpdateEventArgs.
 */
using System;

namespace Agent.ClientUpdate
{
    public interface IClientUpdateManager
    {
        void CheckForUpdate(bool forceUpdate = false);

        event EventHandler<ClientPackageUpdateEventArgs> ClientUpdatePackageDownloadCompleted;
        event EventHandler<ClientPackageUpdateEventArgs> ClientUpdatePackageDownloadFailed;
        event EventHandler<ClientPackageUpdateEventArgs> ClientUpdatePackageDownloadProgressChanged;
        event EventHandler<ClientPackageUpdateEventArgs> ClientUpdatePackageDownloadRetry;
        event EventHandler<ClientPackageUpdateEventArgs> ClientUpdatePackageDownloadStarting;
    }
}
