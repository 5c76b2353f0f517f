/*
 * Plugs the Jil JSON library into ASP.NET Web API content negotiation for application/json and
 * text/json bodies. Writes serialize straight to the response stream. Reads look up a compiled
 * delegate for the requested runtime Type in the Deserializer cache, building it on first use, and
 * that delegate calls Jil's generic Deserialize. Each formatter instance uses its own Jil.Options
 * for both reading and writing.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace JilFormatter1 {
	public class JilMediaTypeFormatter : MediaTypeFormatter {
		public JilMediaTypeFormatter( Jil.Options options ) {
			_options = options;
			SupportedMediaTypes.Add( type );
			SupportedMediaTypes.Add( _type2 );
			SupportedEncodings.Add( new UTF8Encoding( false, true ) );
			SupportedEncodings.Add( new UnicodeEncoding( false, true, true ) ); //(bigEndian:false, byteOrderMark:true, throwOnInvalidBytes:true)
		}
		/// <summary>
		/// Default options are three false flags with ISO 8601 date formatting; the parameterless
		/// constructor uses them.
		/// </summary>
		private static Jil.Options UmTMais() { return new Jil.Options( false, false, false, Jil.DateTimeFormat.ISO8601 ); }
		public JilMediaTypeFormatter() : this( UmTMais() ) { }
		private static readonly MediaTypeHeaderValue type = new MediaTypeHeaderValue( "application/json" );
		private static readonly MediaTypeHeaderValue _type2 = new MediaTypeHeaderValue( "text/json" );
		private readonly Jil.Options _options;
		private static readonly Task<bool> _false0 = Task.FromResult( true );

		/// <summary>
		/// These return true for every type, so this formatter accepts any model Web API hands it.
		/// </summary>
		public override bool CanReadType( Type type ) { return true; }
		public override bool CanWriteType( Type type ) { return true; }

		public override Task<object> ReadFromStreamAsync( Type type, Stream input, HttpContent content, IFormatterLogger formatterLogger ) {
			StreamReader sr = new StreamReader( input );
			// The work is synchronous, and the result is wrapped in an already-completed task.
			return Task.FromResult( Deserializer.GetReader( type )( sr, _options ) );
		}

		public override Task WriteToStreamAsync( Type type, object value, Stream output, HttpContent content, System.Net.TransportContext transportContext ) {
			// The writer is flushed rather than disposed. Flushing pushes the buffered text into
			// output, and skipping dispose keeps the underlying stream open for the framework,
			// since disposing the writer would close it.
			StreamWriter sw = new StreamWriter( output );
			Jil.JSON.Serialize( value, sw, _options );
			sw.Flush();
			return _false0;
		}
	}
}

internal static class Deserializer {
	/// <summary>
	/// Holds one compiled delegate per requested Type. Under contention GetOrAdd may run _Create
	/// more than once, but only a single result is kept.
	/// </summary>
	private static readonly ConcurrentDictionary<Type, Func<TextReader, Jil.Options, object>> _cache = new ConcurrentDictionary<Type, Func<TextReader, Jil.Options, object>>();
	private static readonly MethodInfo _methodInfo = typeof( Jil.JSON ).GetMethod( "Deserialize", new Type[] { typeof(TextReader), typeof(Jil.Options) } );
	public static Func<TextReader, Jil.Options, object> GetReader( Type type ) { return _cache.GetOrAdd( type, _Create ); }
	private static Func<TextReader, Jil.Options, object> _Create( Type type ) {
		ParameterExpression reader = Expression.Parameter( typeof( TextReader ), "reader" );
		ParameterExpression options = Expression.Parameter( typeof( Jil.Options ), "options" );
		// Closes the generic method over the requested Type and boxes its return value, so value
		// types also fit the object-returning delegate.
		Expression call = Expression.Convert( Expression.Call( _methodInfo.MakeGenericMethod( type ), reader, options ), typeof( object ) );
		return Expression.Lambda<Func<TextReader, Jil.Options, object>>( call, reader, options ).Compile();
	}
}
