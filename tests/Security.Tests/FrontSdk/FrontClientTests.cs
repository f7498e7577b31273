using Elsavex.Front.SDK;
using Elsavex.Front.SDK.Helpers;
using Elsavex.Front.SDK.Init;
using Elsavex.Front.SDK.Model;
using Elsavex.Front.SDK.Model.Licensing;
using FrontServer;
using Newtonsoft.Json.Linq;
using Xunit;
using static Elsavex.Front.SDK.Services.SettingsService;

namespace Security.Tests.FrontSdk
{
    /// <summary>
    /// FrontClient's jobs against the loopback stand-in of the cloud service (stubs/FrontServer).
    /// </summary>
    public class FrontClientTests : IDisposable
    {
        private readonly FrontStandIn _server = new FrontStandIn();
        private readonly FrontClient _client;

        public FrontClientTests()
        {
            _server.Start(0);
            _client = new FrontClient(new ConnectionInfo { BaseServiceUrl = _server.BaseUrl, ApiKey = "test-key", MaxRetryCount = 1 }, new TestEnvironment());
        }

        public void Dispose() => _server.Stop();

        [Fact]
        public async Task GetApplicationSettings_ReadsTheChannelSettings()
        {
            var settings = await _client.Settings.GetApplicationSettings("stable");

            Assert.Equal("stable", settings.Channel);
            Assert.Contains("localhost", new AppSettingsContainer(settings, false).GetAgentSetting<List<string>>("DnsNeverBlock"));
        }

        [Fact]
        public async Task UserSettings_UpdateIsReadBack()
        {
            var container = new UserSettingsContainer { CurrentSettings = await _client.Settings.GetUserSettings("uuid-1") };
            Assert.Empty(container.GetDomainBlacklist());

            container.CurrentSettings.Settings.SelectToken(UserSettingsContainer.DOMAIN_BLACKLIST_PROPERTY).Replace(
                JArray.FromObject(new[] { new DomainListItem { Domain = "blocked.example", DateAdded = DateTime.UtcNow } }));
            await _client.Settings.UpdateUserSettings("uuid-1", container.CurrentSettings);

            container.CurrentSettings = await _client.Settings.GetUserSettings("uuid-1");
            Assert.Equal("blocked.example", Assert.Single(container.GetDomainBlacklist()).Domain);
        }

        [Fact]
        public async Task PostAppEventAndScan_AreKeptByTheService()
        {
            await _client.Events.PostAppEvent(new ApplicationEvent { EventName = "AgentStarted", UUID = "uuid-1", EventTimestamp = DateTimeOffset.UtcNow });
            await _client.ScanService.PostDeceptorScan(new PostScanRequest { Scan = new JObject { ["Found"] = 2 } });

            var appEvent = await Received("/api/event/appevent");
            var scan = await Received("/api/scan/deceptorScan");
            Assert.Equal(1, (int)appEvent["Count"]);
            Assert.Equal("AgentStarted", (string)appEvent["LastBody"]["EventName"]);
            Assert.Equal(2, (int)scan["LastBody"]["Scan"]["Found"]);
        }

        [Fact]
        public async Task CheckLicense_IsRefused()
        {
            var response = await _client.Licenses.CheckLicense(new CheckLicenseParams { Token = "any-token" });

            Assert.Null(response.UserLicense);
            Assert.False(string.IsNullOrEmpty(response.Error));
        }

        [Fact]
        public async Task ErrorEnvelope_ThrowsWithTheServiceMessage()
        {
            var ex = await Assert.ThrowsAsync<SettingsServiceException>(() => _client.Settings.GetApplicationSettings("no-such-channel"));

            Assert.Contains("Unknown channel", Assert.IsType<StandardResponseException>(ex.InnerException).Message);
        }

        [Fact]
        public async Task BadRequest_IsNotRetried()
        {
            await Assert.ThrowsAsync<SettingsServiceException>(() => _client.Settings.UpdateUserSettings("uuid-2", new UserSettings()));

            Assert.Equal(1, (int)(await Received("/api/settings/user/uuid-2"))["Count"]);
        }

        private async Task<JToken> Received(string route)
        {
            using var http = new HttpClient();
            return JObject.Parse(await http.GetStringAsync($"{_server.BaseUrl}stub/received{route}"))["Data"];
        }

        private class TestEnvironment : IEnvironmentInfo
        {
            public string UUID => "uuid-1";
            public string Registration => "";
            public string MachineID => "machine-1";
            public string Culture => "en-US";
            public string InstalledCulture => "en-US";
            public string AppVersion => "1.0.0";
            public string OS => "Linux";
            public string MachineDisplayName => "test";
            public int ProductId => 1;
            public string LicenseStatus => "Unlicensed";
            public string? LicenseTier => null;
            public string? LicenseFeatures => null;
            public string ChannelID => "stable";
        }
    }
}
