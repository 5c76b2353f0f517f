/*
 * Replaces Web API content negotiation so that every response uses the single JSON formatter
 * passed to the constructor.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;

namespace TWebApi {
  public class JsonContentNegotiator : IContentNegotiator {
    private readonly JsonMediaTypeFormatter _formatter;

    public JsonContentNegotiator(JsonMediaTypeFormatter formatter) {
      this._formatter = formatter;
    }
    public ContentNegotiationResult Negotiate(
        System.Type type,
        HttpRequestMessage request,
        IEnumerable<MediaTypeFormatter> formatters) {
      // The requested type, the request's Accept headers and the registered formatters are
      // ignored; the media type comes from a resource lookup.
      return new ContentNegotiationResult(_formatter, new MediaTypeHeaderValue(ResourceStrings.LookupString(131382)));
    }
  }
}
