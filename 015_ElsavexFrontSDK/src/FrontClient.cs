/*
 * Builds one HttpClient with a header-adding handler, a base address and a timeout, plus one retry
 * policy, and hands both to the four service objects exposed as properties. All services therefore
 * share connections, standard headers and retry behavior.
 */
using Elsavex.Front.SDK.Init;
using Elsavex.Front.SDK.Services;
using Elsavex.Front.SDK.Services.Base;
using System;
using System.Net.Http;

namespace Elsavex.Front.SDK
{
    public class FrontClient
    {
        private string _baseUrl;

        public FrontClient(ConnectionInfo startup, IEnvironmentInfo env)
        {
            _baseUrl = startup.BaseServiceUrl;

            // The header handler runs in front of the sockets handler, so every request from any
            // service gets the standard headers; pooled connections are replaced after one minute.
            var httpClient = HttpClientFactory.Create(new SocketsHttpHandler()
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(1)
            }, new StandardHeadersDelegatingHandler(startup, env));

            // Services use paths starting with '/', which resolve against the host root, so any
            // path part in BaseServiceUrl is not kept.
            httpClient.BaseAddress = new Uri(_baseUrl);
            // A timeout surfaces as TaskCanceledException, which the retry policy retries, so each
            // attempt gets its own 60 seconds.
            httpClient.Timeout = TimeSpan.FromSeconds(60);

            var retryPolicy = FrontService.CreateDefaultRetryPolicy(startup.MaxRetryCount);

            Settings = new SettingsService(httpClient, retryPolicy);
            Events = new EventService(httpClient, retryPolicy);
            Licenses = new LicensingService(httpClient, retryPolicy);
            ScanService = new ScanService(httpClient, retryPolicy);
        }

        #region Services

        public SettingsService Settings { get; }
        public EventService Events { get; }
        public LicensingService Licenses { get; }
        public ScanService ScanService { get; }

        #endregion
    }
}
