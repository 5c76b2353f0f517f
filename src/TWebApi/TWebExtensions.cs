using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace TWebApi
{
    /// <summary>TWebUtil's request readers and OkJson in the Request.X() / value.OkJson() form.</summary>
    public static class TWebExtensions
    {
        /// <summary>
        /// Each extension only forwards to TWebUtil, so any change in behaviour belongs there and
        /// not here.
        /// </summary>
        public static Task<T> RequestJson<T>(this HttpRequestMessage request) => TWebUtil.RequestJson<T>(request);
        public static Task<string> RequestString(this HttpRequestMessage request) => TWebUtil.RequestString(request);
        public static IHttpActionResult OkJson<T>(this T data) => TWebUtil.OkJson(data);
    }

}
