using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using MySqlConnector;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
	public partial class GradeController : ApiController
	{
		/// <summary>
		/// Returns one string array per row, with section and instrument ids turned into names.
		/// </summary>
		public async Task<IHttpActionResult> RetrieveInstruments( )
		{
			try
			{
				RequestYearSec ob = await Request.RequestJson<RequestYearSec>( );

				var p1 = TConnection.Parameter( ResourceStrings.LookupString( 130023 ), MySqlDbType.UInt32, ob.Sub );
				var p2 = TConnection.Parameter( ResourceStrings.LookupString( 130019 ), MySqlDbType.UByte,  ob.Level );
				var p3 = TConnection.Parameter( ResourceStrings.LookupString( 130004 ), MySqlDbType.UInt16, ob.Year );

				byte termType = TLookup.GetByteX( Lookup.Table_Period, Lookup.Field_Term, ob.Period );
				string period = string.Empty;

				// A term type outside these cases leaves period empty, so the query is built from
				// the two fixed parts alone.
				switch( (PeriodTerm)termType )
				{
					case PeriodTerm.SchoolYear:
						period = ResourceStrings.LookupString( 130001 ) + termType.ToString( );
						break;

					case PeriodTerm.FirstSem:
					case PeriodTerm.SecondSem:
						period = string.Format( ResourceStrings.LookupString( 129986 ), (byte)1, (byte)2 );
						break;

					case PeriodTerm.FirstTrim:
					case PeriodTerm.SecondTrim:
					case PeriodTerm.ThirdTrim:
						period = string.Format( ResourceStrings.LookupString( 129835 ), (byte)5, (byte)6, (byte)7 );
						break;
				}

				List<string[]> ret = new();

				using var rd = new PooledReaderCommand( Connection, out var rd1, out var cmd,
					ResourceStrings.LookupString( 129804 ) + period + ResourceStrings.LookupString( 129595 ),
					new MySqlParameter[] { p1, p2, p3 } );

				int numColumns = rd1.FieldCount;

				while( rd1.Read() )
				{
					string[] s2 = TSql.ReadRow( rd1, numColumns, 0 );

					// Columns 1 and 2 arrive as numeric ids and are replaced in place by their
					// display names.
					s2[1] = TLookup.GetString( cmd, Lookup.Table_Section, Lookup.Field_Name, TConvert.FastUShort( s2[1] ) );
					s2[2] = TLookup.GetString( cmd, Lookup.Table_Inst, Lookup.Field_Name, TConvert.FastUShort( s2[2] ) );

					ret.Add( s2 );
				}

				return TWebUtil.OkJson( ret );
			}
			catch( Exception e )
			{
				// Any failure, including a malformed body, is returned as an ErrorResult rather
				// than thrown.
				return new ErrorResult( e );
			}
		}

		public async Task<IHttpActionResult> LearnProfLevels( )
		{
			try
			{
				RequestLearnProfLevels ob = await Request.RequestJson<RequestLearnProfLevels>( );

				var p1 = TConnection.Parameter( ResourceStrings.LookupString( 129574 ), MySqlDbType.UInt16, ob.Period );
				var p2 = TConnection.Parameter( ResourceStrings.LookupString( 129569 ), MySqlDbType.UByte,  ob.Level );

				Dictionary<ushort, int> totals = new();

				using( new PooledReader( Connection, out var rdTotals,
					ResourceStrings.LookupString( 129563 ) + ob.Cond + ResourceStrings.LookupString( 130522 ),
					new MySqlParameter[] { p1, p2 } ) )
				{
					// A repeated key keeps the count from the last row read.
					while( rdTotals.Read() )
						totals[rdTotals.GetUInt16( 0 )] = rdTotals.GetInt32( 1 );
				}

				List<LearnProfLevelsRec> levels = new();

				using( new PooledReader( Connection, out var rdLevels,
					string.Concat( new string[] {
						ResourceStrings.LookupString( 130502 ), ob.GField,
						ResourceStrings.LookupString( 130354 ), ob.Cond,
						ResourceStrings.LookupString( 130083 ), ob.GField,
						ResourceStrings.LookupString( 130058 ) } ),
					new MySqlParameter[] { p1, p2 } ) )
				{
					while( rdLevels.Read() )
					{
						ushort subj = rdLevels.GetUInt16( 0 );

						levels.Add( new LearnProfLevelsRec {
							Subject = subj,
							Grade = rdLevels.GetUInt16( 1 ),
							Sex = rdLevels.GetByte( 2 ),
							Count = rdLevels.GetInt32( 3 )
						} );
					}
				}

				var subjects = Lookup.SubjectCache;
				Dictionary<ushort, string> codes = new();
				ushort lastSubj = 0;

				using( new PooledCommand( Connection, out var cmd ) )
				{
					foreach( LearnProfLevelsRec rec in levels )
					{
						// The cache is only consulted when the subject changes from the previous
						// record. A subject that recurs later just rewrites the same key. Subject
						// 0 equals the starting lastSubj, so it gets no code unless another
						// subject precedes it.
						if( rec.Subject != lastSubj )
						{
							lastSubj = rec.Subject;

							SubjectCacheRec s = subjects.GetOrAdd( cmd, lastSubj );

							// A missing cache entry yields an empty code rather than dropping the
							// subject.
							codes[lastSubj] = s?.Code ?? string.Empty;
						}
					}

					return TWebUtil.OkJson( new {
						Subjects = codes,
						Totals = totals,
						Levels = levels
					} );
				}
			}
			catch( Exception e )
			{
				return new ErrorResult( e );
			}
		}

		public async Task<IHttpActionResult> RetrieveByClass( )
		{
			try
			{
				RetrieveGradesJHS ob = await Request.RequestJson<RetrieveGradesJHS>( );

				List<string[]> list = new();
				List<uint> grades = new();
				ushort lastSubj = 0;
				var subjects = Lookup.SubjectCache;
				Dictionary<ushort, ShowGradeCacheRec> showDates = new();

				using var rd = new PooledReaderCommand( Connection, out var rd1, out var cmd, ResourceStrings.LookupString( 130053 ), new MySqlParameter[] {
					TConnection.Parameter( ResourceStrings.LookupString( 130919 ), MySqlDbType.UInt32, ob.Sub ),
					TConnection.Parameter( ResourceStrings.LookupString( 130915 ), MySqlDbType.UInt16, ob.Year ) } );

				int numColumns = rd1.FieldCount;
				ushort lastYear = 0;

				while( rd1.Read() )
				{
					ushort subj = rd1.GetUInt16( 8 );
					SubjectCacheRec s = subjects.GetOrAdd( cmd, subj );

					byte subjType = s.Form9;

					// for integrity's sake, subject type should not be zero, unless it's a parent subject.
					// but, just to be sure, i've covered all subject with type zero.
					string subjTypeName = subjType == 0 || s.IsParent == 1 ? ResourceStrings.LookupString( 130908 ) : TLookup.GetByte( cmd, Lookup.Table_Form9, Lookup.Field_Type, subjType ).ToString( );
					ushort schoolYear = rd1.GetUInt16( 7 );

					// Consecutive rows of the same year skip the lookup. ContainsKey still guards
					// against a year coming back later, which would make Add throw. A year of 0
					// equals the starting lastYear, so it never gets an entry.
					if( schoolYear != lastYear )
					{
						if( !showDates.ContainsKey( schoolYear ) )
							showDates.Add( schoolYear, Grade.ShowGradeDates( schoolYear, ob.Level ) );

						lastYear = schoolYear;
					}

					// A zero-type or parent subject repeated on consecutive rows replaces the
					// previous row. That row's id in column 9 is kept for deletion. This only
					// catches repeats if the query returns rows grouped by subject.
					if( subj == lastSubj && subjTypeName == ResourceStrings.LookupString( 130908 ) )
					{
						int last = list.Count - 1;

						// uint.Parse throws on a non-numeric or empty cell, and the catch turns
						// that into an ErrorResult.
						grades.Add( uint.Parse( list[last][9] ) );
						list.RemoveAt( last );
					}

					lastSubj = subj;

					string[] s2 = TSql.ReadRow( rd1, numColumns, 1 );

					s2[0] = subjects.GetOrAdd( cmd, subj ).Name;
					s2[7] = subjTypeName;

					list.Add( s2 );
				}

				// Runs only after every row has been read, so each id is collected once. An empty
				// list is passed when no repeats were found.
				Grade.DeleteDuplicateIds( Connection, grades );

				return TWebUtil.OkJson( new {
					Table = list,
					ShowDates = showDates,
					Now = TConvert.ToDateInt( DateTime.Now )
				} );
			}
			catch( Exception e )
			{
				return new ErrorResult( e );
			}
		}

		public async Task<IHttpActionResult> RetrieveBySubjects( )
		{
			try
			{
				RetrieveGradesSHS ob = await Request.RequestJson<RetrieveGradesSHS>( );

				List<string[]> list = new();
				Dictionary<ushort, ShowGradeCacheRec> showDates = new();

				var subjects = Lookup.SubjectCache;

				using var rd = new PooledReaderCommand( Connection, out var rd1, out var cmd, ResourceStrings.LookupString( 130906 ), new MySqlParameter[] {
					TConnection.Parameter( ResourceStrings.LookupString( 127382 ), MySqlDbType.UInt32, ob.Sub ),
					TConnection.Parameter( ResourceStrings.LookupString( 127378 ), MySqlDbType.UInt16, ob.Year ),
					TConnection.Parameter( ResourceStrings.LookupString( 127375 ), MySqlDbType.UByte,  ob.Core ) } );

				int numColumns = rd1.FieldCount;
				ushort lastYear = 0;

				while( rd1.Read() )
				{
					ushort subj = rd1.GetUInt16( 1 );
					ushort schoolYear = rd1.GetUInt16( 6 );

					// Same per-year caching as RetrieveByClass: a year that recurs after others is
					// not recomputed, and year 0 gets no entry.
					if( schoolYear != lastYear )
					{
						if( !showDates.ContainsKey( schoolYear ) )
							showDates.Add( schoolYear, Grade.ShowGradeDates( schoolYear, ob.Level ) );

						lastYear = schoolYear;
					}

					string[] s2 = TSql.ReadRow( rd1, numColumns, 0 );

					s2[1] = subjects.GetOrAdd( cmd, subj ).Name;

					list.Add( s2 );
				}

				return TWebUtil.OkJson( new {
					Table = list,
					ShowDates = showDates,
					Now = TConvert.ToDateInt( DateTime.Now )
				} );
			}
			catch( Exception e )
			{
				return new ErrorResult( e );
			}
		}

		public async Task<IHttpActionResult> LatestGradePeriodLevel( )
		{
			try
			{
				// The request body is a bare number, not an object.
				uint sub = await Request.RequestJson<uint>( );

				ushort period = 0;
				byte level = 0;

				using( new PooledReader( Connection, out var rd, ResourceStrings.LookupString( 127368 ), new MySqlParameter[] {
					TConnection.Parameter( ResourceStrings.LookupString( 127339 ), MySqlDbType.UInt32, sub ) } ) )
				{
					// With no row, Period and Level are returned as 0.
					if( rd.Read() )
					{
						period = rd.GetUInt16( 0 );
						level = TConvert.ToByte( rd[1] );
					}
				}

				SubCacheRec home = Lookup.SubCache.GetOrAddX( sub );

				string street = TLookup.GetStringX( Lookup.Table_Street, Lookup.Field_Name, home.HomeStreet );
				string place = TLookup.GetStringX( Lookup.Table_Places, Lookup.Field_Name, home.HomeAddress );

				return TWebUtil.OkJson( new {
					Period = period,
					Level = level,
					Now = TConvert.ToDateInt( DateTime.Now ),
					Address = TString.AttachAddress( street, place )
				} );
			}
			catch( Exception e )
			{
				return new ErrorResult( e );
			}
		}
	}
}
