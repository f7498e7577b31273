/*
 * Reads application settings for a channel, and reads and replaces a user's settings by UUID. All
 * three calls go through the shared retry policy; the two reads unwrap the standard envelope on
 * success, while the update judges success by status code alone. Every failure is reported as the
 * nested SettingsServiceException.
 */
using Elsavex.Front.SDK.Model;
using Elsavex.Front.SDK.Services.Base;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Retry;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Elsavex.Front.SDK.Services
{
    public class SettingsService : FrontService
    {
        public SettingsService(HttpClient httpClient, AsyncRetryPolicy<HttpResponseMessage> retryPolicy = null) : base(httpClient, retryPolicy)
        {

        }

        public async Task<ApplicationSettings> GetApplicationSettings(string channel, string appVersion = null)
        {
            // The channel goes into the path as given, so a '/' in it adds a path segment; "beta"
            // gives /api/settings/beta and null gives /api/settings/.
            var url = $"/api/settings/{channel}";

            try
            {
                var httpResponse = await DefaultRetryPolicy.ExecuteAsync(() =>
                {
                    return HttpClient.GetAsync(url);
                });

                if (httpResponse.IsSuccessStatusCode)
                {
                    // The envelope's Data becomes ApplicationSettings, with AgentSettings and
                    // KnownEntities left as raw JSON objects.
                    return await GetStandardResponse<ApplicationSettings>(httpResponse);
                }

                throw new SettingsServiceException($"{nameof(SettingsService)}::{nameof(GetApplicationSettings)} - " +
                    $"The call to '{url}' failed with {httpResponse.StatusCode}", httpResponse);
            }
            catch (SettingsServiceException)
            {
                throw;
            }
            catch (FrontServiceException ex)
            {
                throw new SettingsServiceException($"{nameof(SettingsService)}::{nameof(GetApplicationSettings)}", ex);
            }
            catch (Exception ex)
            {
                throw new SettingsServiceException($"{nameof(SettingsService)}::{nameof(GetApplicationSettings)}", ex);
            }
        }

        public async Task<UserSettings> GetUserSettings(string UUID)
        {
            // Same path rule as for the channel: the UUID goes in as given.
            var url = $"/api/settings/user/{UUID}";

            try
            {
                var httpResponse = await DefaultRetryPolicy.ExecuteAsync(() =>
                {
                    return HttpClient.GetAsync(url);
                });

                if (httpResponse.IsSuccessStatusCode)
                {
                    // The envelope's data is read as a JObject and handed to UserSettings; a
                    // missing data field passes null to that constructor.
                    return new UserSettings(await GetStandardResponse<JObject>(httpResponse));
                }

                throw new SettingsServiceException($"{nameof(SettingsService)}::{nameof(GetUserSettings)} - " +
                    $"The call to '{url}' failed with {httpResponse.StatusCode}", httpResponse);
            }
            catch (SettingsServiceException)
            {
                throw;
            }
            catch (FrontServiceException ex)
            {
                throw new SettingsServiceException($"{nameof(SettingsService)}::{nameof(GetUserSettings)}", ex);
            }
            catch (Exception ex)
            {
                throw new SettingsServiceException($"{nameof(SettingsService)}::{nameof(GetUserSettings)}", ex);
            }
        }

        public async Task UpdateUserSettings(string UUID, UserSettings settings)
        {
            var url = $"/api/settings/user/{UUID}";

            try
            {
                var httpResponse = await DefaultRetryPolicy.ExecuteAsync(() =>
                {
                    // The content is built inside the lambda, so each attempt sends a new
                    // StringContent rather than reusing one already sent. A null settings argument
                    // throws here and ends up as SettingsServiceException.
                    return HttpClient.PutAsync(url, GetJSONContent(settings.Settings));
                });

                // Unlike the reads, the body is not examined, so any 2xx reply counts as success
                // whatever its envelope says.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    throw new SettingsServiceException($"{nameof(SettingsService)}::{nameof(UpdateUserSettings)} - " +
                        $"The call to '{url}' failed with {httpResponse.StatusCode}", httpResponse);
                }
            }
            catch (SettingsServiceException)
            {
                // Lets the status-code exception through unwrapped.
                throw;
            }
            catch (FrontServiceException ex)
            {
                throw new SettingsServiceException($"{nameof(SettingsService)}::{nameof(UpdateUserSettings)}", ex);
            }
            catch (Exception ex)
            {
                throw new SettingsServiceException($"{nameof(SettingsService)}::{nameof(UpdateUserSettings)}", ex);
            }
        }

        /// <summary>
        /// Nested in SettingsService, so callers refer to it as
        /// SettingsService.SettingsServiceException.
        /// </summary>
        public class SettingsServiceException : Exception
        {
            public SettingsServiceException()
            {
            }

            public SettingsServiceException(string message) : base(message)
            {
            }

            public SettingsServiceException(string message, Exception innerException) : base(message, innerException)
            {
            }

            /// <summary>
            /// Chosen when a response is passed; only the message is forwarded.
            /// </summary>
            public SettingsServiceException(string message, HttpResponseMessage response = null) : base(message)
            {
            }
        }
    }
}
