namespace LanraVik.One.Messaging.WebSocketLibDotNet
{
    /// <summary>
    /// One listening endpoint of the server: relative URI, optional port, encryption flag and receive buffer size.
    /// </summary>
    public class WSEndpoint
    {
        public string RelativeURIEndpoint { get; set; }
        public int Port { get; set; }
        public bool IsEncrypted { get; set; }
        public int MaxBufferSize { get; set; }
    }
}
