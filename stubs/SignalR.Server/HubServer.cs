// Stand-in for the server half of ASP.NET SignalR 2 and its Owin/Katana hosting, written for the
// Calnenia Updater: SignalR's HTTP protocol (negotiate, connect, reconnect, start, send, poll, ping,
// abort) over System.Net.HttpListener, with the serverSentEvents and longPolling transports.

namespace Microsoft.AspNet.SignalR.Hosting
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.AspNet.SignalR.Hubs;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Serves SignalR hub clients over HttpListener: a background thread accepts each request and
    /// HandleRequest dispatches it on the path segment that follows "/signalr". InvokeClients
    /// serialises each outgoing call once and queues it on the target Connection objects. The one
    /// receiver attached to a connection, either an event stream or a single long poll, reads the
    /// queued messages by message-id cursor through Attach, Take and Detach. A one-second timer
    /// removes connections that have been idle for longer than DisconnectTimeout. A new hub
    /// instance is created for every call and every lifetime event. Requests are served only after
    /// Start.
    /// </summary>
    internal sealed class HubServer : IDisposable
    {
        /// <summary>
        /// Each connection buffers at most 500 messages, a fixed number here; SignalR takes this
        /// size from DefaultMessageBufferSize in its configuration.
        /// </summary>
        private const int _MaxBufferedMessages = 500;

        private static readonly Encoding _Utf8 = new UTF8Encoding(false);

        private readonly HttpListener _Listener = new HttpListener();

        private readonly Dictionary<string, HubDescriptor> _Hubs = new Dictionary<string, HubDescriptor>(StringComparer.OrdinalIgnoreCase);

        private readonly ConcurrentDictionary<string, Connection> _Connections = new ConcurrentDictionary<string, Connection>();

        private readonly JsonSerializer _Serializer = JsonSerializer.Create(new JsonSerializerSettings());

        private readonly HubConfiguration _Configuration;

        private Timer _Reaper;

        private volatile bool _Stopped;

        public HubServer(string url, HubConfiguration configuration, IEnumerable<Type> hubTypes)
        {
            _Configuration = configuration;
            _Listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            foreach (var type in hubTypes)
            {
                var name = type.GetCustomAttribute<HubNameAttribute>()?.HubName ?? type.Name;
                _Hubs[name] = new HubDescriptor(name, type);
            }
        }

        private static IConfigurationManager Config
        {
            get
            {
                return GlobalHost.Configuration;
            }
        }

        public void Start()
        {
            _Listener.Start();
            _Reaper = new Timer(x => RemoveTimedOutConnections(), null, 1000, 1000);
            new Thread(AcceptLoop) { IsBackground = true, Name = "SignalR HttpListener" }.Start();
        }

        public void Dispose()
        {
            if (_Stopped)
            {
                return;
            }

            _Stopped = true;
            _Reaper?.Dispose();
            foreach (var connection in _Connections.Values)
            {
                connection.Close();
            }

            _Connections.Clear();
            try
            {
                _Listener.Stop();
                _Listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>Queues a client invocation for one connection, or for all when connectionId is null.</summary>
        internal void InvokeClients(string connectionId, ClientHubInvocation invocation)
        {
            var context = new OutgoingContext { Invocation = invocation };
            if (GlobalHost.HubPipeline.Modules.Any(x => !x.RunBeforeOutgoing(context)))
            {
                return;
            }

            var message = new JObject
                              {
                                  ["H"] = invocation.Hub,
                                  ["M"] = invocation.Method,
                                  ["A"] = JArray.FromObject(invocation.Args, _Serializer)
                              }.ToString(Formatting.None);
            Connection connection;
            if (connectionId == null)
            {
                foreach (var target in _Connections.Values)
                {
                    target.Enqueue(message);
                }
            }
            else if (_Connections.TryGetValue(connectionId, out connection))
            {
                connection.Enqueue(message);
            }
        }

        private void AcceptLoop()
        {
            while (!_Stopped)
            {
                HttpListenerContext context;
                try
                {
                    context = _Listener.GetContext();
                }
                catch (Exception)
                {
                    if (_Stopped)
                    {
                        return;
                    }

                    continue;
                }

                Task.Run(() => HandleRequest(context));
            }
        }

        private async Task HandleRequest(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                var path = request.Url.AbsolutePath.TrimEnd('/');
                var slash = path.LastIndexOf('/');
                if (slash < 0 || !path.Substring(0, slash).EndsWith("/signalr", StringComparison.OrdinalIgnoreCase))
                {
                    Respond(context, 404, null);
                    return;
                }

                var parameters = new NameValueCollection(request.QueryString);
                if (request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(request.InputStream, _Utf8))
                    {
                        ParseForm(await reader.ReadToEndAsync(), parameters);
                    }
                }

                var transport = parameters["transport"];
                Connection connection = null;
                var token = parameters["connectionToken"];
                if (token != null)
                {
                    _Connections.TryGetValue(token, out connection);
                }

                switch (path.Substring(slash + 1).ToLowerInvariant())
                {
                    case "negotiate":
                        Negotiate(context, parameters["clientProtocol"]);
                        return;
                    case "ping":
                        Respond(context, 200, new JObject { ["Response"] = "pong" });
                        return;
                    case "start":
                        if (connection == null)
                        {
                            break;
                        }

                        Respond(context, 200, new JObject { ["Response"] = "started" });
                        return;
                    case "connect":
                        if (token == null)
                        {
                            break;
                        }

                        connection = new Connection(token, ParseHubs(parameters["connectionData"]), 0);
                        _Connections[token] = connection;
                        var connecting = Receive(context, connection, transport, 0, true);
                        RunLifetimeEvent(connection, hub => hub.OnConnected());
                        await connecting;
                        return;
                    case "reconnect":
                    case "poll":
                        long messageId;
                        long.TryParse(parameters["messageId"], out messageId);
                        var reconnect = path.EndsWith("reconnect", StringComparison.OrdinalIgnoreCase);
                        if (connection == null && reconnect && token != null)
                        {
                            // A client of an earlier server instance on this URL (restart): it keeps its id.
                            connection = _Connections.GetOrAdd(token, x => new Connection(x, ParseHubs(parameters["connectionData"]), messageId));
                        }

                        if (connection == null)
                        {
                            break;
                        }

                        var receiving = Receive(context, connection, transport, messageId, false);
                        if (reconnect)
                        {
                            RunLifetimeEvent(connection, hub => hub.OnReconnected());
                        }

                        await receiving;
                        return;
                    case "send":
                        if (connection == null)
                        {
                            break;
                        }

                        Respond(context, 200, await Invoke(connection, JObject.Parse(parameters["data"])));
                        return;
                    case "abort":
                        Respond(context, 200, null);
                        if (connection != null && _Connections.TryRemove(connection.Id, out connection))
                        {
                            connection.Close();
                            RunLifetimeEvent(connection, hub => hub.OnDisconnected(true));
                        }

                        return;
                }

                Respond(context, 404, null);
            }
            catch (Exception)
            {
                try
                {
                    context.Response.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        private void Negotiate(HttpListenerContext context, string clientProtocol)
        {
            var id = Guid.NewGuid().ToString();
            var keepAlive = Config.KeepAlive;
            Respond(
                context,
                200,
                new JObject
                    {
                        ["Url"] = context.Request.Url.AbsolutePath.Substring(0, context.Request.Url.AbsolutePath.LastIndexOf('/')),
                        ["ConnectionToken"] = id,
                        ["ConnectionId"] = id,
                        ["KeepAliveTimeout"] = keepAlive > TimeSpan.Zero ? (JToken)(keepAlive.TotalSeconds * 2) : JValue.CreateNull(),
                        ["DisconnectTimeout"] = Config.DisconnectTimeout.TotalSeconds,
                        ["ConnectionTimeout"] = Config.ConnectionTimeout.TotalSeconds,
                        ["TryWebSockets"] = false,
                        ["ProtocolVersion"] = clientProtocol ?? "1.5",
                        ["TransportConnectTimeout"] = 5.0,
                        ["LongPollDelay"] = 0.0
                    });
        }

        /// <summary>
        /// The receiving side of a connection: a server-sent events stream that stays open, or one long
        /// poll that returns when messages after messageId are queued (at once for connect and reconnect).
        /// </summary>
        private Task Receive(HttpListenerContext context, Connection connection, string transport, long messageId, bool initialize)
        {
            var receiver = new object();
            connection.Attach(receiver, messageId);
            // Any transport name other than serverSentEvents, foreverFrame included, is served as
            // long polling here.
            if (transport == "serverSentEvents")
            {
                return StreamEvents(context.Response, connection, receiver, messageId, initialize);
            }

            var immediate = initialize || context.Request.Url.AbsolutePath.EndsWith("reconnect", StringComparison.OrdinalIgnoreCase);
            return LongPoll(context.Response, connection, receiver, messageId, initialize, immediate);
        }

        private async Task StreamEvents(HttpListenerResponse response, Connection connection, object receiver, long cursor, bool initialize)
        {
            try
            {
                response.ContentType = "text/event-stream";
                response.SendChunked = true;
                response.Headers["Cache-Control"] = "no-cache";
                var stream = response.OutputStream;
                await WriteEvent(stream, "initialized");
                if (initialize)
                {
                    await WriteEvent(stream, Frame(cursor, new List<string>(), true));
                }

                while (true)
                {
                    Task signal;
                    var messages = connection.Take(receiver, ref cursor, out signal);
                    if (messages == null)
                    {
                        break;
                    }

                    if (messages.Count > 0)
                    {
                        await WriteEvent(stream, Frame(cursor, messages, false));
                        continue;
                    }

                    var keepAlive = Config.KeepAlive > TimeSpan.Zero ? Config.KeepAlive : Timeout.InfiniteTimeSpan;
                    if (!await Wait(signal, keepAlive))
                    {
                        await WriteEvent(stream, "{}");
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                connection.Detach(receiver);
                Close(response);
            }
        }

        private async Task LongPoll(HttpListenerResponse response, Connection connection, object receiver, long cursor, bool initialize, bool immediate)
        {
            try
            {
                var deadline = DateTime.UtcNow + (immediate ? TimeSpan.Zero : Config.ConnectionTimeout);
                List<string> messages;
                while (true)
                {
                    Task signal;
                    messages = connection.Take(receiver, ref cursor, out signal);
                    var wait = deadline - DateTime.UtcNow;
                    if (messages == null || messages.Count > 0 || wait <= TimeSpan.Zero)
                    {
                        break;
                    }

                    await Wait(signal, wait);
                }

                var frame = Frame(cursor, messages ?? new List<string>(), initialize);
                var body = _Utf8.GetBytes(frame);
                response.ContentType = "application/json; charset=UTF-8";
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body, 0, body.Length);
            }
            catch (Exception)
            {
            }
            finally
            {
                connection.Detach(receiver);
                Close(response);
            }
        }

        private async Task<JObject> Invoke(Connection connection, JObject request)
        {
            var result = new JObject { ["I"] = request["I"] };
            HubDescriptor hubDescriptor;
            var methodName = (string)request["M"];
            var args = request["A"] as JArray ?? new JArray();
            if (!_Hubs.TryGetValue((string)request["H"] ?? "", out hubDescriptor))
            {
                result["E"] = "'" + request["H"] + "' Hub could not be resolved.";
                return result;
            }

            var method = hubDescriptor.HubType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                                      .FirstOrDefault(
                                          x => string.Equals(x.Name, methodName, StringComparison.OrdinalIgnoreCase)
                                               && typeof(Hub).IsAssignableFrom(x.DeclaringType)
                                               && x.GetBaseDefinition().DeclaringType != typeof(Hub)
                                               && !x.IsSpecialName
                                               && x.GetParameters().Length == args.Count);
            if (method == null)
            {
                result["E"] = "'" + methodName + "' method could not be resolved.";
                return result;
            }

            var context = new IncomingContext { MethodDescriptor = new MethodDescriptor(method.Name, hubDescriptor) };
            var modules = GlobalHost.HubPipeline.Modules;
            if (modules.Any(x => !x.RunBeforeIncoming(context)))
            {
                return result;
            }

            try
            {
                var parameters = method.GetParameters();
                var values = new object[parameters.Length];
                for (var i = 0; i < parameters.Length; i++)
                {
                    values[i] = args[i].ToObject(parameters[i].ParameterType, _Serializer);
                }

                object value;
                using (var hub = CreateHub(hubDescriptor, connection.Id))
                {
                    value = method.Invoke(hub, values);
                    var task = value as Task;
                    if (task != null)
                    {
                        await task;
                        value = method.ReturnType.IsGenericType
                                    ? method.ReturnType.GetProperty("Result").GetValue(task)
                                    : null;
                    }
                }

                if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task))
                {
                    result["R"] = value == null ? JValue.CreateNull() : JToken.FromObject(value, _Serializer);
                }
            }
            catch (Exception ex)
            {
                var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                foreach (var module in modules)
                {
                    module.RunIncomingError(new ExceptionContext(error), context);
                }

                var hubException = error as HubException;
                result["E"] = hubException != null || _Configuration.EnableDetailedErrors
                                  ? error.Message
                                  : "There was an error invoking Hub method '" + hubDescriptor.Name + "." + method.Name + "'.";
                if (hubException != null)
                {
                    result["H"] = true;
                    result["D"] = hubException.ErrorData == null ? JValue.CreateNull() : JToken.FromObject(hubException.ErrorData, _Serializer);
                }
            }

            return result;
        }

        private Hub CreateHub(HubDescriptor descriptor, string connectionId)
        {
            var hub = (Hub)Activator.CreateInstance(descriptor.HubType);
            hub.Context = new HubCallerContext(connectionId, null);
            hub.Clients = new HubConnectionContext(this, descriptor.Name, connectionId);
            return hub;
        }

        private void RunLifetimeEvent(Connection connection, Func<Hub, Task> handler)
        {
            foreach (var descriptor in connection.Hubs)
            {
                Task.Run(
                    async () =>
                        {
                            using (var hub = CreateHub(descriptor, connection.Id))
                            {
                                await handler(hub);
                            }
                        });
            }
        }

        private void RemoveTimedOutConnections()
        {
            foreach (var connection in _Connections.Values.Where(x => x.IdleTime > Config.DisconnectTimeout).ToList())
            {
                Connection removed;
                if (_Connections.TryRemove(connection.Id, out removed))
                {
                    removed.Close();
                    RunLifetimeEvent(removed, hub => hub.OnDisconnected(false));
                }
            }
        }

        private List<HubDescriptor> ParseHubs(string connectionData)
        {
            var hubs = new List<HubDescriptor>();
            if (string.IsNullOrEmpty(connectionData))
            {
                return hubs;
            }

            foreach (JObject item in JArray.Parse(connectionData))
            {
                HubDescriptor descriptor;
                if (_Hubs.TryGetValue((string)item.GetValue("name", StringComparison.OrdinalIgnoreCase) ?? "", out descriptor))
                {
                    hubs.Add(descriptor);
                }
            }

            return hubs;
        }

        private static string Frame(long cursor, List<string> messages, bool initialize)
        {
            return "{\"C\":\"" + cursor + (initialize ? "\",\"S\":1" : "\"") + ",\"M\":[" + string.Join(",", messages) + "]}";
        }

        /// <summary>Waits for signal or timeout; the timer is cancelled so that none piles up.</summary>
        private static async Task<bool> Wait(Task signal, TimeSpan timeout)
        {
            using (var cancel = new CancellationTokenSource())
            {
                var signalled = await Task.WhenAny(signal, Task.Delay(timeout, cancel.Token)) == signal;
                cancel.Cancel();
                return signalled;
            }
        }

        private static async Task WriteEvent(Stream stream, string data)
        {
            var bytes = _Utf8.GetBytes("data: " + data + "\n\n");
            await stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.FlushAsync();
        }

        private static void ParseForm(string body, NameValueCollection target)
        {
            foreach (var pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var name = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
                target[name] = equals < 0 ? "" : WebUtility.UrlDecode(pair.Substring(equals + 1));
            }
        }

        private static void Respond(HttpListenerContext context, int status, JObject body)
        {
            var response = context.Response;
            var bytes = body == null ? new byte[0] : _Utf8.GetBytes(body.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=UTF-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            Close(response);
        }

        private static void Close(HttpListenerResponse response)
        {
            try
            {
                response.Close();
            }
            catch (Exception)
            {
            }
        }

        private class IncomingContext : IHubIncomingInvokerContext
        {
            public MethodDescriptor MethodDescriptor { get; set; }
        }

        private class OutgoingContext : IHubOutgoingInvokerContext
        {
            public ClientHubInvocation Invocation { get; set; }
        }

        /// <summary>
        /// One client connection: the messages not yet acknowledged by the client's messageId, and the
        /// receiver (stream or poll) that currently delivers them, if any.
        /// </summary>
        private sealed class Connection
        {
            private readonly List<KeyValuePair<long, string>> _Messages = new List<KeyValuePair<long, string>>();

            private long _LastId;

            private object _Receiver;

            private DateTime _LastSeen = DateTime.UtcNow;

            private bool _Closed;

            private TaskCompletionSource<bool> _Signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public Connection(string id, List<HubDescriptor> hubs, long lastId)
            {
                Id = id;
                Hubs = hubs;
                _LastId = lastId;
            }

            public string Id { get; private set; }

            public List<HubDescriptor> Hubs { get; private set; }

            public TimeSpan IdleTime
            {
                get
                {
                    lock (_Messages)
                    {
                        return _Receiver != null ? TimeSpan.Zero : DateTime.UtcNow - _LastSeen;
                    }
                }
            }

            public void Enqueue(string message)
            {
                lock (_Messages)
                {
                    _Messages.Add(new KeyValuePair<long, string>(++_LastId, message));
                    if (_Messages.Count > _MaxBufferedMessages)
                    {
                        _Messages.RemoveAt(0);
                    }

                    Signal();
                }
            }

            /// <summary>Makes receiver the only one; the client has received everything up to messageId.</summary>
            public void Attach(object receiver, long messageId)
            {
                lock (_Messages)
                {
                    _Receiver = receiver;
                    _Messages.RemoveAll(x => x.Key <= messageId);
                    Signal();
                }
            }

            public void Detach(object receiver)
            {
                lock (_Messages)
                {
                    if (_Receiver == receiver)
                    {
                        _Receiver = null;
                        _LastSeen = DateTime.UtcNow;
                    }
                }
            }

            /// <summary>Messages after cursor for this receiver (null once it is replaced or the connection closed).</summary>
            public List<string> Take(object receiver, ref long cursor, out Task signal)
            {
                lock (_Messages)
                {
                    signal = _Signal.Task;
                    if (_Closed || _Receiver != receiver)
                    {
                        return null;
                    }

                    var messages = new List<string>();
                    foreach (var message in _Messages)
                    {
                        if (message.Key > cursor)
                        {
                            messages.Add(message.Value);
                            cursor = message.Key;
                        }
                    }

                    return messages;
                }
            }

            public void Close()
            {
                lock (_Messages)
                {
                    _Closed = true;
                    Signal();
                }
            }

            private void Signal()
            {
                var signal = _Signal;
                _Signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                signal.TrySetResult(true);
            }
        }
    }
}
