/*
 * Calls the licensing endpoints: checks a license from given parameters, logs in, and fetches the
 * user account. Each method sends through the shared retry policy, treats a non-success status as
 * failure, and on success unwraps the standard envelope into the returned data. Every failure,
 * whether a status code, a failed envelope, an unreadable body or a network exception after
 * retries, reaches the caller as LicenseServiceException.
 */
using Elsavex.Front.SDK.Model.Licensing;
using Elsavex.Front.SDK.Services.Base;
using Polly;
using Polly.Retry;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Elsavex.Front.SDK.Services
{
    public class LicensingService : FrontService
    {
        public LicensingService(HttpClient httpClient, AsyncRetryPolicy<HttpResponseMessage> retryPolicy = null) : base(httpClient, retryPolicy)
        {

        }

        public async Task<CheckLicenseResponse> CheckLicense(CheckLicenseParams license)
        {
            var url = $"/api/License/checklicense";

            try
            {
                // Each attempt posts the same parameters as a new request, so the headers are
                // rebuilt as well.
                var httpResponse = await DefaultRetryPolicy.ExecuteAsync(() =>
                {
                    return HttpClient.PostAsJsonAsync(url, license);
                });

                // Success still depends on the envelope: GetStandardResponse throws if Succeeded
                // is false, and the generic catch wraps that.
                if (httpResponse.IsSuccessStatusCode)
                {
                    return await GetStandardResponse<CheckLicenseResponse>(httpResponse);
                }

                // The status code goes into the message, e.g. "failed with NotFound" for a 404
                // returned after all retries.
                throw new LicenseServiceException($"{nameof(LicensingService)}::{nameof(CheckLicense)} - " +
                    $"The call to '{url}' failed with {httpResponse.StatusCode}", httpResponse);
            }
            catch (LicenseServiceException)
            {
                // Keeps the exception thrown just above from being wrapped a second time.
                throw;
            }
            catch (FrontServiceException ex)
            {
                // Same wrapping as the generic catch; the FrontServiceException, with its response
                // and raw body, becomes the inner exception.
                throw new LicenseServiceException($"{nameof(LicensingService)}::{nameof(CheckLicense)}", ex);
            }
            catch (Exception ex)
            {
                throw new LicenseServiceException($"{nameof(LicensingService)}::{nameof(CheckLicense)}", ex);
            }
        }

        public async Task<string> Login()
        {
            var url = $"/api/License/login";

            try
            {
                var httpResponse = await DefaultRetryPolicy.ExecuteAsync(() =>
                {
                    // The request has no content, only the standard headers the handler adds.
                    return HttpClient.PostAsync(url, null);
                });

                if (httpResponse.IsSuccessStatusCode)
                {
                    // Returns the envelope's data as a string; a missing data field gives null.
                    return await GetStandardResponse<string>(httpResponse);
                }

                throw new LicenseServiceException($"{nameof(LicensingService)}::{nameof(Login)} - " +
                    $"The call to '{url}' failed with {httpResponse.StatusCode}", httpResponse);
            }
            catch (LicenseServiceException)
            {
                throw;
            }
            catch (FrontServiceException ex)
            {
                throw new LicenseServiceException($"{nameof(LicensingService)}::{nameof(Login)}", ex);
            }
            catch (Exception ex)
            {
                throw new LicenseServiceException($"{nameof(LicensingService)}::{nameof(Login)}", ex);
            }
        }

        public async Task<UserAccount> GetUserAccount()
        {
            var url = $"/api/License/useraccount";

            try
            {
                var httpResponse = await DefaultRetryPolicy.ExecuteAsync(() =>
                {
                    // A GET, so each retry repeats the same read.
                    return HttpClient.GetAsync(url);
                });

                if (httpResponse.IsSuccessStatusCode)
                {
                    // The envelope's Data is deserialized into UserAccount.
                    return await GetStandardResponse<UserAccount>(httpResponse);
                }

                throw new LicenseServiceException($"{nameof(LicensingService)}::{nameof(GetUserAccount)} - " +
                    $"The call to '{url}' failed with {httpResponse.StatusCode}", httpResponse);
            }
            catch (LicenseServiceException)
            {
                throw;
            }
            catch (FrontServiceException ex)
            {
                throw new LicenseServiceException($"{nameof(LicensingService)}::{nameof(GetUserAccount)}", ex);
            }
            catch (Exception ex)
            {
                throw new LicenseServiceException($"{nameof(LicensingService)}::{nameof(GetUserAccount)}", ex);
            }
        }
    }
}
