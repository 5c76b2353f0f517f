// Stand-in for the Owin library (Owin.dll: the IAppBuilder interface), which is not served by
// NuGet here. Only what Startup.cs (through MapSignalR) and the host (stubs/Host) call.
using System;

namespace Owin
{
    public interface IAppBuilder
    {
        // The middleware is an OWIN delegate middleware: Func<AppFunc, AppFunc>.
        IAppBuilder Use(object middleware);
        // Chains the middleware in the order they were added; returnType is the AppFunc type.
        object Build(Type returnType);
    }
}
