using Microsoft.Win32;

namespace Torvabex.Client.Common.UrlProtocol
{
    /// <summary>
    /// Registers a custom URL scheme in the Windows registry (Software\Classes\{protocol}, machine-wide
    /// or for the current user) so that a link "{protocol}://..." starts an executable with the link as
    /// its argument.
    /// </summary>
    public static class UrlProtocol
    {
        private const string CLASSES_KEY = @"Software\Classes";

        /// <summary>
        /// Writes the scheme's keys: the "URL Protocol" marker and shell\open\command running
        /// "exePath" "%1". Any failure is raised as a <see cref="UrlProtocolException"/>.
        /// </summary>
        public static void RegisterUrlProtocol(string protocol, string exePath, bool allUsers)
        {
            try
            {
                RegistryKey root = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
                using (RegistryKey key = root.CreateSubKey($@"{CLASSES_KEY}\{protocol}"))
                {
                    key.SetValue(string.Empty, $"URL:{protocol}");
                    key.SetValue("URL Protocol", string.Empty);

                    using (RegistryKey icon = key.CreateSubKey("DefaultIcon"))
                    {
                        icon.SetValue(string.Empty, $"\"{exePath}\",0");
                    }

                    using (RegistryKey command = key.CreateSubKey(@"shell\open\command"))
                    {
                        command.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new UrlProtocolException($"UrlProtocol::RegisterUrlProtocol() - Could not register '{protocol}' for '{exePath}'", ex);
            }
        }

        /// <summary>
        /// Removes the scheme's keys for all users and for the current user, wherever they exist.
        /// </summary>
        public static void UnregisterUrlProtocol(string protocol)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree($@"{CLASSES_KEY}\{protocol}", false);
                Registry.CurrentUser.DeleteSubKeyTree($@"{CLASSES_KEY}\{protocol}", false);
            }
            catch (Exception ex)
            {
                throw new UrlProtocolException($"UrlProtocol::UnregisterUrlProtocol() - Could not unregister '{protocol}'", ex);
            }
        }

        /// <summary>
        /// Finds the first argument that is an absolute URI of the given scheme, as passed by a
        /// launch through the protocol; uri is null when none is.
        /// </summary>
        public static bool TryGetUriFromArgs(string protocol, string[] args, out Uri uri)
        {
            foreach (string arg in args)
            {
                if (Uri.TryCreate(arg, UriKind.Absolute, out Uri candidate)
                    && string.Equals(candidate.Scheme, protocol, StringComparison.OrdinalIgnoreCase))
                {
                    uri = candidate;
                    return true;
                }
            }

            uri = null;
            return false;
        }
    }
}
