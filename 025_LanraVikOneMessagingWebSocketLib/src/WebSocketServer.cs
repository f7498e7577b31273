/*
 * Accepts TCP connections for registered IWebSocketListener endpoints and routes each accepted
 * WebSocket to the listener owning its URL. AddListener must run before Start, which resolves each
 * endpoint to an address and port, opens one TcpListener per distinct pair and runs a blocking
 * accept loop per TcpListener on its own thread. Each accepted client gets a dedicated thread in
 * ProcessWebSocket that finds its endpoint context, lets the listener accept or refuse it, then
 * reads messages until a close frame or error. Open sockets are tracked under a lock so Stop can
 * close them all, and CloseWebSocket notifies the listener and untracks the socket.
 */
using System.Net;
using System.Net.Sockets;

namespace LanraVik.One.Messaging.WebSocketLib
{
    /// <summary>
    /// Listens for socket connections using a provided websocket endpoint and port.
    /// Websocket connections are handled by the IWebSocketListener interface provided 
    /// in the library.
    /// </summary>
    public class WebSocketServer
    {
        /// <summary>
        /// Used for the server's own log lines and also passed into every accepted WebSocket.
        /// </summary>
        private Torvabex.Client.Common.Logging.IClientMessageLog Logger;

        /// <summary>
        /// Holds one TcpListener per distinct local address and port; it is null until Start builds
        /// it, and null again after Stop.
        /// </summary>
        private List<TcpListener>? _listeners;
        /// <summary>
        /// Written by Start and Stop on the caller's thread and read by every accept loop thread,
        /// so volatile keeps those threads from acting on a stale value.
        /// </summary>
        private volatile bool _isRunning;
        public bool IsRunning
        {
            get => _isRunning;
            private set => _isRunning = value;
        }

        /// <summary>
        /// Guards _processingThreads and _webSocketConnections so both change together when
        /// connection threads and Stop touch them concurrently.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Each event starts with an empty handler, so raising it needs no null check when nobody
        /// has subscribed.
        /// </summary>
        public event EventHandler<EventArgs> OnListening = (sender, e) => { };
        public event EventHandler<EventArgs> OnStopped = (sender, e) => { };
        public event EventHandler<WebSocketEventArgs> OnWebSocketConnect = (sender, e) => { };
        public event EventHandler<WebSocketDataEventArgs> OnWebSocketData = (sender, e) => { };
        public event EventHandler<WebSocketEventArgs> OnWebSocketClosed = (sender, e) => { };

        private List<IWebSocketListener> _socketListeners = new List<IWebSocketListener>();
        private Dictionary<string, IWSEndpointContext> _endpointContexts = new Dictionary<string, IWSEndpointContext>();
        /// <summary>
        /// Maps each accepted socket to the thread that reads it; filled in AddConnection and
        /// emptied in RemoveConnection.
        /// </summary>
        private Dictionary<WebSocket, WebSocketContextHelper> _processingThreads = new Dictionary<WebSocket, WebSocketContextHelper>();
        private List<WebSocket> _webSocketConnections = new();

