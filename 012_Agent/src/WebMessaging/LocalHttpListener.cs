/*
 * Runs a localhost-only HTTP listener under the /elsavex/ prefix on the first free port in a given
 * range. StartLocalHttp stops any earlier listener, binds one port at a time and starts a thread
 * that answers requests until the listener stops. GET on the identifier path returns an empty 200,
 * GET on regstate returns the registration snapshot as JSON, and OPTIONS returns CORS headers.
 * Stop and StartLocalHttp share one lock around the current listener field.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Web;

using Torvabex.Client.Common.Logging;
using Agent.State.Registry;

namespace Agent.WebMessaging
{
    /// <summary>
    /// Serves a small localhost HTTP endpoint under /elsavex/ that confirms the device identifier
    /// and returns the registration state snapshot.
    /// </summary>
    internal class LocalHttpListener : MessageLogSource
    {
        private HttpListener _httpLocal;
        /// <summary>
        /// Guards _httpLocal so a start and a stop cannot interleave; Monitor locks are reentrant,
        /// so StartLocalHttp can call Stop while holding it.
        /// </summary>
        private readonly object _lock = new object();

        public LocalHttpListener(IMessageLog log) : base(log) { }

        public ushort StartLocalHttp(ushort port, ushort maxPort)
        {
            lock (_lock)
            {
                // Any running listener is stopped first, so at most one listener is held in
                // _httpLocal.
                Stop();

                // Example: port 8000 and maxPort 8002 with 8000 taken; Start throws
                // HttpListenerException, port becomes 8001 and that is tried next. If every port
                // fails the method returns 0.
                while (port <= maxPort)
                {
                    try
                    {
                        _httpLocal = new HttpListener();

                        _httpLocal.Prefixes.Add($"http://localhost:{port}/elsavex/");

                        _httpLocal.Start();

                        // The loop captures this local, so it keeps using the listener it started
                        // even after Stop nulls or replaces _httpLocal.
                        var listener = _httpLocal;

                        var listenThread = new Thread(async () =>
                        {
                            // The loop ends once Stop makes IsListening false.
                            while (listener.IsListening)
                            {
                                try
                                {
                                    var context = await listener.GetContextAsync();
                                    // Requests that are not local get no response from this code.
                                    if (context.Request.IsLocal)
                                    {
                                        using (var response = context.Response)
                                        {
                                            // OPTIONS gets a 200 with permissive CORS headers so
                                            // browser pages can follow with a GET.
                                            if (context.Request.HttpMethod == "OPTIONS")
                                            {
                                                response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                                                response.AppendHeader("Access-Control-Allow-Origin", "*");
                                                response.AppendHeader("Access-Control-Allow-Headers", "*");
                                                response.StatusCode = (int)HttpStatusCode.OK;
                                            }
                                            else if (context.Request.HttpMethod == "GET")
                                            {
                                                response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                                                response.AppendHeader("Access-Control-Allow-Origin", "*");

                                                // Example: "/elsavex/regstate/" trims to
                                                // "elsavex/regstate" and becomes "regstate".
                                                var endpoint = context.Request.Url.LocalPath.Trim('/').Replace("elsavex/", "");

                                                // Compared with exact case against the identifier; a
                                                // match returns 200 with no body, which confirms the
                                                // identifier to the caller.
                                                if (endpoint == ElsavexAgentRegState.UUID)
                                                {
                                                    response.StatusCode = (int)HttpStatusCode.OK;
                                                }
                                                else if (endpoint.ToLower() == "regstate")
                                                {
                                                    // Lower-casing makes "RegState" and "regstate" both
                                                    // match.
                                                    WriteRegStateResponse(response);
                                                }
                                                else
                                                {
                                                    // Any other GET path gets 400. Methods other than
                                                    // OPTIONS and GET, including POST, fall through, and
                                                    // the response is closed without a status set here.
                                                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (HttpListenerException e)
                                {
                                    // Code 995 is passed over silently; any other native error
                                    // code is logged as a warning and the loop carries on.
                                    if (e.NativeErrorCode != 995)
                                    {
                                        LogMessage(LogMessageType.Warning,
                                            $"LocalHttpListener - unexpected listener exception! " +
                                            $"NativeErrorCode = {e.NativeErrorCode}", e);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Other failures are logged and the loop keeps serving while
                                    // the listener is still listening.
                                    LogMessage(LogMessageType.Warning, "LocalHttpListener exception!", e);
                                }
                            }
                        });

                        listenThread.Start();

                        LogMessage(LogMessageType.Info, $"LocalHttpListener is listening on port {port}.");

                        return port;
                    }
                    catch (HttpListenerException)
                    {
                        ++port;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Serializes the registration snapshot as indented UTF-8 JSON into the response body; on
        /// failure it logs and sets status 500.
        /// </summary>
        private void WriteRegStateResponse(HttpListenerResponse response)
        {
            try
            {
                var snapshot = ElsavexAgentRegState.GetSnapshot();
                var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
                var buffer = Encoding.UTF8.GetBytes(json);
                response.ContentType = "application/json";
                // The length is set before the body is written, so it matches the byte count of
                // the encoded JSON rather than the string length.
                response.ContentLength64 = buffer.Length;
                response.StatusCode = (int)HttpStatusCode.OK;
                response.OutputStream.Write(buffer, 0, buffer.Length);
            }
            catch (Exception e)
            {
                LogMessage(LogMessageType.Warning, "LocalHttpListener exception writing regstate snapshot", e);
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
        }

        /// <summary>
        /// Returns false only when stopping throws; with no listener held it does nothing and
        /// returns true.
        /// </summary>
        public bool Stop()
        {
            try
            {
                lock (_lock)
                {
                    _httpLocal?.Stop();
                    // Clearing the field makes a second Stop a no-op.
                    _httpLocal = null;
                }

                return true;
            }
            catch (Exception e)
            {
                LogMessage(LogMessageType.Warning, "LocalHttpListener::Stop() - Exception caught stopping the HttpListener.", e);

                return false;
            }
        }
    }
}
