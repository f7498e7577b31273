// Stands in for the driver constants, registry settings and service control of the client of the kernel
// process-monitoring driver (mJitDriver). The driver is never installed here: nothing is registered or started.
using System.Diagnostics;
using System.ServiceProcess;

namespace JitDriverLib
{
    public static class JitDriver
    {
        public const string JIT_DRIVER_NAME = "mJitDriver";

        /// <summary>No driver is present to register the process with.</summary>
        public static void AddRunningProcess(Process p)
        {
        }
    }

    public static class JitDriverRegState
    {
        public static string ExtraPath { get; set; }
    }

    public static class JitDriverServiceConrol
    {
        public static bool IsInstalled() => false;

        public static ServiceControllerStatus GetServiceStatus() => ServiceControllerStatus.Stopped;

        /// <summary>Fails as starting a service that is not installed does.</summary>
        public static void StartDriver()
        {
            throw new InvalidOperationException($"The {JitDriver.JIT_DRIVER_NAME} driver is not installed.");
        }

        /// <summary>A driver that is not installed is not running: nothing to stop.</summary>
        public static void StopDriver()
        {
        }
    }
}
