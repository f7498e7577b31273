/*
 * Exception type LicenseManager raises for licensing failures, often carrying the underlying error
 * as InnerException.
 */
using System;

namespace Agent.Licensing
{
    public class LicensingServiceException : Exception
    {
        public LicensingServiceException()
        {
        }

        public LicensingServiceException(string message)
            : base(message)
        {
        }

        public LicensingServiceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
