/*
 * Imports spreadsheet rows into MySQL tables by mapping named fields to spreadsheet columns. Each
 * ImportData entry pairs a field with its column heading. SetIndexes must find those headings in
 * the heading row before SetValues can read a data row and convert each cell through the entry's
 * ValueFunc. ImportRows runs this for every row and writes each one through UpdateOrInsertRow.
 * GetDictArr gathers the distinct values of chosen columns, which InvalidValues and InvalidCodes
 * then check against a fixed list or a lookup table.
 */
using ExcelDataReader;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using ValtaRia;

namespace TWebApi {
	public class ImportExcel {
		/// <summary>
		/// Order matters here: UpdateOrInsertRow emits columns in this order, and lookup imports
		/// require the first entry to be the code field. Index stays -1 until SetIndexes runs.
		/// </summary>
		private List<ImportData> _headers = new List<ImportData>();
		/// <summary>
		/// Per-field overrides for how GetDictArr extracts a key from a row, set through
		/// SetDictFunc.
		/// </summary>
		private Dictionary<string, Func<IExcelDataReader, string>> _dictFuncs = new Dictionary<string, Func<IExcelDataReader, string>>();

		public ImportExcel( NameValueCollection d, string[] fields, MySqlDbType type = MySqlDbType.VarString, Func<string, object> valueFunc = null ) { AddHeaders( d, fields, type, valueFunc ); }
		public List<ImportData> Headers { get { return _headers; } }

