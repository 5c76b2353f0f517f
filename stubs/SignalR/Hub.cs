// Stand-in for the SignalR 2 server library Microsoft.AspNet.SignalR (Microsoft.AspNet.SignalR.Core
// does not restore here: its dependency Microsoft.Owin.Security is not served). Only the members
// this project calls: Hub (Clients.Caller, OnConnected, OnDisconnected), GlobalHost.Configuration
// and app.MapSignalR(); the protocol is in HubDispatcher.cs.
using System;
using System.Dynamic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public HubConnectionContext Clients { get; set; }

        public virtual Task OnConnected()
        {
            return Task.CompletedTask;
        }

        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.CompletedTask;
        }
    }

    public class HubConnectionContext
    {
        // The client that called the hub; Caller.method(args) queues a call of the client's
        // handler "method" for the next poll.
        public dynamic Caller { get; }

        internal HubConnectionContext(string hubName, Action<JToken> send)
        {
            Caller = new ClientProxy(hubName, send);
        }

        private class ClientProxy : DynamicObject
        {
            private readonly string _hubName;
            private readonly Action<JToken> _send;

            public ClientProxy(string hubName, Action<JToken> send)
            {
                _hubName = hubName;
                _send = send;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                _send(JObject.FromObject(new { H = _hubName, M = binder.Name, A = args }));
                result = Task.CompletedTask;
                return true;
            }
        }
    }

    public class ConfigurationManager
    {
        // How long a poll is held open when there is nothing to send.
        public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(110);
        // A connection that has not polled for this long is dropped (OnDisconnected(false)).
        public TimeSpan DisconnectTimeout { get; set; } = TimeSpan.FromSeconds(30);
        public TimeSpan? KeepAlive { get; set; } = TimeSpan.FromSeconds(10);
        // Only the WebSockets transport reads it, and this stand-in has none.
        public int? MaxIncomingWebSocketMessageSize { get; set; } = 64 * 1024;
    }

    public static class GlobalHost
    {
        public static ConfigurationManager Configuration { get; } = new ConfigurationManager();
    }
}
