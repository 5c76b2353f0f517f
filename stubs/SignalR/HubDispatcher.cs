// Stand-in for the SignalR 2 server library Microsoft.AspNet.SignalR (Microsoft.AspNet.SignalR.Core
// does not restore here): the endpoint app.MapSignalR() puts at /signalr. It speaks the part of the
// SignalR 2 protocol that the .NET client Microsoft.AspNet.SignalR.Client 2.4.2 needs over ONE
// transport, long polling: negotiate, connect, start, send (hub method calls, by reflection), poll
// (and reconnect, served as a poll) and abort. Other transports are refused, so the client falls
// back to long polling.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class OwinExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder builder)
        {
            return builder.Use(new Func<AppFunc, AppFunc>(next => env =>
                ((string)env["owin.RequestPath"]).StartsWith("/signalr/", StringComparison.OrdinalIgnoreCase)
                    ? HubDispatcher.ProcessRequest(env) : next(env)));
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    public static class HubDispatcher
    {
        private class Connection
        {
            public string Id;
            public string[] Hubs;
            public long LastId;
            public readonly List<KeyValuePair<long, JToken>> Messages = new List<KeyValuePair<long, JToken>>();
            public TaskCompletionSource<bool> Signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            public int Polls;
            public bool Aborted;
            public DateTime LastSeen = DateTime.UtcNow;

            public void Send(JToken message)
            {
                lock (this)
                {
                    Messages.Add(new KeyValuePair<long, JToken>(++LastId, message));
                    Signal.TrySetResult(true);
                }
            }
        }

        private static readonly ConcurrentDictionary<string, Connection> _connections = new ConcurrentDictionary<string, Connection>();
        /// <summary>
        /// Hubs are found by class name, and only in the assembly that holds Hub. SignalR searches
        /// all referenced assemblies and honours [HubName].
        /// </summary>
        private static readonly Dictionary<string, Type> _hubTypes = HubTypes().ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        private static readonly Timer _sweep = new Timer(_ => Sweep(), null, 5000, 5000);

        private static IEnumerable<Type> HubTypes()
        {
            Type[] types;
            try { types = typeof(Hub).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => t.IsSubclassOf(typeof(Hub)) && !t.IsAbstract);
        }

        public static async Task ProcessRequest(IDictionary<string, object> env)
        {
            var config = GlobalHost.Configuration;
            string path = (string)env["owin.RequestPath"];
            string op = path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant();
            var query = HttpUtility.ParseQueryString((string)env["owin.RequestQueryString"] ?? "");
            var form = HttpUtility.ParseQueryString(new StreamReader((Stream)env["owin.RequestBody"]).ReadToEnd());
            try
            {
                if (op == "negotiate")
                {
                    // The token is the bare id. SignalR's token is the id plus the user name,
                    // protected by data protection.
                    string id = Guid.NewGuid().ToString();
                    await Respond(env, 200, new
                    {
                        Url = path.Substring(0, path.Length - op.Length - 1),
                        ConnectionToken = id,
                        ConnectionId = id,
                        KeepAliveTimeout = config.KeepAlive?.TotalSeconds * 2,
                        DisconnectTimeout = config.DisconnectTimeout.TotalSeconds,
                        ConnectionTimeout = config.ConnectionTimeout.TotalSeconds,
                        TryWebSockets = false,
                        ProtocolVersion = query["clientProtocol"],
                        TransportConnectTimeout = 5.0,
                        LongPollDelay = 0.0,
                    });
                    return;
                }
                string token = query["connectionToken"] ?? "";
                if (query["transport"] != "longPolling")
                {
                    await Respond(env, 400, "Protocol error: Unknown transport.");
                    return;
                }
                Connection conn;
                if (op == "connect")
                {
                    conn = new Connection
                    {
                        Id = token,
                        Hubs = JArray.Parse(query["connectionData"] ?? "[]")
                            .Select(h => (string)((JObject)h).GetValue("name", StringComparison.OrdinalIgnoreCase)).ToArray(),
                    };
                    foreach (string hubName in conn.Hubs)
                        await NewHub(conn, hubName).OnConnected();
                    _connections[token] = conn;
                    await Respond(env, 200, new { C = "0", S = 1, M = new JToken[0] });
                    return;
                }
                if (!_connections.TryGetValue(token, out conn))
                {
                    await Respond(env, 400, "The connection id is in the incorrect format or unknown.");
                    return;
                }
                conn.LastSeen = DateTime.UtcNow;
                switch (op)
                {
                    case "start":
                        await Respond(env, 200, new { Response = "started" });
                        return;
                    case "send":
                        await Respond(env, 200, await Invoke(conn, JObject.Parse(form["data"])));
                        return;
                    case "poll":
                    // Reconnect is served as a plain poll; SignalR also calls the hubs'
                    // OnReconnected.
                    case "reconnect":
                        long.TryParse(query["messageId"] ?? form["messageId"], out long after);
                        await Respond(env, 200, await Poll(conn, after, config.ConnectionTimeout));
                        return;
                    case "abort":
                        await Disconnect(conn, true);
                        await Respond(env, 200, "");
                        return;
                }
                await Respond(env, 400, "Protocol error: Unknown request.");
            }
            catch (Exception e)
            {
                await Respond(env, 500, e.Message);
            }
        }

        private static Hub NewHub(Connection conn, string hubName)
        {
            var hub = (Hub)Activator.CreateInstance(_hubTypes[hubName]);
            hub.Clients = new HubConnectionContext(hubName, conn.Send);
            return hub;
        }

        private static async Task<JObject> Invoke(Connection conn, JObject invocation)
        {
            string hubName = (string)invocation["H"], methodName = (string)invocation["M"];
            var args = (JArray)invocation["A"] ?? new JArray();
            var result = new JObject { ["I"] = invocation["I"] };
            try
            {
                var hub = NewHub(conn, hubName);
                var method = hub.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.GetBaseDefinition().DeclaringType.IsSubclassOf(typeof(Hub))
                        && string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase)
                        && m.GetParameters().Length == args.Count);
                if (method == null)
                    throw new MissingMethodException("'" + methodName + "' method could not be resolved.");
                var pars = method.GetParameters();
                object value = method.Invoke(hub, pars.Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray());
                if (value is Task task)
                {
                    await task;
                    value = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
                }
                if (value != null)
                    result["R"] = JToken.FromObject(value);
            }
            catch (Exception e)
            {
                // The message always reaches the client. SignalR sends it only when
                // EnableDetailedErrors is set, and otherwise sends a generic error.
                result["E"] = (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message;
            }
            return result;
        }

        private static async Task<object> Poll(Connection conn, long after, TimeSpan timeout)
        {
            Interlocked.Increment(ref conn.Polls);
            try
            {
                var expired = Task.Delay(timeout);
                while (true)
                {
                    Task signal;
                    lock (conn)
                    {
                        conn.Messages.RemoveAll(m => m.Key <= after);
                        if (conn.Messages.Count > 0 || conn.Aborted)
                            return new { C = conn.LastId.ToString(), M = conn.Messages.Select(m => m.Value).ToArray() };
                        if (conn.Signal.Task.IsCompleted)
                            conn.Signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        signal = conn.Signal.Task;
                    }
                    if (await Task.WhenAny(signal, expired) == expired)
                        return new { C = after.ToString(), M = new JToken[0] };
                }
            }
            finally
            {
                conn.LastSeen = DateTime.UtcNow;
                Interlocked.Decrement(ref conn.Polls);
            }
        }

        private static async Task Disconnect(Connection conn, bool stopCalled)
        {
            if (!_connections.TryRemove(conn.Id, out _))
                return;
            lock (conn)
            {
                conn.Aborted = true;
                conn.Signal.TrySetResult(true);
            }
            foreach (string hubName in conn.Hubs)
                await NewHub(conn, hubName).OnDisconnected(stopCalled);
        }

        private static void Sweep()
        {
            var limit = DateTime.UtcNow - GlobalHost.Configuration.DisconnectTimeout;
            foreach (var conn in _connections.Values.Where(c => c.Polls == 0 && c.LastSeen < limit).ToList())
                Disconnect(conn, false).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }

        private static Task Respond(IDictionary<string, object> env, int status, object body)
        {
            env["owin.ResponseStatusCode"] = status;
            ((IDictionary<string, string[]>)env["owin.ResponseHeaders"])["Content-Type"] =
                new[] { body is string ? "text/plain; charset=UTF-8" : "application/json; charset=UTF-8" };
            byte[] bytes = Encoding.UTF8.GetBytes(body as string ?? JsonConvert.SerializeObject(body));
            return ((Stream)env["owin.ResponseBody"]).WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
