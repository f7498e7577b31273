using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanraVik.One.Messaging.WebSocketLibDotNet
{
    /// <summary>
    /// Send side of one server connection. Sends are serialized, because a System.Net.WebSockets.WebSocket
    /// allows only one send at a time; the outcome is reported through the callbacks, and a failure is rethrown.
    /// </summary>
    public class WebSocketClient
    {
        private readonly WebSocket _socket;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public WebSocketClient(WebSocket socket)
        {
            _socket = socket;
        }

        public Task SendStringAsync(string data, Action onSuccess = null, Action<Exception> onError = null)
        {
            return SendAsync(Encoding.UTF8.GetBytes(data), WebSocketMessageType.Text, onSuccess, onError);
        }

        public Task SendDataAsync(byte[] buffer, Action onSuccess = null, Action<Exception> onError = null)
        {
            return SendAsync(buffer, WebSocketMessageType.Binary, onSuccess, onError);
        }

        private async Task SendAsync(byte[] buffer, WebSocketMessageType type, Action onSuccess, Action<Exception> onError)
        {
            await _sendLock.WaitAsync();
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(buffer), type, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
                throw;
            }
            finally
            {
                _sendLock.Release();
            }

            onSuccess?.Invoke();
        }
    }
}
