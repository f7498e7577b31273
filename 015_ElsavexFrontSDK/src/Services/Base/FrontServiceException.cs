/*
 * Exception raised by FrontService when reading a response body fails for a reason other than a
 * failed envelope. Besides the message and inner exception, the four-argument constructor keeps
 * the response, its raw body text, status code and reason phrase. The class is internal, and the
 * services wrap it as the inner exception of their own exception types.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Elsavex.Front.SDK.Services.Base
{
    class FrontServiceException : Exception
    {
        public FrontServiceException()
        {
        }

        public FrontServiceException(string message) : base(message)
        {
        }

        public FrontServiceException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public FrontServiceException(string message, HttpResponseMessage response = null, string responseString = null, Exception innerException = null) : base(message, innerException)
        {
            Response = response;
            ResponseString = responseString;
            StatusCode = response.StatusCode;
            ReasonPhrase = response.ReasonPhrase;
        }

        /// <summary>
        /// Set only by the four-argument constructor; the other constructors leave it at 0.
        /// </summary>
        public HttpStatusCode StatusCode { get; }
        public string ReasonPhrase { get; }
        public HttpResponseMessage Response { get; }
        public string ResponseString { get; }
    }
}
