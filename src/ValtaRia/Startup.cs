using System;
using System.Web;
using Microsoft.Owin;
using Owin;
using Microsoft.AspNet.SignalR;

using ValtaRia;

using System.Configuration;


namespace ValtaRia
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            try
            {
                TFile.WriteLog("Startup - Owin Start Server");

                app.MapSignalR();
                ServerHub.AfterInitialize();
                // SignalR requires KeepAlive to be at most a third of DisconnectTimeout: 60 / 3 =
                // 20.
                GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromSeconds(60);
                GlobalHost.Configuration.KeepAlive = TimeSpan.FromSeconds(20);
                // A null value removes the size limit on incoming WebSocket messages.
                GlobalHost.Configuration.MaxIncomingWebSocketMessageSize = null;
            }
            catch (Exception e)
            {
                // Failures are only logged, so the host keeps running.
                TFile.WriteLog(e.Message);
            }
        }
    }
}
