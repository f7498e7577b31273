using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace LanraVik.One.Messaging.WebSocketLibDotNet
{
    /// <summary>
    /// WebSocketServer class for handling web socket activity with multiple clients. This class utilizes a listening thread
    /// to accept and manage multiple socket client connections with the HttpListener.
    /// <br></br>
    /// Multiple endpoints can be setup as listening locations for socket connects. For example: ws://127.0.0.1/orders or https://somewebsite.example/orders. 
    /// Each end point will have its own events for connecting, data and closing. Multiple end points can share the same IWebSocketListener response 
    /// listener handler or each endpoint can have its own listener <seealso cref="IWebSocketListener"/>
    /// <br></br>
    /// <b>Example: Web Socket Server: </b> 
    /// <code>
    /// <br>
    /// 
    ///     class MyWebSocketListener : IWebSocketListener
    ///     {                  
    ///         public List<WSEndpoint> Endpoints { get; set; }
    ///         
    ///         public MyWebSocketListener()
    ///         {
    ///             //Define a list of end points
    ///             this.Endpoints = new List<WSEndpoint>(){
    ///               new WSEndpoint("/demosocket"){                                           
    ///                   Port = 8080,         
    ///                   IsEncrypted = true  // Flags this end point as an encrypted web socket
    ///               }                                  
    ///           };
    ///         }
    /// 
    ///         // When  the server accepts a new web socket request on any of its connected end points,
    ///         // the socket connect event gets called here.
    ///         public bool OnWebSocketConnect(WebSocketServer server, 
    ///            WSEndpoint endpoint, HttpListenerRequest originalRequest, WebSocketContext context)
    ///         {
    ///             //Parse URL parameters and accept the return true or false
    ///             return true;
    ///         }
    /// 
    ///         // When  the server receives new data on any of its connected end points,
    ///         // the on web socket data event gets called here.           
    ///         public void OnWebSocketData(WebSocketServer webSocketServer, 
    ///           WSEndpoint endpoint, WebSocketContext webSocketContext, WebSocketReceiveResult result, byte[] array)
    ///         {
    ///             // Process message array
    ///             // Client messages must be sent with WebSocketServer.SendStringAsync(...) or SendDataAsync(...)
    ///                               
    ///             if (result.MessageType == WebSocketMessageType.Text)
    ///             {
    ///                 //The client sent a text message
    ///             }
    ///             else if (result.MessageType == WebSocketMessageType.Binary)
    ///             {
    ///                 //The client sent a binary message
    ///             }
    ///             
    ///             //if the client sent "OnlyOnce" respond and shutdown
    ///             byte[] bytes = Encoding.UTF8.GetBytes("OK");
    ///             webSocketServer.SendDataAsync(webSocketContext, bytes, () =>
    ///             {
    ///                 //Close the socket
    ///                 webSocketServer.CloseWebSocket(webSocketContext, WebSocketCloseStatus.NormalClosure);
    ///             }, (ex) =>
    ///             {
    ///                 //Close the socket
    ///                 webSocketServer.CloseWebSocket(webSocketContext, WebSocketCloseStatus.NormalClosure);
    ///               
    ///             });               
    ///         }
    /// 
    ///         // When a client disconnects from the server, or the web socket data event sent "close status",
    ///         // the on web socket closed event gets called here.
    ///         public void OnWebSocketClosed(WebSocketServer server, 
    ///            WSEndpoint endpoint, WebSocketContext context)
    ///         {
    ///             // Handle the web socket closed
    ///         }
    ///     }
    /// 
    ///     class Program
    ///     {
    ///         static void Main(string[] args)
    ///         {
    ///             const string globalListener = "https://localhost:8080/demosocket";
    ///         
    ///             MyWebSocketListener listener = new MyWebSocketListener();           
    ///             WebSocketServer server = new WebSocketServer();
    ///
    ///             server.OnListening += (s, args) =>
    ///             {
    ///                 //On listening : the server is now listening for socket connections
    ///             };
    ///
    ///             server.OnWebSocketConnect += (s, args) =>
    ///             {
    ///                 // A new connection was made... transport information for the client in args.Context
    ///             };
    ///
    ///             server.OnWebSocketData += (s, args) =>
    ///             {
    ///                 // The client sent data
    ///                 // Client messages must be sent with WebSocketServer.SendStringAsync(...) or SendDataAsync(...)
    ///             };
    ///
    ///             server.OnWebSocketClosed += (s, args) =>
    ///             {
    ///                 // The client has disconnected
    ///             };
    ///         
    ///             //Log messages for debugging - not a required event handler
    ///             server.LogMessage += (s, msg) =>
    ///             {
    ///                 //Write the message to the console window
    ///                 Console.WriteLine(msg);
    ///             };
    ///         
    ///             //Add listeners with BaseURI path and event handler              
    ///             server.AddListener("https://localhost:8080", listener);
    ///         
    ///             // Start the web socket listener with global URL path
    ///             server.Start(globalListener);   //can also specify globalListener URI (adding parameter) and still have endpoints
    ///
    ///             //Wait to close
    ///             Console.WriteLine("Websocket server listening at " + globalListener);
    ///             Console.WriteLine("");
    ///             Console.WriteLine("Press any key to close the program.");
    ///             Console.ReadKey();
    ///         
    ///             //Shutdown the server
    ///             server.Stop();
    ///         }      
    ///     }
    /// 
    /// </br>
    /// </code>
    /// </summary>
    public class WebSocketServer
    {
        /// <summary>
        /// IsRunning volatile flag to indicate if the server is running
        /// </summary>
        public bool IsRunning { get => _isRunning; private set => _isRunning = value; }
        private volatile bool _isRunning = false;

        /// <summary>
        /// Gets a readonly list of configured websocket listeners on the server
        /// </summary>
        public IReadOnlyList<IWebSocketListener> Listeners => _socketListeners;

        public event EventHandler<EventArgs> OnListening = (e, args) => { /* default handler is set to do nothing here */ };
        public event EventHandler<EventArgs> OnStopped = (e, args) => { /* default handler is set to do nothing here */ };
        public event EventHandler<WebSocketEventArgs> OnWebSocketConnect = (e, args) => { /* default handler is set to do nothing here */ };
        public event EventHandler<WebSocketDataEventArgs> OnWebSocketData = (e, args) => { /* default handler is set to do nothing here */ };
        public event EventHandler<WebSocketEventArgs> OnWebSocketClosed = (e, args) => { /* default handler is set to do nothing here */ };
        public event EventHandler<WebSocketServerExceptionArgs> OnWebSocketServerException = (e, args) => { /* default handler is set to do nothing here */ };
        public event EventHandler<string> LogMessage = (e, args) => { /* default handler is set to do nothing here */  };

        public WebSocketServer()
        {
        }

        private object _lock = new object();
        private List<IWebSocketListener> _socketListeners = new List<IWebSocketListener>();
        private Dictionary<string, IWSEndpointContext> _endpointContexts = new Dictionary<string, IWSEndpointContext>(); //<<uri><listener><endpoint>
        private Dictionary<WebSocketContext, WebSocketContextHelper> _processingThreads = new Dictionary<WebSocketContext, WebSocketContextHelper>();
        private List<WebSocketContext> _contexts = new List<WebSocketContext>();
        private Thread _clientThread;
        private HttpListener _listener;
        private static System.Text.UTF8Encoding encooding = new System.Text.UTF8Encoding();


        /// <summary>
        /// To add a listener, we need a base URL e.g. https://localhost:8080 and an IWebSocketListener which contains IWSEndpoint's.
        /// The 'port' is optional and if you specify it, this will be in addition to the base URL given like <i> https://localhost:8080:8080/ws </i>. 
        /// However, in this case base Url's such as http://localhost/, ws:www.com/ws, wss://...#port are also valid.
        /// We can add multiple listeners to the web socket server.
        /// </summary>
        /// <param name="baseURI">Base URI for all WSEndpoints in the listnener. Relative Uri's will be appended to this base URI</param>
        /// <param name="listener">IWebSocketListener interface, which also has the event handlers for a IWSEndpoints.</param>
        public void AddListener(string baseURI, IWebSocketListener listener)
        {
            if (IsRunning)
            {
                throw new Exception("Cannot add endpoints while the server is running.");
            }

            if (listener == null || listener.Endpoints == null)
            {
                throw new ArgumentNullException($"listeners and listener endpoints cannot be null");
            }

            if (baseURI.LastIndexOf('/') == baseURI.Length - 1)
            {
                baseURI = baseURI.Remove(baseURI.Length - 1);
            }

            listener.Endpoints.ForEach(endpoint =>
            {
                string relativeUri;
                if (endpoint.RelativeURIEndpoint.LastIndexOf('/') != endpoint.RelativeURIEndpoint.Length - 1)
                {
                    relativeUri = endpoint.RelativeURIEndpoint + '/';
                }
                else
                {
                    relativeUri = endpoint.RelativeURIEndpoint;
                }

                string uri;
                if (endpoint.Port > 0)
                {
                    uri = String.Format("{0}:{1}/{2}", baseURI, endpoint.Port, relativeUri);
                }
                else
                {
                    uri = baseURI + '/' + relativeUri;
                }

                _endpointContexts.Add(uri, new WSEndpointContext() { Endpoint = endpoint, Listener = listener });
            });

            _socketListeners.Add(listener);
        }

        /// <summary>
        /// After adding the listeners, we can start listening to the specified URLs
        /// specified by the AddListener calls.
        /// </summary>
        public void Start(string globalListenerURL = null)
        {
            if (IsRunning)
            {
                return;
            }

            if (_socketListeners.Count < 1 && String.IsNullOrEmpty(globalListenerURL))
            {
                throw new Exception("No listener endpoints were found.");
            }

            IsRunning = true;
            _listener = new HttpListener();
            foreach (KeyValuePair<string, IWSEndpointContext> kvp in this._endpointContexts)
            {
                _listener.Prefixes.Add(kvp.Key);
            }

            if (globalListenerURL != null)
            {
                _listener.Prefixes.Add(globalListenerURL);
            }

            _listener.Start();
            StartListeningThread();

            //Log the endpoints were added
            foreach (KeyValuePair<string, IWSEndpointContext> endPointURL in _endpointContexts)
            {
                string msg = "WebSocketServer is listening to end point: '" + endPointURL.Key + "'";
                if(endPointURL.Value.Endpoint.IsEncrypted)
                {
                    msg += " (The endpoint is encrypted)";
                }
                LogMessage(this, msg);
            }

            if(globalListenerURL != null)
            {
                LogMessage(this, "WebSocketServer is listening to end point: '" + globalListenerURL + "'");
            }

            OnListening(this, new EventArgs());
        }

        /// <summary>
        /// Helps to start the asynchronous listening.
        /// </summary>
        private void StartListeningThread()
        {        
            _clientThread = new Thread(async () =>
            {              
                while (IsRunning)
                {                                
                    try
                    {
                        // On accepting the client, pass the connection to
                        // the defined endpoint by ProcessWebSocket....
                        HttpListenerContext context = await _listener.GetContextAsync();
                        if (context == null)
                        {
                            //somewhere out there is an exception. possibly a close when a thread is listening to context.
                            this.Stop();
                            break;
                        }

                        // Remote endpoint address of the incoming connection                         
                        string remoteAddress = context.Request.RemoteEndPoint.Address.ToString();
                        LogMessage(this, "Connection accepted from remote end point: '" + remoteAddress + "'");
                        
                        if (context.Request.IsWebSocketRequest)
                        {
                            // NOTE: creation of a new thread for each request can be an inefficient design for thread management.
                            // This thread will call ProcessWebSocket which has its sendback puller on a thread pool. Best to test
                            // and verify if it also makes sense to create a new thread here or on a threadpool.
                            new Thread(() => { ProcessWebSocket(context); }).Start();
                        }
                        else
                        {
                            // Return websocket required for web socket operation - not serving http requests 
                            // The thread is just a receiver. Return 400 request or response
                            // note: this is also where an http server could provide its response.
                            context.Response.StatusCode = 400;
                            context.Response.Close();
                        }
                    }
                    catch (HttpListenerException httpEx)
                    {                      
                        OnWebSocketServerException(this, new WebSocketServerExceptionArgs() { Context = null, Exception = httpEx });
                    }
                }
                
                OnStopped(this, new EventArgs());
            });           
            _clientThread.Start();
        } //end

        /// <summary>
        /// To stop the web socket server, call this method to stop the thread containing
        /// the listener class etc..
        /// </summary>
        public void Stop()
        {            
            IsRunning = false;
            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
            }

            CloseAll();
        } //end

        /// <summary>
        /// Sends a text message to the client of the given web socket context.
        /// </summary>
        /// <param name="context">The web socket context of the client.</param>
        /// <param name="data">The data string message to send.</param>
        public async Task SendStringAsync(WebSocketContext context, string data,
            Action OnSuccess = null, Action<Exception> OnError = null)
        {
            try
            {
                WebSocketContextHelper webSocketContext = null;
                lock (_lock)
                {
                    this._processingThreads.TryGetValue(context, out webSocketContext);
                }
                if (webSocketContext != null)
                {                    
                    await webSocketContext.SocketClient?.SendStringAsync(data, OnSuccess, OnError);
                }
            }
            catch (Exception ex)
            {
                OnWebSocketServerException(this, new WebSocketServerExceptionArgs() { Context = context, Exception = ex });                
                this.RemoveConnection(context);
                this.CloseWebSocket(context, WebSocketCloseStatus.InternalServerError);
            }
        } //end      

        /// <summary>
        /// Sends binary data to the client of the given web socket context.
        /// </summary>
        /// <param name="context">The web socket context, not sent to all clients</param>
        /// <param name="buffer">The byte array data containing the message to send.</param>
        public async Task SendDataAsync(WebSocketContext context, byte[] buffer,
            Action OnSuccess = null, Action<Exception> OnError = null)
        {
            try
            {
                WebSocketContextHelper webSocketContext = null;
                lock (_lock)
                {
                    this._processingThreads.TryGetValue(context, out webSocketContext);
                }
                if (webSocketContext != null)
                {                
                    await webSocketContext.SocketClient?.SendDataAsync(buffer, OnSuccess, OnError);
                }                                    
            }
            catch (Exception ex)
            {
                OnWebSocketServerException(this, new WebSocketServerExceptionArgs() { Context = context, Exception = ex });                
                this.CloseWebSocket(context, WebSocketCloseStatus.InternalServerError);                
            }
        } // end       

        /// <summary>
        /// Closes a web socket based on given web socket context. This gives the socket a socket close status.
        /// </summary>
        /// <param name="context">Websocket context</param>
        /// <param name="status">WebSocketCloseStatus enum value</param>
        public async void CloseWebSocket(WebSocketContext context, WebSocketCloseStatus status)
        {
            try
            {
                if (context.WebSocket.State == WebSocketState.Open || context.WebSocket.State == WebSocketState.CloseReceived)
                {
                    await context.WebSocket.CloseAsync(status, "", CancellationToken.None);                    
                }
                else if (context.WebSocket.State == WebSocketState.Aborted)
                {
                    WebSocketContextHelper webSocketContext = null;
                    lock (_lock)
                    {
                        this._processingThreads.TryGetValue(context, out webSocketContext);
                    }

                    string uri = context.RequestUri.GetLeftPart(UriPartial.Path);
                    if (uri.LastIndexOf('/') != uri.Length - 1)
                    {
                        uri = uri + '/';
                    }
                    if (this._endpointContexts.TryGetValue(uri, out IWSEndpointContext headUp))
                    {
                        headUp.Listener.OnWebSocketClosed(this, headUp.Endpoint, context);
                    }
                }
            }
            catch(Exception)
            {
            }
            finally
            {
                this.RemoveConnection(context);
            }            
        } //end

        //************************************************************
        //private functions
        //************************************************************

        /// <summary>
        /// Processes a web socket request by receiving data until the connection
        /// is closed.
        /// </summary>
        /// <param name="context">HttpListenerContext of the web socket request</param>
        private void ProcessWebSocket(HttpListenerContext context)
        {
            WebSocketContext webSocketContext = null;
            IWSEndpointContext endPointContext = null;
            try
            {
                try
                {
                    //Accept the web socket context
                    webSocketContext = context.AcceptWebSocketAsync(null, Timeout.InfiniteTimeSpan).Result;
                    string uri = webSocketContext.RequestUri.GetLeftPart(UriPartial.Path);
                    if (uri.LastIndexOf('/') != uri.Length - 1)
                    {
                        uri = uri + '/';
                    }
                    this._endpointContexts.TryGetValue(uri, out endPointContext);

                    //Raise server bubbleup on open. The server event says the open even has happened on that endpoint.
                    WebSocketEventArgs conin = new WebSocketEventArgs() { Context = webSocketContext, EndpointContext = endPointContext };                    
                    OnWebSocketConnect(this, conin);

                    //give the endpoint a chance to say no and break 
                    // (e.g. validating id or url parameters in request)
                    if(endPointContext != null)
                    {
                        // This is where a responder can deny the socket connection with try to say no in these cases.
                        if (!endPointContext.Listener.OnWebSocketConnect(this, endPointContext.Endpoint, context.Request, webSocketContext))
                        {
                            //Required close after refusal of web socket connect.
                            this.CloseWebSocket(webSocketContext, WebSocketCloseStatus.NormalClosure);
                            return;
                        }
                    }

                    AddConnection(webSocketContext, Thread.CurrentThread);
                }
                catch (Exception ex)
                {                    
                    OnWebSocketServerException(this, new WebSocketServerExceptionArgs() { Context = webSocketContext, Exception = ex });

                    if (webSocketContext.WebSocket.State == WebSocketState.Open)
                    {
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                    }
                    return;
                }

                // Process the web socket data,
                using (WebSocket webSocket = webSocketContext.WebSocket)
                {
                    try
                    {
                        byte[] readBuffer;                                      
                        if (endPointContext != null && endPointContext.Endpoint.MaxBufferSize > 0)
                            readBuffer = new byte[endPointContext.Endpoint.MaxBufferSize];
                        else
                            readBuffer = new byte[61440];
                        ArraySegment<byte> buffer = new ArraySegment<byte>(readBuffer);
                                         
                        while (webSocket.State == WebSocketState.Open)
                        {                            
                            // Get the web socket data
                            using (var memoryStream = new MemoryStream())
                            {
                                // Prepare to read chunks of information                                
                                WebSocketReceiveResult result = null;
                                byte[] msgBuffer = null;
                                // Read in 
                                do 
                                {
                                    // Receive some data from the web socket
                                    result = webSocket.ReceiveAsync(buffer, CancellationToken.None).Result;
                                    if (result.MessageType == WebSocketMessageType.Close)
                                    {
                                        break;
                                    }

                                    // Put these bytes into the output
                                    memoryStream.Write(buffer.Array, buffer.Offset, result.Count);
                                }
                                while (result.EndOfMessage == false);

                                // Closed by client or server
                                // Tell interested code we are closed and close the web socket
                                // (a close OUTPUT is returned automatically to client by CloseAsync)
                                if (result.MessageType == WebSocketMessageType.Close)
                                {
                                    if(endPointContext != null)
                                    {
                                        endPointContext.Listener.OnWebSocketClosed(this, endPointContext.Endpoint, webSocketContext);
                                    }
                                    CloseWebSocket(webSocketContext, WebSocketCloseStatus.NormalClosure);
                                }
                                else
                                {
                                    // Get ready to read the bytes of the message
                                    memoryStream.Seek(0, SeekOrigin.Begin);

                                    // Get a byte array of all data received
                                    msgBuffer = memoryStream.ToArray();

                                    // At this point we have received a full message.
                                    OnWebSocketData(this, new WebSocketDataEventArgs() { Context = webSocketContext, Data = msgBuffer, Result = result });
                                    if (endPointContext != null)
                                    {
                                        endPointContext.Listener.OnWebSocketData(this, endPointContext.Endpoint, webSocketContext, result, msgBuffer);
                                    }
                                }
                            } //end using memory stream
                        } //end while
                    }
                    catch (Exception ex)
                    {                        
                        OnWebSocketServerException(this, new WebSocketServerExceptionArgs() { Context = webSocketContext, Exception = ex });
                        CloseWebSocket(webSocketContext, WebSocketCloseStatus.NormalClosure);                                                                         
                    }
                }
            }            
            catch (Exception)
            {
            }
        } // end ProcessWebSocket

        private void AddConnection(WebSocketContext context, Thread processingThread)
        {
            lock (_lock)
            {
                this._processingThreads.Add(context, new WebSocketContextHelper()
                {
                    ThreadProc = processingThread,
                    SocketClient = new WebSocketClient(context.WebSocket),                    
                });
                this._contexts.Add(context);
            }
        } //end

        private void RemoveConnection(WebSocketContext context)
        {
            lock (_lock)
            {
                this._processingThreads.Remove(context);
                this._contexts.Remove(context);
            }
        } //end

        private void CloseAll()
        {
            lock (_lock)
            {
                _contexts.ForEach((connection) =>
                {                  
                    connection.WebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                });
            }
        } //end
    } // end class
} //end 
