/*
 * Posts scan results to two endpoints, one per scan kind, with the same request type and the same
 * flow. The request goes through the shared retry policy, a non-success status throws at once, and
 * a 2xx reply must still carry a succeeded envelope. Any failure reaches the caller as
 * ScanServiceException, with the original exception inside when one was wrapped.
 */
using Elsavex.Front.SDK.Model;
using Elsavex.Front.SDK.Services.Base;
using Polly;
using Polly.Retry;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Elsavex.Front.SDK.Services
{
    public class ScanService : FrontService
    {
        public ScanService(HttpClient httpClient, AsyncRetryPolicy<HttpResponseMessage> retryPolicy = null) : base(httpClient, retryPolicy)
        {

        }

        public async Task PostDeceptorScan(PostScanRequest request)
        {
            var url = $"/api/scan/deceptorScan";

            try
            {
                // Each retry posts the same request object again as a new HTTP request.
                var httpResponse = await DefaultRetryPolicy.ExecuteAsync(() =>
                {
                    return HttpClient.PostAsJsonAsync(url, request);
                });

                // The status is final here: retried codes have used up all attempts, and 400, 401
                // and 429 came back after the first.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    throw new ScanServiceException($"{nameof(ScanService)}::{nameof(PostDeceptorScan)} - The call to '{url}' failed", httpResponse);
                }

                // Only the envelope's success flag is checked, since there is no data to return.
                await GetStandardResponse(httpResponse);
            }
            catch (ScanServiceException)
            {
                // Passes the exception from the status check through unchanged.
                throw;
            }
            catch (FrontServiceException ex)
            {
                throw new ScanServiceException($"{nameof(ScanService)}::{nameof(PostDeceptorScan)}", ex);
            }
            catch (Exception ex)
            {
                throw new ScanServiceException($"{nameof(ScanService)}::{nameof(PostDeceptorScan)}", ex);
            }
        }

        public async Task PostFileCleanUpScan(PostScanRequest request)
        {
            var url = $"/api/scan/fileCleanUpScan";

            try
            {
                var httpResponse = await DefaultRetryPolicy.ExecuteAsync(() =>
                {
                    return HttpClient.PostAsJsonAsync(url, request);
                });

                // Same check as in PostDeceptorScan; the two methods differ only in URL and in the
                // names used in messages.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    throw new ScanServiceException($"{nameof(ScanService)}::{nameof(PostFileCleanUpScan)} - The call to '{url}' failed", httpResponse);
                }

                await GetStandardResponse(httpResponse);
            }
            catch (ScanServiceException)
            {
                throw;
            }
            catch (FrontServiceException ex)
            {
                throw new ScanServiceException($"{nameof(ScanService)}::{nameof(PostFileCleanUpScan)}", ex);
            }
            catch (Exception ex)
            {
                throw new ScanServiceException($"{nameof(ScanService)}::{nameof(PostFileCleanUpScan)}", ex);
            }
        }
    }
}
