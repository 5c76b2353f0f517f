// Stand-in for IIS: serves the ASP.NET web root WEBROOT on http://127.0.0.1:PORT/ under Mono
// (Debian's xsp4 does not start on its Mono 6.8). Each request is handed to HttpRuntime.ProcessRequest;
// as IIS's OWIN module does, the web app's OWIN Startup (ValtaRia.Startup) is called after
// Application_Start, and requests under /signalr/ go to the OWIN pipeline it builds.
// Usage: mono Host.exe PORT WEBROOT   (Host.exe must also be in WEBROOT/bin).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;

public class Host : MarshalByRefObject
{
    private Func<IDictionary<string, object>, Task> _owin;

    static void Main(string[] args)
    {
        var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", Path.GetFullPath(args[1]));
        host.Run(int.Parse(args[0]));
    }

    public override object InitializeLifetimeService() => null;

    public void Run(int port)
    {
        // Application_Start runs on the first request, then the OWIN Startup.
        var first = new Worker("GET", "/", "", new NameValueCollection(), new byte[0]);
        HttpRuntime.ProcessRequest(first);
        first.Done.Task.Wait();
        Type startup = BuildManager.GetType("ValtaRia.Startup", false);
        if (startup != null)
        {
            Type builderType = startup.Assembly.GetType("Microsoft.Owin.Builder.AppBuilder");
            object builder = Activator.CreateInstance(builderType);
            startup.GetMethod("Configuration").Invoke(Activator.CreateInstance(startup), new[] { builder });
            _owin = (Func<IDictionary<string, object>, Task>)builderType.GetMethod("Build").Invoke(builder, new object[] { typeof(Func<IDictionary<string, object>, Task>) });
        }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Serving " + HttpRuntime.AppDomainAppPath + " on http://127.0.0.1:" + port + "/");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            Task.Run(() => Serve(ctx));
        }
    }

    private async Task Serve(HttpListenerContext ctx)
    {
        HttpListenerRequest req = ctx.Request;
        try
        {
            var body = new MemoryStream();
            req.InputStream.CopyTo(body);
            body.Position = 0;
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath), query = req.Url.Query.TrimStart('?');
            if (_owin != null && path.StartsWith("/signalr/", StringComparison.OrdinalIgnoreCase))
            {
                var headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                var env = new Dictionary<string, object>
                {
                    ["owin.RequestMethod"] = req.HttpMethod, ["owin.RequestPathBase"] = "", ["owin.RequestPath"] = path,
                    ["owin.RequestQueryString"] = query, ["owin.RequestBody"] = body,
                    ["owin.RequestHeaders"] = req.Headers.AllKeys.ToDictionary(k => k, k => req.Headers.GetValues(k), StringComparer.OrdinalIgnoreCase),
                    ["owin.ResponseStatusCode"] = 200, ["owin.ResponseHeaders"] = headers, ["owin.ResponseBody"] = new MemoryStream(),
                };
                await _owin(env);
                Send(ctx.Response, (int)env["owin.ResponseStatusCode"],
                    headers.SelectMany(h => h.Value.Select(v => new KeyValuePair<string, string>(h.Key, v))),
                    ((MemoryStream)env["owin.ResponseBody"]).ToArray());
            }
            else
            {
                var wr = new Worker(req.HttpMethod, path, query, req.Headers, body.ToArray());
                HttpRuntime.ProcessRequest(wr);
                await wr.Done.Task;
                Send(ctx.Response, wr.Status, wr.Headers, wr.Body.ToArray());
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            ctx.Response.Abort();
            return;
        }
        ctx.Response.Close();
    }

    private static void Send(HttpListenerResponse res, int status, IEnumerable<KeyValuePair<string, string>> headers, byte[] body)
    {
        res.StatusCode = status;
        foreach (var h in headers)
            if (!new[] { "Content-Length", "Transfer-Encoding", "Connection", "Keep-Alive" }.Contains(h.Key, StringComparer.OrdinalIgnoreCase))
                res.Headers.Add(h.Key, h.Value);
        res.ContentLength64 = body.Length;
        res.OutputStream.Write(body, 0, body.Length);
    }

    // One request for ASP.NET: the request as read from the listener, the response collected.
    private class Worker : SimpleWorkerRequest
    {
        private readonly string _verb, _path, _query;
        private readonly NameValueCollection _headers;
        private readonly byte[] _body;
        public int Status = 200;
        public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public readonly MemoryStream Body = new MemoryStream();
        public readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Worker(string verb, string path, string query, NameValueCollection headers, byte[] body)
            : base(path.TrimStart('/'), query, TextWriter.Null)
        {
            _verb = verb; _path = path; _query = query; _headers = headers; _body = body;
        }

        public override string GetHttpVerbName() => _verb;
        public override string GetUriPath() => _path;
        public override string GetFilePath() => _path;
        public override string GetPathInfo() => "";
        public override string GetQueryString() => _query;
        public override string GetRawUrl() => _query.Length == 0 ? _path : _path + "?" + _query;
        public override string GetKnownRequestHeader(int index) => _headers[GetKnownRequestHeaderName(index)];
        public override string GetUnknownRequestHeader(string name) => _headers[name];
        public override string[][] GetUnknownRequestHeaders() =>
            _headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0).Select(k => new[] { k, _headers[k] }).ToArray();
        public override byte[] GetPreloadedEntityBody() => _body;
        public override int GetPreloadedEntityBodyLength() => _body.Length;
        public override int GetTotalEntityBodyLength() => _body.Length;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override void SendStatus(int statusCode, string statusDescription) => Status = statusCode;
        public override void SendKnownResponseHeader(int index, string value) => Headers.Add(new KeyValuePair<string, string>(GetKnownResponseHeaderName(index), value));
        public override void SendUnknownResponseHeader(string name, string value) => Headers.Add(new KeyValuePair<string, string>(name, value));
        public override void SendResponseFromMemory(byte[] data, int length) => Body.Write(data, 0, length);
        /// <summary>
        /// This does nothing here: the body is buffered and sent once the request ends, whereas IIS
        /// sends flushed output to the client at once.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() => Done.TrySetResult(true);
        // Mono ends a request that fails before the pipeline (e.g. in Application_Start) here instead.
        public override void CloseConnection() => Done.TrySetResult(true);
    }
}
