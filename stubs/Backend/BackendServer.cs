// Stands in for the vendor's setup API, for running the add-in off Windows: the HTTP listener and its routes.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ElroRia.Backend
{
    public sealed partial class BackendServer : IDisposable
    {
        public const string RoleConfigurator = "Configurator";
        public const string RoleUser = "User";

        private static readonly JsonSerializerSettings RequestSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly BackendStore _store;
        private readonly Version _latest;
        private readonly Version _minimum;
        private Task _loop;
        private volatile bool _stopping;

        public BackendServer(int port, string dataDir, string latestVersion, string minimumSupportedVersion)
        {
            if (port <= 0 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port), "The port must be between 1 and 65535.");
            }

            _latest = ParseVersion(latestVersion)
                ?? throw new ArgumentException("Not a version: '" + latestVersion + "'.", nameof(latestVersion));
            _minimum = ParseVersion(minimumSupportedVersion)
                ?? throw new ArgumentException("Not a version: '" + minimumSupportedVersion + "'.", nameof(minimumSupportedVersion));
            if (_minimum > _latest)
            {
                throw new ArgumentException("The minimum supported version is above the latest version.", nameof(minimumSupportedVersion));
            }

            Port = port;
            LatestVersion = latestVersion.Trim();
            MinimumSupportedVersion = minimumSupportedVersion.Trim();
            _store = new BackendStore(dataDir);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int Port { get; }

        public string BaseUrl => "http://127.0.0.1:" + Port;

        public string LatestVersion { get; }

        public string MinimumSupportedVersion { get; }

        /// <summary>Sent as downloadUrl in the version policy; null by default.</summary>
        public string DownloadUrl { get; set; }

        /// <summary>Receives one line per request ("POST /api/x -> 200"); null for silence.</summary>
        public Action<string> Log { get; set; }

        /// <summary>A TCP port on 127.0.0.1 that was free a moment ago.</summary>
        public static int FindFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try
            {
                return ((IPEndPoint)probe.LocalEndpoint).Port;
            }
            finally
            {
                probe.Stop();
            }
        }

        public void Start()
        {
            if (_loop != null)
            {
                throw new InvalidOperationException("The server is already started.");
            }

            _listener.Start();
            _loop = Task.Run(AcceptLoopAsync);
        }

        public void Dispose()
        {
            _stopping = true;
            try
            {
                if (_listener.IsListening)
                {
                    _listener.Stop();
                }

                _listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }

            try
            {
                _loop?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
            }
        }

        private async Task AcceptLoopAsync()
        {
            while (!_stopping)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (_stopping)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }

                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            Reply reply;
            try
            {
                var body = string.Empty;
                if (request.HasEntityBody)
                {
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                    {
                        body = await reader.ReadToEndAsync().ConfigureAwait(false);
                    }
                }

                reply = Route(request.HttpMethod, request.Url.AbsolutePath, request, body);
            }
            catch (Exception ex)
            {
                reply = Reply.Error(500, "Internal error: " + ex.Message);
            }

            try
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply.Body));
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing to tell it.
                try { context.Response.Abort(); } catch (Exception) { }
            }

            Log?.Invoke(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + reply.Status);
        }

        private Reply Route(string method, string path, HttpListenerRequest request, string body)
        {
            path = (path ?? string.Empty).TrimEnd('/').ToLowerInvariant();
            var query = request.QueryString;
            switch (path)
            {
                case "/api/config/get": return Post(method, () => ConfigGet(Parse<ConfigRequest>(body)));
                case "/api/config/save": return Post(method, () => ConfigSave(Parse<ConfigRequest>(body)));
                case "/api/database/log-connection": return Post(method, () => LogConnection(Parse<ConnectionRequest>(body)));
                case "/api/database/recent-connections":
                    return Post(method, () => RecentConnections(Parse<ConnectionRequest>(body), ReadLimit(query["limit"], 20)));
                case "/api/access/current-role": return Post(method, () => CurrentRole(Parse<AccessRequest>(body)));
                case "/api/access/members/list": return Post(method, () => MembersList(Parse<AccessRequest>(body)));
                case "/api/access/members/upsert": return Post(method, () => MemberUpsert(Parse<AccessRequest>(body)));
                case "/api/access/members/remove": return Post(method, () => MemberRemove(Parse<AccessRequest>(body)));
                case "/api/access/history":
                    return Post(method, () => History(Parse<AccessRequest>(body), ReadLimit(query["limit"], 100)));
                case "/api/connect": return Post(method, Connect);
                case "/api/version":
                    return method == "GET" ? VersionCheck(query["clientVersion"]) : Reply.Error(405, "Use GET.");
                case "/api/contact/submit": return Post(method, () => ContactSubmit(Parse<ContactRequest>(body)));
                default: return Reply.Error(404, "No such route: " + path);
            }
        }

        private static Reply Post(string method, Func<Reply> handler)
        {
            if (method != "POST")
            {
                return Reply.Error(405, "Use POST.");
            }

            try
            {
                return handler();
            }
            catch (BadRequestException ex)
            {
                return Reply.Error(400, ex.Message);
            }
        }

        private static T Parse<T>(string body) where T : class
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                throw new BadRequestException("A JSON body is required.");
            }

            T parsed;
            try
            {
                parsed = JsonConvert.DeserializeObject<T>(body, RequestSettings);
            }
            catch (JsonException ex)
            {
                throw new BadRequestException("The body is not valid JSON: " + ex.Message);
            }

            return parsed ?? throw new BadRequestException("A JSON object is required.");
        }

        private static int ReadLimit(string text, int defaultLimit)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return defaultLimit;
            }

            if (!int.TryParse(text, out var limit) || limit < 1)
            {
                throw new BadRequestException("limit must be a whole number of at least 1.");
            }

            return Math.Min(limit, 1000);
        }

        private static string Require(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new BadRequestException(name + " is required.");
            }

            return value.Trim();
        }

        /// <summary>
        /// Parses "X.Y[.Z[.W]]" with System.Version, missing parts counted as 0 so that 1.2 equals
        /// 1.2.0. Null when the text is not a version.
        /// </summary>
        internal static Version ParseVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            text = text.Trim();
            if (text.All(char.IsDigit))
            {
                text += ".0";
            }

            if (!System.Version.TryParse(text, out var v))
            {
                return null;
            }

            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        private sealed class BadRequestException : Exception
        {
            public BadRequestException(string message) : base(message)
            {
            }
        }

        private sealed class Reply
        {
            public int Status { get; private set; }
            public object Body { get; private set; }

            public static Reply Ok(object body) => new Reply { Status = 200, Body = body };

            public static Reply Of(int status, object body) => new Reply { Status = status, Body = body };

            public static Reply Error(int status, string error) =>
                new Reply { Status = status, Body = new { success = false, error } };
        }
    }
}
