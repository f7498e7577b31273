using System.Security.Principal;

namespace Torvabex.Client.Common.SystemLayer
{
    /// <summary>The account the process runs under.</summary>
    public static class WindowsSession
    {
        /// <summary>True when the process runs as LocalSystem (the service context).</summary>
        public static bool IsSystemUser()
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem;
        }
    }
}