        public WebSocketServer(Torvabex.Client.Common.Logging.IClientMessageLog logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// This is the same list AddListener appends to, exposed read-only, not a copy.
        /// </summary>
        public IReadOnlyList<IWebSocketListener> Listeners => _socketListeners;

        /// <summary>
        /// Adds an IWebSocketListener to the server. An IWebSocketListener can listen
        /// to multiple endpoints with different addressing or ports in one listener.
        /// </summary>
        /// <param name="listener">The web socket listener</param>
        /// <exception cref="Exception">Multiple Listeners registered to the same endpoint.</exception>
        public void AddListener(IWebSocketListener listener)
        {
            // Start builds its TcpListeners from _endpointContexts only once, so an endpoint added
            // while running would never be listened on; it is refused instead.
            if (IsRunning)
            {
                throw new Exception("Cannot add endpoints while the server is running.");
            }

            if (listener == null || listener.Endpoints == null)
            {
                throw new ArgumentNullException("listeners and listener endpoints cannot be null");
            }

            // Each endpoint URI must be new across all listeners; on a repeat the throw leaves the
            // ForEach, so the _socketListeners.Add below is skipped.
            listener.Endpoints.ForEach(endpoint =>
            {
                if (_endpointContexts.ContainsKey(endpoint.UriEndpoint))
                {
                    throw new Exception($"WebSocketServer::AddListener - There is already a listener for the relative uri '{endpoint.UriEndpoint}'");
                }

                _endpointContexts.Add(endpoint.UriEndpoint, new WSEndpointContext { Endpoint = endpoint, Listener = listener });
            });

            _socketListeners.Add(listener);
        }

        /// <summary>
        /// Starts the WebSocket Server, all endpoints and all listeners.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception">Invalid configuration, such as hostname not being resolvable, etc.</exception>
        public void Start()
        {
            // A second Start while running returns without binding the ports again.
            if (IsRunning)
            {
                return;
            }

            if(_socketListeners.Count < 1)
            {
                throw new Exception("No listener endpoints were found.");
            }

            IsRunning = true;

            _listeners = new List<TcpListener>();
            foreach(var keyValue in _endpointContexts)
            {
                var endpoint = keyValue.Value.Endpoint;
                try
                {
                    var uri = new Uri(endpoint.UriEndpoint);
                    var ipAddress = endpoint.ToIPAddress();

                    var localEndpoint = new IPEndPoint(ipAddress, uri.Port);
                    if (!_listeners.Exists(l => l.LocalEndpoint.Equals(localEndpoint)))
                    {
                        _listeners.Add(new TcpListener(localEndpoint));
                    }
                }
                catch(Exception ex)
                {
                    // Failures from Uri parsing or from ToIPAddress are rethrown with the endpoint
                    // in the message and the original as the inner exception.
                    throw new Exception($"Cannot add endpoint '{endpoint.UriEndpoint}'. The hostname could not be resolved.", ex);
                }
            }

            // The log lines and the OnListening event below run only once every TcpListener has
            // started without throwing.
            StartListeningThreads();
            foreach (var keyValue in _endpointContexts)
            {
                string message = "WebSocketServer is listening to end point: '" + keyValue.Key + "'";
                if (keyValue.Value.Endpoint.IsEncrypted)
                {
                    message += " (The endpoint is encrypted)";
                }

                Logger.LogInfo(this, message);
            }

            OnListening(this, new EventArgs());
        }

        /// <summary>
        /// All TcpListeners are started before any accept thread runs, so a port already in use
        /// throws out of Start before any connection can be accepted.
        /// </summary>
        private void StartListeningThreads()
        {
            var threads = new List<Thread>();

            // Try to start the listeners.
            _listeners.ForEach(listener =>
            {
                try
                {
                    listener.Start();
                    // The lambda captures this iteration's listener, so each thread loops on its
                    // own TcpListener.
                    threads.Add(new Thread(() => Run(listener)));
                }catch(Exception) {
                    throw new Exception($"Could not start listening on endpoint '{listener.LocalEndpoint}'. The port may already be in use.");
                }
            });
            
            // Start the threads
            threads.ForEach(thread =>
            {
                thread.Start();
            });
        }

        /// <summary>
        /// Accept loop for one TcpListener, run on its own thread until IsRunning is cleared or the
        /// listening socket is no longer bound.
        /// </summary>
        private void Run(TcpListener listener)
        {
            try
            {
                while (IsRunning && listener.Server.IsBound)
                {
                    try
                    {
                        // Blocks until a client connects; when Stop stops the listener this call
                        // throws, and then either the loop re-checks IsRunning, which Stop has
                        // already cleared, or the outer catch ends the thread.
                        var client = listener.AcceptTcpClient();
                        string remoteEndpoint = client.Client.RemoteEndPoint.ToString();

                        Logger.LogInfo(this, "Connection accepted from remote end point: '" + remoteEndpoint + "'");
                        // Each connection gets its own thread, so the blocking reads in
                        // ProcessWebSocket never hold up this accept loop.
                        var thread = new Thread(() => ProcessWebSocket(new WebSocket(client, Logger)));
                        thread.Start();
                    }
                    catch (HttpListenerException ex)
                    {
                        Logger.LogError(this, $"TCPListener thread could not start.", ex);
                    }
                    catch(SocketException)
                    {

                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception not caught inside the loop ends this listener's accept thread for
                // good, leaving only this log line.
                Logger.LogError(this, $"TCPListener thread could not start.", ex);
            }
        }

        /// <summary>
        /// Stops listening for all new connections.
        /// </summary>
        public void Stop()
        {
            // Cleared first so the accept loops stop as soon as their blocked AcceptTcpClient
            // calls fail.
            IsRunning = false;

            _listeners?.ForEach(listener => listener.Stop());
            _listeners?.Clear();
            // Nulling the list lets a later Start build a fresh set; registered listeners and
            // _endpointContexts are kept, so a restart listens on the same endpoints.
            _listeners = null;

            // Active connections are closed only after the listeners have stopped accepting.
            CloseAll();

            OnStopped(this, new EventArgs());
        }

        /// <summary>
        /// Closes an existing web sockets connection immediately.
        /// </summary>
        /// <param name="socket">The web socket.</param>
        public async void CloseWebSocket(WebSocket socket)
        {
            // attempt to close and remove the connection.
            try
            {
                // The close is sent only while connected, so a socket the peer already dropped is
                // just reported and untracked.
                if(socket.IsConnected)
                {
                    // Because this method is async void, callers such as ProcessWebSocket go on
                    // without waiting for the close or seeing its errors.
                    await socket.CloseAsync();
                }

                // The listener to notify is found by exact string match in _endpointContexts, so
                // this name has to match the registered UriEndpoint key.
                string endpoint = GetEndpointName(socket);

                // An unmatched name, including 'unknown', leaves context null, and no listener is
                // told of the close.
                _endpointContexts.TryGetValue(endpoint, out var context);
                if(context != null)
                {
                    context.Listener.OnWebSocketClosed(this, context.Endpoint, socket);
                }
            }
            catch(Exception) { }

            // Runs even if the close or the listener callback threw; removing a socket that was
            // never added, such as a refused one, changes nothing.
            RemoveConnection(socket);
        }

        private string GetEndpointName(WebSocket socket)
        {
            if (!string.IsNullOrEmpty(socket.UrlEndpoint))
            {
                return socket.UrlEndpoint;
            }

            if (socket.Client?.Client?.LocalEndPoint != null)
            {
                return $"http://localhost:{((IPEndPoint)socket.Client.Client.LocalEndPoint).Port}{socket.RelativeEndpoint}";
            }

            return "unknown";
        }

        private void ProcessWebSocket(WebSocket webSocket) 
        {
            // Stays null if the socket's UrlEndpoint matches no registered endpoint; the read loop
            // then raises only the server-level event.
            IWSEndpointContext? context = null;

            try
            {
                try
                {
                    webSocket.AcceptSocketConnection();

                    // Matched by exact string against the registered UriEndpoint keys, using the
                    // URL the socket holds after AcceptSocketConnection returns.
                    _endpointContexts.TryGetValue(webSocket.UrlEndpoint, out context);
                    webSocket.SetEndpoint(context.Endpoint);

                    // process the connection events
                    var connectArgs = new WebSocketEventArgs { Socket = webSocket, EndpointContext = context };
                    // The server-wide event fires before the listener can refuse, so its
                    // subscribers also see connections that are closed right after.
                    OnWebSocketConnect(this, connectArgs);
                    // A listener returning false closes the socket before AddConnection, so
                    // refused sockets are never tracked or read.
                    if (context != null && !context.Listener.OnWebSocketConnect(this, context.Endpoint, webSocket))
                    {
                        Logger.LogInfo(this, $"Connection refused from endpoint listener '{webSocket.RelativeEndpoint}'. Connection will close.");
                        CloseWebSocket(webSocket);
                        return;
                    }

                    // Start accepting data
                    AddConnection(webSocket, Thread.CurrentThread);

                } catch (Exception ex)
                {
                    // A failed handshake or lookup is logged and the socket closed here; it never
                    // enters the read loop.
                    Logger.LogError(this, $"Exception caught accepting connection for endpoint '{webSocket.UrlEndpoint}'.", ex);
                    CloseWebSocket(webSocket);
                    return;
                }
                

                try
                {
                    // Reads one message per pass until the socket reports disconnected, a close
                    // frame arrives, or a read throws.
                    while (webSocket.IsConnected)
                    {
                        using (var ms = new MemoryStream())
                        {
                            // Read the next message
                            var msg = webSocket.ReadNextMessage();

                            // respond accordingly
                            if(msg.OpCode == OpCode.ConnectionClose)
                            {
                                // On a close frame the listener is told inside CloseWebSocket.
                                CloseWebSocket(webSocket);
                                // Leaves the loop at once rather than re-checking IsConnected,
                                // since CloseWebSocket runs asynchronously and may not have closed
                                // the socket yet.
                                break;
                            }

                            // Process other message types and notify the callbacks 
                            OnWebSocketData(this, new WebSocketDataEventArgs { Message = msg });
                            // Every frame other than a close, ping and pong included, goes to the
                            // server event first and then to the matched listener.
                            if(context != null)
                            {
                                context.Listener.OnWebSocketData(this, msg);
                            }
                        }
                    }
                } catch (Exception ex)
                {
                    // Only socket errors other than a reset are logged; a peer reset
                    // (ConnectionReset) counts as a normal disconnect, and any exception without
                    // an inner SocketException closes the socket with no log line.
                    if(ex.InnerException is SocketException && 
                        ((SocketException)ex.InnerException).SocketErrorCode != SocketError.ConnectionReset)
                    {
                        Logger.LogWarning(this, $"Exception caught processing endpoint '{webSocket.UrlEndpoint}'. This may be expected if the socket disconnected.", ex);
                    }



                    // Closes and untracks the socket after every read failure, whether logged or
                    // not.
                    CloseWebSocket(webSocket);
                }
            } catch(Exception ex) { }
        }

        /// <summary>
        /// Records the socket with its reading thread in both collections under _lock;
        /// Dictionary.Add throws if the same socket is added twice.
        /// </summary>
        private void AddConnection(WebSocket socket, Thread processingThread)
        {
            lock (_lock) // thread safe first:
            {
                _processingThreads.Add(socket, new WebSocketContextHelper() { ThreadProc = processingThread, SocketClient = socket });
                _webSocketConnections.Add(socket);
            }
        }

        /// <summary>
        /// Removing from both collections under one lock keeps them in step.
        /// </summary>
        private void RemoveConnection(WebSocket socket)
        {
            lock (_lock) // thread safe first:
            {
                _processingThreads.Remove(socket);
                _webSocketConnections.Remove(socket);
            }
        }

        /// <summary>
        /// Calls Close on each tracked connection while holding _lock but removes none; entries
        /// leave only through RemoveConnection.
        /// </summary>
        private void CloseAll()
        {
            lock (_lock) // thread safe first:
            {
                _webSocketConnections?.ForEach(connection => { connection.Close(); });
            }
        }

        static System.Text.UTF8Encoding encooding = new System.Text.UTF8Encoding();
    }
}
