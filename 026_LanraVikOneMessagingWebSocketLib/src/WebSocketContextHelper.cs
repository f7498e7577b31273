using System.Threading;

namespace LanraVik.One.Messaging.WebSocketLibDotNet
{
    /// <summary>
    /// Per-connection bookkeeping of the server: the processing thread and the sending client.
    /// </summary>
    internal class WebSocketContextHelper
    {
        public Thread ThreadProc { get; set; }
        public WebSocketClient SocketClient { get; set; }
    }
}
