using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Elsavex.Client.Common;
using Torvabex.Client.Common.Logging;

namespace Elsavex.NativeMessagingHost
{
    /// <summary>
    /// The job of this application is to relay messages back and forth between the browser extension and local websocket clients.
    /// 
    /// The listener starts a local websocket and writes its active port to the registry so clients can find and
    /// connect to it. Messages received from those clients are forwarded to the browser extension.
    /// 
    /// The browser extension sends messages to us via the stdin using the native messaging standard. Messages we wish
    /// to send back (to the browser extension) are written to the stdout.
    /// </summary>
    public class NativeMessagingApp
    {
        private const int BUFFER_SIZE = 10240;
        private ClientWebSocket _client;
        private Stream _stdOut;
        private NativeHostMessageListener _listener;
        private BlockingCollection<NativeHostMessage> _messages =
            new BlockingCollection<NativeHostMessage>();
        private LocalLogFile _log;

        public NativeMessagingApp(LocalLogFile localLogFile)
        {
            _log = localLogFile;
        }

        public void Run(string nativeClientKeyName)
        {
            try
            {
                LogLocal("NativeMessagingApp is running...");

                AppDomain.CurrentDomain.ProcessExit += (s, e) =>
                {
                    _messages.CompleteAdding();
                    _listener?.Stop();
                };

                // Start the websocket listener and the processing task.
                // Run on another thread.
                _ = Task.Run(() =>
                {
                    StartListener(nativeClientKeyName);
                    StartProcessingTask();
                });


                // Note any message written to std out must be a valid Native message type (a byte array) else Chrome will terminate the app with an exit of -1.
                _stdOut = Console.OpenStandardOutput();

                try
                {
                    using (Stream stdin = Console.OpenStandardInput())
                    {
                        byte[] buffer = new byte[BUFFER_SIZE];
                        using (BinaryReader bufferReader = new BinaryReader(stdin))
                        {
                            while (true)
                            {
                                uint length = bufferReader.ReadUInt32(); // This is blocking

                                if (length > buffer.Length)
                                    buffer = new byte[length];

                                // Have to read just the size of the payload or there's errors
                                int totalBytesRead = 0;
                                byte[] partialBuffer = new byte[BUFFER_SIZE];
                                do
                                {
                                    int bytesRead = bufferReader.Read(partialBuffer, 0, (int)Math.Min(BUFFER_SIZE, length - totalBytesRead));
                                    if (bytesRead == 0)
                                    {
                                        // The input stream was closed.
                                        break;
                                    }
                                    // Copy just the bytes that were read into the buffer
                                    Array.Copy(partialBuffer, 0, buffer, totalBytesRead, bytesRead);
                                    totalBytesRead += bytesRead;

                                } while (totalBytesRead < length);

                                if (totalBytesRead < length)
                                {
                                    break;
                                }

                                // buffer contains the Native Messaging input. Use JSON serialization to get the desired message.
                                string messageStr = Encoding.UTF8.GetString(buffer, 0, (int)length);
                                ProcessMessage(messageStr);

                            }
                        }
                    }
                    _messages.CompleteAdding();

                }
                catch (Exception e)
                {
                    LogLocal("App::Run() - " + e.ToString(), true, false);
                }
                _stdOut.Dispose();

            }
            catch (Exception ex)
            {
                LogLocal("App::Run() - Cannot start...\r\n\r\n" + ex.ToString(), true, false);
            }
        }

        /// <summary>
        /// Start the local websocket listener and open the registry to share
        /// and connection information on the websocket endpoint
        /// </summary>
        private void StartListener(string nativeClientKeyName)
        {
            LogLocal("NativeMessagingApp - Starting client listener...");
            _listener = new NativeHostMessageListener(nativeClientKeyName, _log);
            _listener.Start();
        }

        private void StartProcessingTask()
        {
            Task.Run(async () => {
                LogLocal("NativeMessagingApp - Starting processing task...");
                while (!_messages.IsCompleted)
                {
                    if (_listener?.IsReady != true)
                    {
                        // The listener isn't running yet, has no connection or has shut down.
                        Thread.Sleep(1000);
                        continue;
                    }
                    NativeHostMessage message = null;
                    try
                    {
                        message = _messages.Take();
                        switch (message.MessageType.ToLower())
                        {
                            case "wsmessage":
                                // This is a message that needs to be sent to the websocket clients.
                                await SendClientMessage(message.Payload, 2);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogLocal($"StartProcessingTask:Run - {ex}");
                    }
                }
                _listener?.Stop();
            });
        }


        private void ProcessMessage(string message)
        {
            try
            {
                var msg = JsonConvert.DeserializeObject<NativeHostMessage>(message);
                _messages.Add(msg);
            }
            catch (Exception ex)
            {
                LogLocal($"ProcessMessage: {ex}");
            }

        }

        private async Task SendClientMessage(Newtonsoft.Json.Linq.JToken message, int retryCount = 2)
        {
            try
            {
                await _listener.SendClientMessage(message);
            }
            catch (Exception e)
            {
                LogLocal($"SendClientMessage: {e}");
            }
        }

        private void LogLocal(string message, bool newLine = true, bool clearPrevious = false)
        {
            _log?.LogLocal(message, newLine, clearPrevious);
        }
    }
}
