/*
 * The one exception type LicensingService throws for every failed call; when it wraps another
 * exception, the details are in InnerException.
 */
using System;
using System.Net.Http;

namespace Elsavex.Front.SDK.Services
{
    public class LicenseServiceException : Exception
    {
        public LicenseServiceException()
        {
        }

        public LicenseServiceException(string message) : base(message)
        {
        }

        public LicenseServiceException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Chosen when a service passes the failed response; only the message is passed on.
        /// </summary>
        public LicenseServiceException(string message, HttpResponseMessage response = null) : base(message)
        {
        }
    }
}
