// Stand-in for Microsoft.Owin's app builder (Microsoft.Owin.Builder.AppBuilder; Microsoft.Owin is
// not served by NuGet here). The host creates it, hands it to Startup.Configuration and builds
// the OWIN pipeline from it; a request no middleware takes is answered 404.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Builder
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<AppFunc, AppFunc>> _middleware = new List<Func<AppFunc, AppFunc>>();

        public IAppBuilder Use(object middleware)
        {
            _middleware.Add((Func<AppFunc, AppFunc>)middleware);
            return this;
        }

        public object Build(Type returnType)
        {
            AppFunc app = env => { env["owin.ResponseStatusCode"] = 404; return Task.CompletedTask; };
            for (int i = _middleware.Count - 1; i >= 0; i--)
                app = _middleware[i](app);
            return app;
        }
    }
}
