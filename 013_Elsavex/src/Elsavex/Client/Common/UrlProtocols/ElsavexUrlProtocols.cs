/*
 * Registers and removes the elsavex+safe URL protocol through the UrlProtocol helper; its handler
 * is the StartUp executable inside the install folder. Only UrlProtocolException is caught. It is
 * logged as an Error when a logger is given and reported as false, while other exceptions reach
 * the caller.
 */
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.UrlProtocol;

namespace Elsavex.Client.Common.UrlProtocols
{
    public class ElsavexProtcolNames
    {
        public const string ELSAVEX_SAFE = "elsavex+safe";
        public const string ELSAVEX_LOGS = "elsavex+logs";
    }

    public class ElsavexUrlProtocols
    {
        /// <summary>
        /// Only the "elsavex+safe" protocol is registered. ELSAVEX_LOGS is defined but never
        /// registered here.
        /// </summary>
        public static bool Register(string installPath, IMessageLog? logger)
        {
            return RegisterElsavexSafe(installPath, logger);
        }

        public static bool Unregister(IMessageLog? logger)
        {
            try
            {
                // Only elsavex+safe is removed, which matches what Register adds.
                UrlProtocol.UnregisterUrlProtocol(ElsavexProtcolNames.ELSAVEX_SAFE);
                return true;
            }
            catch (UrlProtocolException uex)
            {
                logger?.LogMessage(null, LogMessageType.Error, "ElsavexUrlProtocols - Could not unregister 'elsavex+safe'", uex);
                return false;
            }
        }

        public static bool RegisterElsavexSafe(string installPath, IMessageLog? logger)
        {
            try
            {
                // Use current directory if unspecified
                installPath = String.IsNullOrEmpty(installPath) ? Environment.CurrentDirectory : installPath;

                // With an empty installPath the handler becomes the current directory joined with
                // "Elsavex.StartUp.exe".
                UrlProtocol.RegisterUrlProtocol(ElsavexProtcolNames.ELSAVEX_SAFE, Path.Combine(installPath, ElsavexAppNames.StartUp.ExeName), true);
                return true;
            }
            catch (UrlProtocolException uex)
            {
                logger?.LogMessage(null, LogMessageType.Error, "ElsavexUrlProtocols - Could not register 'elsavex+safe'", uex);
                return false;
            }
        }
    }
}
