using Elsavex.NativeMessagingHost;

namespace Security.Tests.NativeMessaging
{
    /// <summary>
    /// The test assembly's entry point (the test runner does not call it). Started with "native-host-relay" and a log
    /// path, this process is the native messaging host of the relay test: the host's <see cref="NativeMessagingApp"/>
    /// on this process's stdin and stdout, as the host's Program.Main runs it once the browser has started it.
    /// </summary>
    public static class NativeHostRelayProgram
    {
        public const string Argument = "native-host-relay";

        public static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == Argument)
            {
                new NativeMessagingApp(new LocalLogFile(args[1])).Run("Elsavex.NativeMessagingHost");
            }
        }
    }
}
