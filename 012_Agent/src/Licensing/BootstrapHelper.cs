using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;

namespace Agent.Licensing
{
    public static class BootstrapHelper
    {
        /// <summary>
        /// First this method will check the bootstrapperpath for the token, if this exists the token is returned.
        /// If no bootstrapperpath is given, the commandLine will be checked for a bootstrapperpath argument.
        /// </summary>
        public static string FindBootstrapperToken(this CommandLineArgs commandLine, IMessageLog log, string bootstrapperpath = null)
        {
            if (commandLine == null)
                return string.Empty;

            if (string.IsNullOrEmpty(bootstrapperpath))
            {
                bootstrapperpath = commandLine["bootstrapperpath"];
            }

            try
            {
                if (!string.IsNullOrEmpty(bootstrapperpath))
                {
                    log?.LogMessage(null, LogMessageType.Info, $"FindBootstrapper() - Bootstrapper path found: '{bootstrapperpath}'");

                    // Takes the second underscore-separated part of the file name. For example,
                    // 'setup_ABC123 (2).exe' gives 'ABC123 (2)', then 'ABC123 ' after the
                    // parenthesis cut, then 'ABC123' after the trim. A name without an underscore
                    // throws, and the catch below handles it.
                    string token = System.IO.Path.GetFileNameWithoutExtension(bootstrapperpath).Split('_')[1];
                    if (token.Contains("("))
                        token = token.Split('(')[0];

                    return token.Trim();
                }

            }
            catch (System.Exception)
            {
                log?.LogMessage(null, LogMessageType.Warning, $"{nameof(FindBootstrapperToken)}() - Exception caught parsing malformed path: '{bootstrapperpath}'");
            }

            // An empty string covers a null command line, no path, and a malformed path alike.
            return string.Empty;
        }
    }
}
