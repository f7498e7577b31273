/*
 * Base class for the HTTP services: it holds the shared HttpClient and retry policy, builds the
 * default Polly retry policy, and turns bodies in the standard envelope into data or exceptions.
 * Each derived method sends through DefaultRetryPolicy, checks the status code itself, and calls
 * GetStandardResponse on success. GetStandardResponse throws StandardResponseException when the
 * envelope reports failure and FrontServiceException for anything else that fails while reading
 * it.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;
using Elsavex.Front.SDK.Model;
using Polly.Extensions.Http;

namespace Elsavex.Front.SDK.Services.Base
{
    public abstract class FrontService
    {
        protected FrontService(HttpClient httpClient, AsyncRetryPolicy<HttpResponseMessage> retryPolicy = null)
        {
            HttpClient = httpClient;
            // A null policy falls back to five retries.
            DefaultRetryPolicy = retryPolicy ?? CreateDefaultRetryPolicy(5);
        }

        protected HttpClient HttpClient { get; }
        protected AsyncRetryPolicy<HttpResponseMessage> DefaultRetryPolicy { get; }

        public static AsyncRetryPolicy<HttpResponseMessage> CreateDefaultRetryPolicy(int maxRetries)
        {
            // Retries network errors, 5xx and 408 responses, timeouts and cancellations, and any
            // response ShouldRetry accepts, for up to maxRetries+1 attempts. Retry n waits
            // max(2^n, 3) seconds: 3, 4, 8, 16 and 32 seconds for five retries, 63 seconds in all.
            // Once retries run out, the last response is returned or the last exception thrown.
            return HttpPolicyExtensions
                .HandleTransientHttpError()
                .Or<TaskCanceledException>()
                .Or<TimeoutException>()
                .OrResult(msg => ShouldRetry(msg))
                .WaitAndRetryAsync(maxRetries, retryAttempt => TimeSpan.FromSeconds(Math.Max(Math.Pow(2, retryAttempt), 3)));
        }

        /// <summary>
        /// Non-success codes other than 400, 401 and 429 are retried, so a 404 or 403 also goes
        /// through the whole retry sequence; those three come back at once for the caller to
        /// handle.
        /// </summary>
        protected static bool ShouldRetry(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return false;
            }

            var statusCode = response.StatusCode;

            if (statusCode == HttpStatusCode.BadRequest || statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.TooManyRequests)
            {
                return false;
            }

            return true;
        }

        protected async Task<T> GetStandardResponse<T>(HttpResponseMessage httpResponse)
        {
            string responseString = null;

            try
            {
                responseString = await httpResponse.Content.ReadAsStringAsync();
                // An empty body gives null here; that, or a failed envelope without an Error
                // object, raises NullReferenceException, which the generic catch wraps.
                var stdResp = JsonConvert.DeserializeObject<StandardResponse<T>>(responseString);

                if (!stdResp.Succeeded)
                {
                    // Carries the server's error message; the catch below passes it through
                    // unwrapped.
                    throw new StandardResponseException($"{nameof(FrontService)}::{nameof(GetStandardResponse)} - " + stdResp.Error.Message);
                }

                return stdResp.Data;
            }
            catch (StandardResponseException)
            {
                // Re-throwing expected exceptions
                throw;
            }
            catch (Exception ex)
            {
                // The raw body, if it was read, stays on the exception for diagnosis.
                throw new FrontServiceException($"{nameof(FrontService)}::{nameof(GetStandardResponse)}", httpResponse, responseString, ex);
            }
        }

        /// <summary>
        /// Same checks as the generic overload, for calls whose envelope carries no data.
        /// </summary>
        protected async Task GetStandardResponse(HttpResponseMessage httpResponse)
        {
            string responseString = null;

            try
            {
                responseString = await httpResponse.Content.ReadAsStringAsync();
                var stdResp = JsonConvert.DeserializeObject<StandardResponse>(responseString);

                if (!stdResp.Succeeded)
                {
                    throw new StandardResponseException($"{nameof(FrontService)}::{nameof(GetStandardResponse)} - " + stdResp.Error.Message);
                }
            }
            catch (StandardResponseException)
            {
                // Re-throwing expected exceptions
                throw;
            }
            catch (Exception ex)
            {
                throw new FrontServiceException($"{nameof(FrontService)}::{nameof(GetStandardResponse)}", httpResponse, responseString, ex);
            }
        }

        public static HttpContent GetJSONContent(object entity)
        {
            // A null entity serializes to the JSON text null.
            return new StringContent(JsonConvert.SerializeObject(entity), Encoding.UTF8, "application/json");
        }
    }
}
