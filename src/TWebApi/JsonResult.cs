/*
 * Web API action results that build an HttpResponseMessage directly and return it as an
 * already-completed task. JSON bodies go through a shared Jil formatter, while plain text, files
 * and messages are sent as they are. Every BadResult subclass still answers 400 and differs only
 * in the marker tag put before the message text.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using ValtaRia;

namespace TWebApi {
	public class JsonResult<T> : IHttpActionResult {
		public JsonResult( T data ) { _data = data; }
		readonly T _data;

		public Task<HttpResponseMessage> ExecuteAsync( CancellationToken cancellationToken ) {
			HttpResponseMessage msg = new HttpResponseMessage( HttpStatusCode.OK ) {
				Content = new ObjectContent<T>( _data, _formatter, "application/json" )
			};
			return Task.FromResult( msg );
		}
		/// <summary>
		/// Created once per closed JsonResult type and shared by all its responses, so each
		/// response uses the default Jil options.
		/// </summary>
		private static readonly JilFormatter1.JilMediaTypeFormatter _formatter = new JilFormatter1.JilMediaTypeFormatter();
	}
	public class HtmlResult : IHttpActionResult {
		private string html;
		public HtmlResult( string html ) { this.html = html; }

		public Task<HttpResponseMessage> ExecuteAsync( CancellationToken cancellationToken ) {
			return Task.FromResult( new HttpResponseMessage( HttpStatusCode.OK ) {
				Content = new StringContent( html, Encoding.UTF8, "text/plain" )
			} );
		}
	}
	public class FileResult : IHttpActionResult {
		private string path;
		public FileResult( string filePath ) {
			if( filePath == null ) throw new ArgumentNullException( "filePath" );
			path = filePath;
		}

		public Task<HttpResponseMessage> ExecuteAsync( CancellationToken cancellationToken ) {
			// The file is opened only when the result runs, and the stream then belongs to the
			// response content. The MIME type comes from the file extension.
			var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent( System.IO.File.OpenRead( path ) ) };
			var mimeType = MimeMapping.GetMimeMapping( System.IO.Path.GetExtension( path ) ); // System.Web;
			response.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mimeType);
			return Task.FromResult(response);
		}
	}
	public class BadResult : IHttpActionResult {
		protected string _prefix;
		protected string _message;
		/// <summary>
		/// With an empty prefix, the response is a plain 400 carrying only the message text.
		/// </summary>
		public BadResult() { _prefix = _message = string.Empty; }
		public BadResult( string message ) { _prefix = string.Empty; _message = message; }

		public Task<HttpResponseMessage> ExecuteAsync( CancellationToken cancellationToken ) {
			return Task.FromResult( new HttpResponseMessage( HttpStatusCode.BadRequest ) { Content = new StringContent( _prefix + _message, Encoding.UTF8, "text/plain" ) });
		}
	}
	public class InfoResult : BadResult {
		public InfoResult( string message ) { _prefix = "<bad_ok>"; _message = message; }
	}
	public class WarnResult : BadResult {
		public WarnResult( string message ) { _prefix = "<bad_warn>"; _message = message; }
	}
	public class DangerResult : BadResult {
		public DangerResult( string message ) { _prefix = "<bad_err>"; _message = message; }
	}
	public class ErrorResult : BadResult {
		/// <summary>
		/// The stack trace is appended after a &lt;stackt&gt; marker only when the current request
		/// has debugging enabled. This reads HttpContext.Current, so it needs a request context.
		/// </summary>
		public ErrorResult( Exception ex ) { _prefix = "<bad_onlog>"; _message = TString.Message( ex ) + ((HttpContext.Current.IsDebuggingEnabled) ? "<stackt>" + ex.StackTrace : string.Empty ); }
		public ErrorResult( string msg ) { _prefix = "<bad_onlog>"; _message = msg; }
	}
}
