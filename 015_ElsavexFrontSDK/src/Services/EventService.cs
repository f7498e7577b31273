/*
 * Sends application events to the service with one POST per call, through the shared retry policy.
 * A non-success status, an envelope that reports failure, and any other exception all come out as
 * EventServiceException, so callers need to catch only that type.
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
    public class EventService : FrontService
    {
        public EventService(HttpClient httpClient, AsyncRetryPolicy<HttpResponseMessage> retryPolicy = null) : base(httpClient, retryPolicy)
        {

        }

        public async Task PostAppEvent(ApplicationEvent appEvent)
        {
            var url = $"/api/event/appevent";

            try
            {
                // The lambda runs once per attempt, so each retry sends a new request with the
                // same event.
                var httpResponse = await DefaultRetryPolicy.ExecuteAsync(() =>
                {
                    return HttpClient.PostAsJsonAsync(url, appEvent);
                });

                // Reached after retries run out, or at once for a status that ShouldRetry refuses
                // (400, 401, 429).
                if (!httpResponse.IsSuccessStatusCode)
                {
                    throw new EventServiceException($"{nameof(EventService)}::{nameof(PostAppEvent)} - The call to '{url}' failed", httpResponse);
                }

                // A 2xx reply whose envelope has Succeeded false still throws, and the catches
                // below wrap it.
                await GetStandardResponse(httpResponse);
            }
            catch (EventServiceException)
            {
                // Comes first so the exception thrown above is not wrapped again by the generic
                // catch.
                throw;
            }
            catch (FrontServiceException ex)
            {
                throw new EventServiceException($"{nameof(EventService)}::{nameof(PostAppEvent)}", ex);
            }
            catch (Exception ex)
            {
                throw new EventServiceException($"{nameof(EventService)}::{nameof(PostAppEvent)}", ex);
            }
        }

        public class EventServiceException : Exception
        {
            public EventServiceException()
            {
            }

            public EventServiceException(string message) : base(message)
            {
            }

            public EventServiceException(string message, Exception innerException) : base(message, innerException)
            {
            }

            /// <summary>
            /// Chosen when a response is passed; only the message goes to the base class.
            /// </summary>
            public EventServiceException(string message, HttpResponseMessage response = null) : base(message)
            {
            }
        }
    }
}
