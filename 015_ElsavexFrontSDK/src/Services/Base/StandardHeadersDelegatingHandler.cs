/*
 * Message handler that stamps every outgoing request with the agent's headers before passing it
 * on: an Accept of JSON, the product id and machine name always, the other environment values when
 * present, and the API key, optionally encrypted together with the request date. The services
 * create a new request on every retry attempt, so the headers, including the date and the
 * encrypted key, are rebuilt for each attempt and never added twice. Failures while building
 * headers are not thrown; they come back as a local 500 response.
 */
using Elsavex.Front.SDK.Init;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Elsavex.Front.SDK.Services.Base
{
    class StandardHeadersDelegatingHandler : DelegatingHandler
    {
        /// <summary>
        /// Every _env read uses ?., so a null environment sends product id 0 and skips the optional
        /// headers; a null _conInfo throws in SetApiKeyHeaderValue, which SendAsync turns into a
        /// 500 response.
        /// </summary>
        private IEnvironmentInfo _env;
        private ConnectionInfo _conInfo;
        private const string REQUEST_HEADER_UUID = "X-AGENT-UUID";
        private const string REQUEST_HEADER_REGISTRATION = "X-AGENT-REGISTRATION";
        private const string REQUEST_HEADER_CULTURE = "X-AGENT-CULTURE";
        private const string REQUEST_HEADER_INSTALLED_CULTURE = "X-INSTALLED-AGENT-CULTURE";
        private const string REQUEST_HEADER_APP_VERSION = "X-AGENT-APP-VERSION";
        private const string REQUEST_HEADER_OS = "X-AGENT-OS";
        private const string REQUEST_HEADER_MACHINE_DISPLAY_NAME = "X-AGENT-MACHINE-DISPLAY-NAME";
        private const string REQUEST_HEADER_MACHINE_NAME = "X-AGENT-MACHINE-NAME";
        private const string REQUEST_HEADER_PRODUCT_ID = "X-PRODUCT-ID";
        private const string REQUEST_HEADER_APIKEY = "X-API-KEY";
        private const string REQUEST_HEADER_MACHINEID = "X-AGENT-MACHINE-ID";
        private const string REQUEST_HEADER_LICENSE_STATUS = "X-LICENSE-STATUS";
        private const string REQUEST_HEADER_LICENSE_TIER = "X-LICENSE-TIER";
        private const string REQUEST_HEADER_LICENSE_FEATURES = "X-LICENSE-FEATURES";
        private const string REQUEST_HEADER_CHANNEL_ID = "X-CHANNEL-ID";

        internal StandardHeadersDelegatingHandler(ConnectionInfo conInfo, IEnvironmentInfo env)
        {
            _conInfo = conInfo;
            _env = env;
        }

        /// <summary>
        /// Only exceptions thrown while headers are set are caught; failures of the send itself
        /// travel in the returned task to the retry policy. The caught case yields a 500, which the
        /// policy also retries, so a bad header value repeats until retries run out and then
        /// reaches the calling service as a 500.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                SetStandardHeaders(request);
                SetApiKeyHeaderValue(request);

                return base.SendAsync(request, cancellationToken);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex);
            }
        }

        #region Private Helpers

        private void SetStandardHeaders(HttpRequestMessage request)
        {
            // HttpRequestHeaders.Add validates values, so an invalid value throws into the catch
            // in SendAsync.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Sends 0 when the environment or its product id is null.
            request.Headers.Add(REQUEST_HEADER_PRODUCT_ID, $"{_env?.ProductId ?? 0}");
            request.Headers.Add(REQUEST_HEADER_MACHINE_NAME, Environment.MachineName);

            // Each optional header is sent only for a non-empty value, so an empty string and null
            // are treated the same.
            if (!string.IsNullOrEmpty(_env?.UUID))
            {
                request.Headers.Add(REQUEST_HEADER_UUID, _env.UUID);
            }

            if (!string.IsNullOrEmpty(_env?.Registration))
            {
                request.Headers.Add(REQUEST_HEADER_REGISTRATION, _env.Registration);
            }

            if (!string.IsNullOrEmpty(_env?.Culture))
            {
                request.Headers.Add(REQUEST_HEADER_CULTURE, _env.Culture);
            }

            if (!string.IsNullOrEmpty(_env?.InstalledCulture))
            {
                request.Headers.Add(REQUEST_HEADER_INSTALLED_CULTURE, _env.InstalledCulture);
            }

            if (!string.IsNullOrEmpty(_env?.AppVersion))
            {
                request.Headers.Add(REQUEST_HEADER_APP_VERSION, _env.AppVersion);
            }

            if (!string.IsNullOrEmpty(_env?.OS))
            {
                request.Headers.Add(REQUEST_HEADER_OS, _env.OS);
            }

            if (!string.IsNullOrEmpty(_env?.MachineDisplayName))
            {
                request.Headers.Add(REQUEST_HEADER_MACHINE_DISPLAY_NAME, _env.MachineDisplayName);
            }

            if (!string.IsNullOrEmpty(_env?.MachineID))
            {
                request.Headers.Add(REQUEST_HEADER_MACHINEID, _env.MachineID);
            }

            if (!string.IsNullOrEmpty(_env?.LicenseStatus))
            {
                request.Headers.Add(REQUEST_HEADER_LICENSE_STATUS, _env.LicenseStatus);
            }

            if (!string.IsNullOrEmpty(_env?.LicenseTier))
            {
                request.Headers.Add(REQUEST_HEADER_LICENSE_TIER, _env.LicenseTier);
            }

            if (!string.IsNullOrEmpty(_env?.LicenseFeatures))
            {
                request.Headers.Add(REQUEST_HEADER_LICENSE_FEATURES, _env.LicenseFeatures);
            }

            if (!string.IsNullOrEmpty(_env?.ChannelID))
            {
                request.Headers.Add(REQUEST_HEADER_CHANNEL_ID, _env.ChannelID);
            }
        }

        private void SetApiKeyHeaderValue(HttpRequestMessage request)
        {
            // With no key configured, the request carries no X-API-KEY header at all, not an empty
            // one.
            if (string.IsNullOrEmpty(_conInfo.ApiKey))
            {
                return;
            }

            var apiKeyHeaderValue = _conInfo.ApiKey;

            if (_conInfo.EncryptApiKey)
            {
                // Sets the request's Date header to the current UTC time; it must be set before
                // the next line, which reads it back.
                request.Headers.Date = DateTime.SpecifyKind(DateTime.Now.ToUniversalTime(), DateTimeKind.Utc);
                // Encrypts the key, a dot, then the Date value's ToString text, which follows the
                // current culture rather than the RFC 1123 form the header is sent in. The fresh
                // IV makes the header differ even for two requests in the same second.
                apiKeyHeaderValue = Encryption.EncryptAES256($"{apiKeyHeaderValue}.{request.Headers.Date.ToString()}");
            }

            request.Headers.Add(REQUEST_HEADER_APIKEY, apiKeyHeaderValue);
        }

        /// <summary>
        /// Returns an already completed task holding a 500 response whose body carries the
        /// exception message, as Task.FromResult would.
        /// </summary>
        private Task<HttpResponseMessage> CreateErrorResponse(Exception ex)
        {
            var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
            response.Content = new StringContent($"Local Front SDK error in delgating handler: {ex.Message}");
            var taskCompletion = new TaskCompletionSource<HttpResponseMessage>();
            taskCompletion.SetResult(response);
            return taskCompletion.Task;
        }

        #endregion
    }
}
