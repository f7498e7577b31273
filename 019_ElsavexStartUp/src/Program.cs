/*
 * Entry point: builds a StartUpApp from the command-line arguments, prepares its logging and
 * services, then launches or contacts the agent.
 */
using Agent.Installers;
using Agent.Services;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;


namespace Elsavex.StartUp
{
    public class Program
    {
        private const string AGENT = "Elsavex";
        private const string APP_NAME = "Elsavex.StartUp";
        private const string SHOW_UI = "-showui";

        private static FileLogger? _log;
        private static string[]? _args;
        private static ProductInfo? _productInfo;

        private static void Main(string[] args)
        {
            StartUpApp startUpApp = new StartUpApp(args);
            // Initialize must come before Start because it creates the logger that every later
            // LogMessage call uses.
            startUpApp.Initialize();
            startUpApp.Start();

        }

    }   // End of Program.cs.
}
