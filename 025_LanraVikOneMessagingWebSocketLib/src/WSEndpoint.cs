using System.Net;

namespace LanraVik.One.Messaging.WebSocketLib
{
    public class WSEndpoint
    {
        /// <summary>
        /// The relative path used for this web socket listener. i.e., http://localhost/some_relative_uri
        /// </summary>
        public string UriEndpoint { get; set; }

        /// <summary>
        /// True if this endpoint supports WSS (Secure Web Sockets or Encrypted connections.)
        /// </summary>
        public bool IsEncrypted { get; set; }

        /// <summary>
        /// Resolves the host of UriEndpoint to one address; UriEndpoint must be an absolute URI or
        /// the Uri constructor throws before any lookup.
        /// </summary>
        public IPAddress ToIPAddress()
        {
            var uri = new Uri(UriEndpoint);
            IPAddress ipAddress = null;

            // Is the host already an IPAddress?
            try
            {
                ipAddress = IPAddress.Parse(uri.Host);
            }
            catch
            {
                // expected to fail if the host value is not an IP.
            }

            // Otherwise parse the hostname and try to resolve it.
            if (ipAddress == null)
            {
                try
                {
                    // When a name resolves to several addresses only the first is used, so the
                    // listener binds to that one address.
                    ipAddress = Dns.GetHostEntry(uri.Host)?.AddressList[0];
                }
                catch(Exception ex)
                {
                    throw new Exception($"WSEndpoint::ToIPAddress - Error parsing endpoint '{UriEndpoint}'. The hostname could not be resolved.", ex);
                }
            }

            return ipAddress;
        }
    }
}
