using System;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Web.Http;

namespace TWebApi
{
    public static partial class TWebUtil
    {
        // OkJson whose answer the client may keep for a minute.
        public static IHttpActionResult OkCache<T>(this T data) => new CacheResult(new JsonResult<T>(data));

        /// <summary>
        /// Wraps another result and only adds a header; status and body stay as the inner result
        /// made them.
        /// </summary>
        class CacheResult : IHttpActionResult
        {
            readonly IHttpActionResult inner;
            public CacheResult(IHttpActionResult inner) { this.inner = inner; }
            public async Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
            {
                var msg = await inner.ExecuteAsync(cancellationToken);
                // Private keeps shared caches from storing the answer, and one minute bounds how
                // old a client's copy can be.
                msg.Headers.CacheControl = new CacheControlHeaderValue { Private = true, MaxAge = TimeSpan.FromMinutes(1) };
                return msg;
            }
        }
    }
}