		public string GetHeader( string field ) {
			foreach( ImportData d in _headers ) if( d.Field == field ) return d.Header;
			throw new Exception( $"Header {field} not found." );
		}
		public void AddHeader( NameValueCollection d, string field, MySqlDbType type = MySqlDbType.VarString, Func<string, object> valueFunc = null ) {
			// A null converter becomes identity, so Value then holds the raw cell string.
			valueFunc = (valueFunc==null) ? a => a : valueFunc;
			_headers.Add( new ImportData() { Field = field, Header = TWebUtil.UploadPar( d, field ), Index = -1, Type = type, Value = null, ValueFunc = valueFunc } );
		}
		public void AddHeaders( NameValueCollection d, string[] fields, MySqlDbType type = MySqlDbType.VarString, Func<string, object> valueFunc = null ) {
			foreach( string field in fields ) AddHeader( d, field, type, valueFunc );
		}
		public void SetIndexes( IExcelDataReader reader ) { foreach( ImportData d in _headers ) d.Index = TExcel.HeaderIndex( reader, d.Header ); }
		public byte FindIndex( string[] arr, string value ) {
			// The upper-cased value is matched against arr as given, so arr must already hold
			// upper-case entries. Not found yields 0, the same as a match at position 0: with arr
			// {"A","B"}, "b" gives 1 and "c" gives 0.
			int index = Array.IndexOf( arr, value.ToUpper() );
			return (index==-1) ? (byte)0 : (byte)index;
		}
		public void SetValues( IExcelDataReader reader ) {
			foreach( ImportData d in _headers ) {
				// Depends on SetIndexes having run for the current file. StrValue keeps the raw
				// text, which UpdateOrInsertRow reads for the code, while Value holds the
				// converted result.
				string strValue = TExcel.ReadString( reader, d.Index );
				d.StrValue = strValue;
				d.Value = d.ValueFunc( strValue );
			}
		}
		public void SetValueFunc( string field, MySqlDbType type, Func<string, object> valueFunc ) {
			// Only the first entry with this field changes; both its type and its converter are
			// replaced.
			foreach( ImportData d in _headers ) if( d.Field == field ) {
					d.Type = type;
					d.ValueFunc = valueFunc;
					return;
				}
			throw new Exception( $"Field {field} not found in headers to define valueFunc." );
		}
		public void SetValueFunc( string[] fields, MySqlDbType type, Func<string, object> valueFunc ) {
			foreach( string field in fields ) SetValueFunc( field, type, valueFunc );
		}
		public void SetDictFunc( string field, Func<IExcelDataReader, string> dictFunc ) { _dictFuncs[field] = dictFunc; }
		public Dictionary<string, uint>[] GetDictArr( string fileName, string[] fields ) {
			int cFields = fields.Length;
			Dictionary<string, uint>[] dictArr = new Dictionary<string, uint>[cFields];
			Func<IExcelDataReader, string>[] funcArr = new Func<IExcelDataReader, string>[cFields];
			// Each dictionary starts with an empty-string key mapped to 0. Values collected later
			// also map to 0 until InvalidCodes writes real ids.
			for( int i = 0; i < cFields; i++ ) { dictArr[i] = new Dictionary<string, uint>(); dictArr[i][""] = 0; }
			int[] indexArr = new int[cFields];
			TExcel.ReadAll( fileName, reader => {
				SetIndexes( reader );
				for( int i = 0; i < cFields; i++ ) {
					int index = TExcel.HeaderIndex( reader, GetHeader( fields[i] ) );
					indexArr[i] = index;
					// index is declared inside the loop, so each default extractor captures its
					// own column rather than the last one. The default key is the upper-cased cell
					// text.
					if( !_dictFuncs.TryGetValue( fields[i], out var dictFunc ) ) dictFunc = r => TExcel.ReadString( r, index ).ToUpper();
					funcArr[i] = dictFunc;
				}
			}, (cFields>1) ? new Action<IExcelDataReader>( reader => {
				for ( int i = 0; i < cFields; i++ ) {
					string value = funcArr[i]( reader );
					if( value.Length > 0 ) dictArr[i][value] = 0;
				}
			} ) : new Action<IExcelDataReader>( reader => { string value = funcArr[0]( reader ); if( value.Length > 0 ) dictArr[0][value] = 0; } ) );
			return dictArr;
		}
		public void ReadAll( string fileName, Action<IExcelDataReader> funcRow ) {
			using( FileStream fs = File.Open( fileName, FileMode.Open, FileAccess.Read ) ) {
				using( IExcelDataReader reader = TExcel.ExcelReader( fs, fileName ) ) {
					// The first row is the heading row used by SetIndexes; every later row goes to
					// funcRow.
					if( !reader.Read() ) throw new Exception( "Empty first row." + fileName );
					SetIndexes( reader );
					while( reader.Read() ) {
						funcRow( reader );
					}
				}
			}
		}
		public void ImportRows( TConnection conn, string tableName, string fileName, bool isLookup ) {
			TExcel.ReadAll( fileName, reader =>
			{
				SetIndexes( reader );
				// A lookup import keys its rows on the first header, which must be the code field.
				if( isLookup )
					if( _headers[0].Field != "code" ) throw new Exception( "Without code field in header." ); //1º campo = code
			}, reader =>
			{
				SetValues( reader );
				uint lookupId = UpdateOrInsertRow( conn, tableName, isLookup );
			} );
		}
		private uint UpdateOrInsertRow( TConnection conn, string tableName, bool isLookup ) {
			string list = string.Empty, qmarks = string.Empty, pars = string.Empty;
			List<MySqlParameter> listPars = new List<MySqlParameter>();
			for( int i = 0; i < _headers.Count; i++ ) {
				TString.AddField( ref list, ref qmarks, ref pars, listPars, _headers[i].Field, _headers[i].Type, _headers[i].StrValue, _headers[i].Value );
			}
			object objId;
			// A lookup row with an empty code returns 0 and writes nothing. If its code is already
			// in the table, that row is updated by id; otherwise a new row is inserted. Non-lookup
			// rows are always inserted.
			if( isLookup ) {
				string code = _headers[0].StrValue;
				if( code.Length == 0 ) {
					return 0;
				}
				objId = conn.ExecScalar( "SELECT id FROM " + SafeIdentifier( tableName ) + " WHERE code = @code LIMIT 1", TConnection.Parameter( "@code", MySqlDbType.VarString, code ) );
			} else objId = null;
			if( objId == null ) {
				// Substring(1) drops the first character of each accumulated list before it goes
				// into the statement.
				conn.ExecNonQuery( "INSERT INTO " + SafeIdentifier( tableName ) + " (" + list.Substring( 1 ) + ") VALUES (" + qmarks.Substring( 1 ) + ")", out long id, out int chgRows, listPars.ToArray() );
				return (uint)id;
			} else {
				listPars.Add( TConnection.Parameter( "@id", MySqlDbType.UInt32, objId ) );
				conn.ExecNonQuery( "UPDATE " + SafeIdentifier( tableName ) + " SET " + pars.Substring( 1 ) + " WHERE id=@id", listPars.ToArray() );
				return Convert.ToUInt32( objId );
			}
		}
		private static string SafeIdentifier( string name ) {
			// Table and column names cannot be parameters, so they are limited to letters, digits,
			// '_', '.' and '$'. For example, "db.items" passes and "items x" throws. Null or empty
			// is returned unchanged.
			if( string.IsNullOrEmpty( name ) ) return name;
			foreach( char c in name ) if( !char.IsLetterOrDigit( c ) && c != '_' && c != '.' && c != '$' ) throw new ArgumentException( $"Invalid identifier {name}." );
			return name;
		}
		public string InvalidValues(string[] validArr, Dictionary<string, uint> valuesDict, string info = "") {
			if( valuesDict.Count == 0 ) return string.Empty;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// Upper-cases the caller's array in place so it matches the upper-cased keys from
			// GetDictArr.
			for( int i = 0; i < validArr.Length; i++ ) validArr[i] = validArr[i].ToUpper();
			foreach( string value in valuesDict.Keys ) if( Array.IndexOf( validArr, value ) == -1 ) sb.Append( ", " + value );
			// Invalid keys are joined with ", ": valid {"a","b"} and keys {"A","C","D"} give "C,
			// D". When info is set, any invalid key throws instead of being returned.
			string listing = (sb.Length == 0) ? string.Empty : sb.Remove( 0, 2 ).ToString();
			if( info.Length > 0 && listing.Length > 0 ) throw new Exception( $"{info}: valores inválidos - {listing}" );
			return listing;
		}
		public string InvalidCodes( TConnection conn, string tableName, Dictionary<string, uint> codesDict, string info = "", string field = "code" ) {
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			MySqlParameter codeParam = TConnection.Parameter( "@code", MySqlDbType.VarString, string.Empty );
			string sql = "SELECT id FROM " + SafeIdentifier( tableName ) + " WHERE " + SafeIdentifier( field ) + " = @code LIMIT 1";
			// One pooled command and one reused parameter serve every query. Looping over a copy
			// of the keys lets the loop write the ids it finds back into codesDict.
			using( PooledCommand pc = new PooledCommand( conn, out MySqlCommand cmd ) ) foreach( string code in codesDict.Keys.ToList() ) {
					codeParam.Value = code;
					object obj = TConnection.NewScalar( cmd, sql, codeParam );
					if( obj == null ) sb.Append( ", " + code );
					else codesDict[code] = Convert.ToUInt32( obj );
				}
			string listing = (sb.Length == 0) ? string.Empty : sb.Remove( 0, 2 ).ToString();
			if( info.Length > 0 && listing.Length > 0 ) throw new Exception( $"{info}: campo {field} inválido - {listing}" );
			return listing;
		}
	}
}
