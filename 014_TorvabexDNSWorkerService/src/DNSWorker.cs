/*
 * Hosts a DNS service as a Windows service. The constructor sets up a file logger and creates the
 * DNS service, passing itself in as the service's message log. OnStart launches a background task
 * that starts the DNS service and then idles in a one-minute loop until a cancellation token
 * fires. OnStop and OnShutdown cancel that token and stop the DNS service, while session changes
 * are logged and passed to the base handler. Every message goes through LogMessage to the shared
 * static file logger, so InitLogs has to run before anything logs.
 */
using Torvabex.Client.Common;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Logging;
using Torvabex.DNS.Service;
using Torvabex.DNS.Service.SDK;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Torvabex.DNS.WorkerService
{
    public sealed class DNSWorker : ServiceBase, IMessageLog
    {
        /// <summary>
        /// Static, so the logger and DNS service are shared by every instance and are reachable
        /// from the static InitLogs.
        /// </summary>
        static FileLogger _log;
        static TorvabexDnsService _dns;

        CancellationTokenSource cancellationTokenSource;

        public DNSWorker()
        {
            ServiceName = "Elsavex.DNS.WorkerService";
            // Needed for the service host to deliver OnSessionChange calls.
            CanHandleSessionChangeEvent = true;

            // Initialization failures are logged rather than thrown, so the service object is
            // still built. If the DNS service fails to construct, _dns stays null, and OnStop
            // guards against that with a null-conditional call.
            try
            {
                InitLogs();
                _dns = new TorvabexDnsService(this);
            }
            catch (Exception ex)
            {
                LogMessage(null, LogMessageType.Fatal, "Exception during initialization.", ex);
            }
        }

        /// <summary>
        /// Directory names come from the SDK's product info and must be initialized before
        /// LogFolderPath is read for the logger.
        /// </summary>
        static void InitLogs()
        {
            ProductInfo info = DnsServiceSDK.GetProductInfo();
            AppDirectories.InitializeAppDirectoryNames(info);
            _log = new FileLogger(AppDirectories.LogFolderPath, info.AppName, (AESKeyParams)null);
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                LogMessage(this, LogMessageType.Information, "Worker OnStart called.");
                var know = new CommandLineArgs(args);

                // Start ExecuteAsync in a fire-and-forget Task
                // This allows OnStart to return immediately as required by .NET Service
                cancellationTokenSource = new CancellationTokenSource();
                Task.Run(async () =>
                {
                    await ExecuteAsync(cancellationTokenSource.Token, args);
                });
            }
            catch (Exception ex)
            {
                LogMessage(this, LogMessageType.Fatal, "DNSWorker::ExecuteAsync() - unexpected error.", ex);
                Environment.Exit(1);   // better: process should exit immediately.
            }
        }

        private async Task ExecuteAsync(CancellationToken cancellationToken, string[] args)
        {
            try
            {
                LogMessage(this, LogMessageType.Information, $"Worker starting DNS Service...");

                Run();

                // Once Run returns, the task only idles. Task.Delay throws
                // OperationCanceledException when the token is cancelled mid-wait, so the stopping
                // log below runs only when cancellation is seen at the loop check.
                while (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);

                    GC.Collect();
                }

                LogMessage(this, LogMessageType.Information, $"Worker stopping DNS Service...");
            }
            catch (OperationCanceledException) {
                LogMessage(this, LogMessageType.Information, "DNSWorker::ExecuteAsync() - OperationCanceled");
            }
            catch (Exception ex)
            {
                LogMessage(this, LogMessageType.Fatal, "DNSWorker::ExecuteAsync() - unexpected error.", ex);
                Environment.Exit(1);   // better: process should exit immediately.
            }
        }

        /// <summary>
        /// Rethrows after logging, so ExecuteAsync's general handler also logs the error and exits
        /// the process with code 1.
        /// </summary>
        private void Run()
        {
            try
            {
                _dns.Start();
            }
            catch (Exception ex)
            {
                LogMessage(this, LogMessageType.Fatal, "DNSWorker::Run() ", ex);
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                LogMessage(this, LogMessageType.Information, $"DNSWorker::OnStop() - Checking Status... ");

                // Cancelling first ends the idle loop before the DNS service is stopped. The
                // source is null if OnStart never ran.
                if (cancellationTokenSource != null) {
                    cancellationTokenSource.Cancel();
                }

                _dns?.Stop(false);

                LogMessage(this, LogMessageType.Information, "DNSWorker::OnStop() - Stopped.");
            }
            catch (Exception ex)
            {
                LogMessage(this, LogMessageType.Fatal, "DNSWorker::OnStop() - Unexpected exception.", ex);
            }
        }

        protected override void OnShutdown()
        {
            try
            {
                LogMessage(this, LogMessageType.Information, "DNSWorker::OnShutdown()... ");

                if (cancellationTokenSource != null) {
                    cancellationTokenSource.Cancel();
                }

                _dns.Stop(true); // true as Windows is shutting down

                LogMessage(this, LogMessageType.Information, "DNSWorker::OnShutdown() - DNS stopped.");
            }
            catch (Exception ex)
            {
                LogMessage(this, LogMessageType.Fatal, "DNSWorker::OnShutdown() - Unexpected exception.", ex);
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                LogMessage(this, LogMessageType.Information, "DnsWorker::OnSessionChange() called with " + changeDescription.ToJson());
            }
            catch (Exception ex)
            {
                LogMessage(this, LogMessageType.Fatal, "WatchdogWorker::OnSessionChange() - unexpected error.", ex);
            }

            // The base handler runs even when logging fails, because it sits outside the try.
            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// Implements IMessageLog for the DNS service. The sender is ignored, and each message is
        /// wrapped in a FileLogMsg and written through the static logger.
        /// </summary>
        public void LogMessage(object sender, LogMessageType messageLogType, string message, Exception exception = null)
        {
            _log.LogMessage(new FileLogMsg(messageLogType, message, exception), true);
        }
    }
}
