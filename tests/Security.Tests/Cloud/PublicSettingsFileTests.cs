using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Torvabex.Client.Cloud;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Common.Encryption;
using Xunit;

namespace Security.Tests.Cloud
{
    public class PublicSettingsFileTests
    {
        private static readonly AESKeyParams _key = new AESKeyParams(RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(32));

        private static DeceptorDetectorSettings MakeSettings()
        {
            var deceptors = new List<DsoDeceptor>
            {
                new DsoDeceptor { DeceptorId = "id-1", Name = "First" },
                new DsoDeceptor { DeceptorId = "id-2", Name = "Second" },
            };
            return new DeceptorDetectorSettings { UrlSource = "test", DeceptorsJSON = JsonConvert.SerializeObject(deceptors) };
        }

        /// <summary>Gzips then AES-encrypts the JSON, as the settings files are published.</summary>
        private static byte[] MakeFile(object settings)
        {
            using var gzipped = new MemoryStream();
            using (var gzip = new GZipStream(gzipped, CompressionMode.Compress))
                gzip.Write(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(settings)));

            using Aes aes = Aes.Create();
            aes.Key = _key.Key;
            return aes.EncryptCbc(gzipped.ToArray(), _key.IV);
        }

        /// <summary>Serves the file once on a free loopback port and returns its url.</summary>
        private static string ServeOnce(byte[] file)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
                await context.Response.OutputStream.WriteAsync(file);
                context.Response.Close();
                listener.Stop();
            });
            return $"http://127.0.0.1:{port}/settings.bin";
        }

        [Fact]
        public async Task GetPublicSettingsDownloadsDecryptsAndParses()
        {
            string url = ServeOnce(MakeFile(MakeSettings()));

            var settings = await PublicSettingsFile.GetPublicSettings<DeceptorDetectorSettings>(url, _key, null, 1);

            Assert.Equal("test", settings.UrlSource);
            Assert.Equal(new[] { "id-1", "id-2" }, settings.Deceptors.Select(d => d.DeceptorId));
        }

        [Fact]
        public async Task GetPublicSettingsWithWrongKeyThrows()
        {
            string url = ServeOnce(MakeFile(MakeSettings()));
            var wrongKey = new AESKeyParams(RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(32));

            var ex = await Assert.ThrowsAnyAsync<Exception>(() => PublicSettingsFile.GetPublicSettings<DeceptorDetectorSettings>(url, wrongKey, null, 1));

            // A wrong key fails on the padding, or, when the padding happens to look valid, in the gzip step.
            Assert.True(ex is CryptographicException || ex is InvalidDataException, ex.GetType().Name);
        }

        [Fact]
        public void DeepCopyKeepsDeceptorsAndTheirIds()
        {
            var copy = MakeSettings().DeepCopy().DeepCopy();

            Assert.Equal(new[] { "id-1", "id-2" }, copy.Deceptors.Select(d => d.DeceptorId));
        }
    }
}
