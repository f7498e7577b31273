using System.Net;
using System.Net.Sockets;
using System.Text;
using Elsavex.Client.Common.Logging;
using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Common.DHQ.FileDownloader;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.SingleInstance;
using Xunit;

namespace Security.Tests.CommonLib
{
    /// <summary>The common library's platform-neutral rules: single instance forwarding, URL arguments, downloads, uninstall's log clean-up.</summary>
    public class CommonLibTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [Fact]
        public async Task SecondInstanceIsRefusedAndItsArgumentsReachTheFirst()
        {
            string name = $"CommonLibTests.{Guid.NewGuid():N}";
            var received = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (new SingleInstanceManager(args => received.TrySetResult(args), name))
            {
                Assert.Throws<InstanceAlreadyRunningException>(() => new SingleInstanceManager(null, name));

                SingleInstanceManager.SendToInstance(new[] { "Elsavex.exe", "-shutdown", "-url=https://x.test/?a=b c" }, name);

                string[] forwarded = await received.Task.WaitAsync(Timeout);
                Assert.Equal(new[] { "Elsavex.exe", "-shutdown", "-url=https://x.test/?a=b c" }, forwarded);
            }

            // Disposing frees the name for the next instance.
            new SingleInstanceManager(null, name).Dispose();
        }

        [Fact]
        public void AddArgumentToUrlPicksTheSeparatorEscapesAndKeepsTheFragment()
        {
            Assert.Equal("https://x.test/p?id=1", HttpUtility.AddArgumentToURL("https://x.test/p", "id", "1"));
            Assert.Equal("https://x.test/p?id=1&name=a%20b%26c", HttpUtility.AddArgumentToURL("https://x.test/p?id=1", "name", "a b&c"));
            Assert.Equal("https://x.test/p?id=1#top", HttpUtility.AddArgumentToURL("https://x.test/p#top", "id", "1"));
        }

        [Fact]
        public async Task DownloaderRetriesAFailedRequestAndSavesTheFile()
        {
            byte[] body = Encoding.UTF8.GetBytes("installer bytes");
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            Task serving = Task.Run(async () =>
            {
                await Respond(server, "500 Internal Server Error", Array.Empty<byte>());
                await Respond(server, "200 OK", body);
            });
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                Downloader downloader = Downloader.CreateDownloader($"http://127.0.0.1:{port}/setup.exe", folder, "setup.exe", null);
                downloader.RetryDelay = TimeSpan.FromMilliseconds(10);
                var retries = new List<RetryEventArgs>();
                DownloaderCompletedEventArgs completed = null;
                downloader.Retry += (sender, e) => retries.Add(e);
                downloader.DownloaderCompleted += (sender, e) => completed = e;

                await downloader.DownloadAsync().WaitAsync(Timeout);

                Assert.Single(retries);
                Assert.IsType<HttpRequestException>(retries[0].Exception);
                Assert.True(completed.Successful);
                Assert.Equal(Path.Combine(folder, "setup.exe"), completed.FileFullName);
                Assert.Equal(body, File.ReadAllBytes(completed.FileFullName));
                await serving.WaitAsync(Timeout);
            }
            finally
            {
                server.Stop();
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void UninstallPurgeDeletesTheAppsLogFolderWithTodaysLog()
        {
            string logs = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                var log = new Loggregator();
                log.Initialize(logs, "Elsavex.Watchdog", "header");
                log.LogMessage(this, LogMessageType.Information, "running");
                log.Stop();
                Directory.CreateDirectory(Path.Combine(logs, "Elsavex.UserAgent"));

                Loggregator.PurgeLogs(logs, "Elsavex.Watchdog");

                Assert.Equal(new[] { Path.Combine(logs, "Elsavex.UserAgent") }, Directory.GetDirectories(logs));
            }
            finally
            {
                Directory.Delete(logs, true);
            }
        }

        private static async Task Respond(TcpListener server, string status, byte[] body)
        {
            using TcpClient client = await server.AcceptTcpClientAsync();
            NetworkStream stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
            {
            }

            byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(head);
            await stream.WriteAsync(body);
        }
    }
}
