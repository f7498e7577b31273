// Stands in for the product's cloud REST service ("Front") that 015_ElsavexFrontSDK's FrontClient calls.
// A small HTTP server on loopback only, answering the routes FrontClient uses with the envelope
// {Succeeded, Error{Message}, Data}. Channel settings come from Settings/Channels/<channel>.json,
// user settings are kept in memory per UUID, posted events and scans are kept (count and last body,
// readable by GET /stub/received/<route>), and the licence routes always refuse: no valid licence, ever.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FrontServer
{
    public class FrontStandIn
    {
        public const string ReceivedRoute = "/stub/received";
        private const string UserSettingsRoute = "/api/settings/user/";
        private const string ChannelSettingsRoute = "/api/settings/";
        private const string NoLicence = "No valid licence: this stand-in of the licence server never grants one.";

        private static readonly string[] _keptRoutes = { "/api/event/appevent", "/api/scan/deceptorScan", "/api/scan/fileCleanUpScan" };
        private static readonly string[] _licenceRoutes = { "/api/License/checklicense", "/api/License/login", "/api/License/useraccount" };
        private static readonly JsonDocumentOptions _jsonOptions = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        private readonly string _settingsDir;
        private readonly ConcurrentDictionary<string, JsonNode> _userSettings = new ConcurrentDictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, (int Count, string LastBody)> _received = new ConcurrentDictionary<string, (int, string)>(StringComparer.OrdinalIgnoreCase);
        private HttpListener _listener;

        /// <summary>
        /// settingsDir holds Channels/*.json and user-default.json; by default the Settings folder
        /// shipped beside the assembly.
        /// </summary>
        public FrontStandIn(string settingsDir = null)
        {
            _settingsDir = settingsDir ?? Path.Combine(AppContext.BaseDirectory, "Settings");
        }

        public int Port { get; private set; }
        public string BaseUrl => $"http://127.0.0.1:{Port}/";

        /// <summary>
        /// Listens on 127.0.0.1:port; port 0 picks a free one (see Port).
        /// </summary>
        public void Start(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                var chosen = port != 0 ? port : GetFreePort();
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{chosen}/");

                try
                {
                    listener.Start();
                }
                catch (HttpListenerException) when (port == 0 && attempt < 5)
                {
                    listener.Close();
                    continue;
                }

                _listener = listener;
                Port = chosen;
                Task.Run(() => AcceptLoop(listener));
                return;
            }
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
        }

        private static int GetFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;

                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }

                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                var (status, envelope) = Route(context.Request.HttpMethod, context.Request.Url.AbsolutePath, body);
                var bytes = Encoding.UTF8.GetBytes(envelope.ToJsonString());
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"FrontServer - request failed: {ex.Message}");
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            finally
            {
                context.Response.Close();
            }
        }

        private (HttpStatusCode, JsonObject) Route(string method, string path, string body)
        {
            path = path.TrimEnd('/');

            if (path.StartsWith(ReceivedRoute + "/", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                var route = path.Substring(ReceivedRoute.Length);
                var kept = _received.TryGetValue(route, out var value) ? value : (0, null);
                return Ok(new JsonObject { ["Count"] = kept.Count, ["LastBody"] = ParseOrString(kept.LastBody) });
            }

            _received.AddOrUpdate(path, _ => (1, body), (_, old) => (old.Count + 1, body));

            // The licence routes refuse whatever the method, body, headers or date.
            if (_licenceRoutes.Any(r => r.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                if (path.EndsWith("/checklicense", StringComparison.OrdinalIgnoreCase))
                {
                    return Ok(new JsonObject { ["UserLicense"] = null, ["Reason"] = "InvalidLicenseNotFound", ["Error"] = NoLicence });
                }

                return Fail(HttpStatusCode.OK, NoLicence);
            }

            if (_keptRoutes.Any(r => r.Equals(path, StringComparison.OrdinalIgnoreCase)) && method == "POST")
            {
                return Ok(null);
            }

            if (path.StartsWith(UserSettingsRoute, StringComparison.OrdinalIgnoreCase))
            {
                var uuid = path.Substring(UserSettingsRoute.Length);

                if (method == "GET")
                {
                    return Ok(_userSettings.TryGetValue(uuid, out var stored) ? stored.DeepClone() : ReadSettingsFile("user-default.json"));
                }

                if (method == "PUT")
                {
                    if (!(ParseOrString(body) is JsonObject settings))
                    {
                        return Fail(HttpStatusCode.BadRequest, "The user settings must be a JSON object.");
                    }

                    _userSettings[uuid] = settings;
                    return Ok(settings.DeepClone());
                }
            }
            else if (path.StartsWith(ChannelSettingsRoute, StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                var channel = path.Substring(ChannelSettingsRoute.Length);
                var file = Directory.EnumerateFiles(Path.Combine(_settingsDir, "Channels"), "*.json")
                    .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(channel, StringComparison.OrdinalIgnoreCase));

                if (file == null)
                {
                    return Fail(HttpStatusCode.OK, $"Unknown channel '{channel}'.");
                }

                return Ok(ReadSettingsFile(Path.Combine("Channels", Path.GetFileName(file))));
            }

            return Fail(HttpStatusCode.NotFound, $"No route {method} {path}.");
        }

        private JsonNode ReadSettingsFile(string relativePath)
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(_settingsDir, relativePath)), documentOptions: _jsonOptions);
        }

        private static JsonNode ParseOrString(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            try
            {
                return JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                return JsonValue.Create(text);
            }
        }

        private static (HttpStatusCode, JsonObject) Ok(JsonNode data)
        {
            return (HttpStatusCode.OK, new JsonObject { ["Succeeded"] = true, ["Error"] = null, ["Data"] = data });
        }

        private static (HttpStatusCode, JsonObject) Fail(HttpStatusCode status, string message)
        {
            return (status, new JsonObject { ["Succeeded"] = false, ["Error"] = new JsonObject { ["Message"] = message }, ["Data"] = null });
        }
    }
}
