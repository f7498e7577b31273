/*
 * The one exception type ScanService throws for every failed post, whether for a status code or
 * wrapping another exception as InnerException.
 */
using System;
using System.Net.Http;

namespace Elsavex.Front.SDK.Services
{
    public class ScanServiceException : Exception
    {
        public ScanServiceException()
        {
        }

        public ScanServiceException(string message) : base(message)
        {
        }

        public ScanServiceException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Used for status failures; only the message reaches the base constructor.
        /// </summary>
        public ScanServiceException(string message, HttpResponseMessage response = null) : base(message)
        {
        }
    }
}
