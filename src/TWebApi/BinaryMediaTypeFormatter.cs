/*
 * Reads and writes raw byte[] request and response bodies for ASP.NET Web API. A read copies the
 * whole incoming stream into an in-memory array, and a write copies the array into the outgoing
 * stream. Each operation first builds an unstarted task. IsAsync then decides whether that task is
 * started on the thread pool or run on the calling thread, so in synchronous mode the returned
 * task has already finished.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace TWebApi {
  public class BinaryMediaTypeFormatter : MediaTypeFormatter {
    private static System.Type _type = typeof(byte[]);

    public BinaryMediaTypeFormatter() : this(false) {

    }
    public BinaryMediaTypeFormatter(bool isAsync) {
      // Registers the one media type this formatter handles, looked up from resources by id.
      SupportedMediaTypes.Add(new MediaTypeHeaderValue(ResourceStrings.LookupString(131537)));
      IsAsync = isAsync;
    }

    private bool _isAsync;
    public bool IsAsync {
      get { return _isAsync; }
      set { _isAsync = value; }
    }
    public override bool CanReadType(System.Type type) {
      return type == _type;
    }
    public override bool CanWriteType(System.Type type) {
      return type == _type;
    }
    public override Task<object> ReadFromStreamAsync(System.Type type, Stream stream, HttpContent content, IFormatterLogger formatterLogger) {
      var r = ReadFromStreamAsyncImpl(stream);
      if (_isAsync) {
        r.Start();
      }
      else {
        r.RunSynchronously();
      }
      return r;
    }
    private Task<object> ReadFromStreamAsyncImpl(Stream stream) {
      // The task is not started here so that the caller can choose Start or RunSynchronously; the
      // whole body is buffered in memory before it is returned.
      return new Task<object>(() => {
        var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
      });
    }
    private Task WriteToStreamAsyncImpl(Stream st, byte[] bodyBytes) {
      return new Task(() => {
        var ms = new MemoryStream(bodyBytes);
        ms.CopyTo(st);
      });
    }
    public override Task WriteToStreamAsync(System.Type type, object value, Stream stream, HttpContent content, TransportContext transportContext) {
      // A null value is written as an empty body instead of failing the byte[] cast below.
      if (value == null)
        value = new byte[0];
      var r = WriteToStreamAsyncImpl(stream, (byte[])value);
      if (_isAsync) {
        r.Start();
      }
      else {
        r.RunSynchronously();
      }
      return r;
    }
  }
}
