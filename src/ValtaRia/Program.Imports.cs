/*
 * Imports uploaded Excel workbooks into MySQL. There is one private static method per workbook
 * layout, and each takes a connection, a file path and the posted form and returns an empty
 * string. Most methods follow one of two paths. In the first, ImportExcel declares the columns,
 * GetDictArr builds one string-to-uint dictionary per named column, InvalidCodes or InvalidValues
 * checks those dictionaries, SetValueFunc installs converters, and ImportRows writes the rows. In
 * the second, a per-method state object is loaded with parameters and lookup tables, and ReadAll
 * hands the workbook to one of its methods while a pooled command is open. ParseRate and
 * BuildMissingCodeList are helpers, for rate text and for listing codes that a table lacks.
 */
using ExcelDataReader;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using ValtaRia;
using TWebApi;

namespace ValtaRia
{
	public partial class Program
	{
		/// <summary>
		/// Reads a four-column workbook and writes it with ImportRows, turning one column into a
		/// UByte value through state.LookupCode. The order matters: state.Codes is assigned from
		/// GetDictArr before a converter bound to the same state object is installed and before
		/// ImportRows runs. If those steps were swapped, the converter would run against a state
		/// whose Codes field was still unset.
		/// </summary>
		private static string ImportCodeWorkbook(TConnection conn, string fileName, NameValueCollection form)
		{
			Program.CodeImportState state = new Program.CodeImportState();
			TWebUtil.UploadPar(form, ResourceStrings.LookupString(45243));
			// The importer is built from the form, the four column keys, MySqlDbType.VarChar and
			// null. Only the last column gets its own type and converter later, through
			// SetValueFunc.
			ImportExcel importer = new ImportExcel(form, new string[]
			{
				ResourceStrings.LookupString(45232),
				ResourceStrings.LookupString(45229),
				ResourceStrings.LookupString(45222),
				ResourceStrings.LookupString(45215)
			}, MySqlDbType.VarChar, null);
			// GetDictArr returns one dictionary per requested column, in request order, so with a
			// single column requested the result is read only at index 0.
			Dictionary<string, uint>[] dicts = importer.GetDictArr(fileName, new string[]
			{
				ResourceStrings.LookupString(45215)
			});
			state.Codes = dicts[0];
			// InvalidCodes receives the connection, the column key, the collected dictionary and
			// two further lookup keys. It runs before the converter is installed and before any
			// row is written.
			importer.InvalidCodes(conn, ResourceStrings.LookupString(45215), state.Codes, ResourceStrings.LookupString(45206), ResourceStrings.LookupString(45232));
			// The code column is written as UByte, and state.LookupCode supplies the stored value
			// for it.
			importer.SetValueFunc(ResourceStrings.LookupString(45215), MySqlDbType.UByte, new Func<string, object>(state.LookupCode));
			importer.ImportRows(conn, ResourceStrings.LookupString(45201), fileName, true);
			// Each import method here ends by returning string.Empty; none has another return
			// path.
			return string.Empty;
		}

		/// <summary>
		/// Imports a workbook made of four base columns, eight UInt16 columns added through
		/// AddHeaders and one VarChar column added through AddHeader. One column is checked against
		/// the fixed state.Names list and another against database codes through state.CodeMap.
		/// Both get UByte converters bound to state before ImportRows writes the rows.
		/// </summary>
		private static string ImportValueWorkbook(TConnection conn, string fileName, NameValueCollection form)
		{
			Program.EnumLookup state = new Program.EnumLookup();
			TWebUtil.UploadPar(form, ResourceStrings.LookupString(45194));
			ImportExcel importer = new ImportExcel(form, new string[]
			{
				ResourceStrings.LookupString(45187),
				ResourceStrings.LookupString(45308),
				ResourceStrings.LookupString(45301),
				ResourceStrings.LookupString(45294)
			}, MySqlDbType.VarChar, null);
			// Names has 15 entries with an empty string at index 0, so the first real name sits at
			// index 1. InvalidValues and the IndexOfName converter are both given this same array.
			state.Names = new string[]
			{
				"",
				ResourceStrings.LookupString(45289),
				ResourceStrings.LookupString(45281),
				ResourceStrings.LookupString(45268),
				ResourceStrings.LookupString(45257),
				ResourceStrings.LookupString(45114),
				ResourceStrings.LookupString(45097),
				ResourceStrings.LookupString(45076),
				ResourceStrings.LookupString(45068),
				ResourceStrings.LookupString(45061),
				ResourceStrings.LookupString(45178),
				ResourceStrings.LookupString(45174),
				ResourceStrings.LookupString(45167),
				ResourceStrings.LookupString(45154),
				ResourceStrings.LookupString(45146)
			};
			// The `??` assignment creates the ToCentsTextConverter delegate on first use and
			// stores it in a static field, so later imports reuse the same delegate instance. All
			// eight added columns share this converter and the UInt16 type.
			importer.AddHeaders(form, new string[]
			{
				ResourceStrings.LookupString(45135),
				ResourceStrings.LookupString(45129),
				ResourceStrings.LookupString(46015),
				ResourceStrings.LookupString(46007),
				ResourceStrings.LookupString(45996),
				ResourceStrings.LookupString(45989),
				ResourceStrings.LookupString(45983),
				ResourceStrings.LookupString(45972)
			}, MySqlDbType.UInt16, Program.ActionHandlers.ToCentsTextConverter ?? (Program.ActionHandlers.ToCentsTextConverter = new Func<string, object>(Program.ActionHandlers.Instance.ToCentsUInt16)));
			// This column is added after construction, and GetDictArr below requests it as its
			// second column.
			importer.AddHeader(form, ResourceStrings.LookupString(45965), MySqlDbType.VarChar, null);
			// The two requested columns come back in order: dicts[0] for the base column and
			// dicts[1] for the column just added by AddHeader.
			Dictionary<string, uint>[] dicts = importer.GetDictArr(fileName, new string[]
			{
				ResourceStrings.LookupString(45294),
				ResourceStrings.LookupString(45965)
			});
			Dictionary<string, uint> values = dicts[0];
			state.CodeMap = dicts[1];
			// values is used only for this check against Names and is not kept on state. The Names
			// check runs before the database code check.
			importer.InvalidValues(state.Names, values, ResourceStrings.LookupString(45956));
			importer.InvalidCodes(conn, ResourceStrings.LookupString(45965), state.CodeMap, ResourceStrings.LookupString(46069), ResourceStrings.LookupString(45187));
			// The two converters differ. The Names column maps text through IndexOfName, while the
			// added column maps through GetCode using state.CodeMap; both are stored as UByte.
			importer.SetValueFunc(ResourceStrings.LookupString(45294), MySqlDbType.UByte, new Func<string, object>(state.IndexOfName));
			importer.SetValueFunc(ResourceStrings.LookupString(45965), MySqlDbType.UByte, new Func<string, object>(state.GetCode));
			importer.ImportRows(conn, ResourceStrings.LookupString(46060), fileName, true);
			return string.Empty;
		}

		/// <summary>
		/// Streams a one-column workbook to state.ImportRow rather than using ImportRows. Eight
		/// MySQL parameters are created up front with zero or empty defaults and fixed types,
		/// together with a 15-slot Keys array, so that the state object carries one parameter set
		/// for the whole file.
		/// </summary>
		private static string ReadHeaderRows(TConnection conn, string fileName, NameValueCollection form)
		{
			Program.GroupRowImporter state = new Program.GroupRowImporter();
			TWebUtil.UploadPar(form, ResourceStrings.LookupString(46052));
			state.Importer = new ImportExcel(form, new string[]
			{
				ResourceStrings.LookupString(46045)
			}, MySqlDbType.VarChar, null);
			// state.Rows is taken from the importer's Headers once the importer has been
			// constructed with its single column.
			state.Rows = state.Importer.Headers;
			state.IdParam = TConnection.Parameter(ResourceStrings.LookupString(46038), MySqlDbType.UInt16, 0);
			state.KeyParam = TConnection.Parameter(ResourceStrings.LookupString(46037), MySqlDbType.VarChar, string.Empty);
			// NameParam is created with the same lookup key as the workbook's only column.
			state.NameParam = TConnection.Parameter(ResourceStrings.LookupString(46045), MySqlDbType.VarChar, string.Empty);
			state.ParentIdParam = TConnection.Parameter(ResourceStrings.LookupString(46030), MySqlDbType.UInt16, 0);
			state.LevelParam = TConnection.Parameter(ResourceStrings.LookupString(46025), MySqlDbType.UByte, 0);
			state.IsLeafParam = TConnection.Parameter(ResourceStrings.LookupString(46018), MySqlDbType.UByte, 0);
			state.NoteParam = TConnection.Parameter(ResourceStrings.LookupString(45881), MySqlDbType.VarChar, string.Empty);
			state.OrderParam = TConnection.Parameter(ResourceStrings.LookupString(45872), MySqlDbType.UByte, 0);
			// Keys starts as 15 empty strings. The array has a fixed length, so any index used on
			// it must stay between 0 and 14.
			state.Keys = new string[]
			{
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty
			};
			// state.Command is assigned only for the lifetime of this using block. ReadAll, whose
			// callback belongs to the same state object, therefore has to run inside it.
			using (new PooledCommand(conn, out state.Command))
			{
				state.Importer.ReadAll(fileName, new Action<IExcelDataReader>(state.ImportRow));
			}
			return string.Empty;
		}

		/// <summary>
		/// Imports a six-column workbook whose default type is UInt16. Two columns are resolved to
		/// ids through the IdsByCode and IdsByName dictionaries, and one through the fixed Names
		/// list. Unlike the other ImportRows callers, this method passes false as the last argument
		/// of ImportRows.
		/// </summary>
		private static string ImportTwoColumnWorkbook(TConnection conn, string fileName, NameValueCollection form)
		{
			Program.LookupTables state = new Program.LookupTables();
			TWebUtil.UploadPar(form, ResourceStrings.LookupString(45867));
			ImportExcel importer = new ImportExcel(form, new string[]
			{
				ResourceStrings.LookupString(45856),
				ResourceStrings.LookupString(45853),
				ResourceStrings.LookupString(45845),
				ResourceStrings.LookupString(45839),
				ResourceStrings.LookupString(45832),
				ResourceStrings.LookupString(45829)
			}, MySqlDbType.UInt16, null);
			// The `??` assignment caches the delegate that wraps ToCentsUInt16Alt in the static
			// field ToByteConverter. That delegate is applied to one column as UInt16.
			importer.SetValueFunc(ResourceStrings.LookupString(45845), MySqlDbType.UInt16, Program.ActionHandlers.ToByteConverter ?? (Program.ActionHandlers.ToByteConverter = new Func<string, object>(Program.ActionHandlers.Instance.ToCentsUInt16Alt)));
			// The array overload applies one type and one converter to both listed columns.
			importer.SetValueFunc(new string[]
			{
				ResourceStrings.LookupString(45839),
				ResourceStrings.LookupString(45829)
			}, MySqlDbType.UByte, Program.ActionHandlers.ToDateIntConverter ?? (Program.ActionHandlers.ToDateIntConverter = new Func<string, object>(Program.ActionHandlers.Instance.ToByteText)));
			// Names has 16 entries with an empty string at index 0, so the first real name is at
			// index 1.
			state.Names = new string[]
			{
				"",
				ResourceStrings.LookupString(45824),
				ResourceStrings.LookupString(45941),
				ResourceStrings.LookupString(45926),
				ResourceStrings.LookupString(45921),
				ResourceStrings.LookupString(45909),
				ResourceStrings.LookupString(45895),
				ResourceStrings.LookupString(45753),
				ResourceStrings.LookupString(45739),
				ResourceStrings.LookupString(45728),
				ResourceStrings.LookupString(45721),
				ResourceStrings.LookupString(45710),
				ResourceStrings.LookupString(45703),
				ResourceStrings.LookupString(45820),
				ResourceStrings.LookupString(45811),
				ResourceStrings.LookupString(45803)
			};
			// Here the IndexOfName converter is installed before GetDictArr runs, whereas the id
			// converters are installed only after the dictionaries they use have been assigned.
			importer.SetValueFunc(ResourceStrings.LookupString(45832), MySqlDbType.UByte, new Func<string, object>(state.IndexOfName));
			Dictionary<string, uint>[] dicts = importer.GetDictArr(fileName, new string[]
			{
				ResourceStrings.LookupString(45856),
				ResourceStrings.LookupString(45853),
				ResourceStrings.LookupString(45832)
			});
			// dicts follows the request order: code column, name column, then the value column
			// checked against Names.
			state.IdsByCode = dicts[0];
			state.IdsByName = dicts[1];
			Dictionary<string, uint> values = dicts[2];
			// Both database checks pass the same final lookup key and differ in the column, the
			// dictionary and the third key.
			importer.InvalidCodes(conn, ResourceStrings.LookupString(45856), state.IdsByCode, ResourceStrings.LookupString(45796), ResourceStrings.LookupString(45787));
			importer.InvalidCodes(conn, ResourceStrings.LookupString(45853), state.IdsByName, ResourceStrings.LookupString(45780), ResourceStrings.LookupString(45787));
			importer.InvalidValues(state.Names, values, ResourceStrings.LookupString(45772));
			importer.SetValueFunc(ResourceStrings.LookupString(45856), MySqlDbType.UInt16, new Func<string, object>(state.GetIdByCode));
			importer.SetValueFunc(ResourceStrings.LookupString(45853), MySqlDbType.UInt16, new Func<string, object>(state.GetIdByName));
			importer.ImportRows(conn, ResourceStrings.LookupString(45766), fileName, false);
			return string.Empty;
		}

		/// <summary>
		/// Imports a one-column workbook through state.ImportRow. The value of one extra form field
		/// is parsed and stored in a UInt16 parameter that sits beside the per-row UInt32 id
		/// parameter.
		/// </summary>
		private static string ImportSingleValueWorkbook(TConnection conn, string fileName, NameValueCollection form)
		{
			Program.CodeRowImporter state = new Program.CodeRowImporter();
			TWebUtil.UploadPar(form, ResourceStrings.LookupString(45630));
			// ushort.Parse throws if the form value is missing, is not numeric, or falls outside 0
			// to 65535. Because this happens before the importer is built, such a failure stops
			// the import before the file is read.
			ushort extra = ushort.Parse(TWebUtil.UploadPar(form, ResourceStrings.LookupString(45623)));
			state.Importer = new ImportExcel(form, new string[]
			{
				ResourceStrings.LookupString(45614)
			}, MySqlDbType.VarChar, null);
			state.Rows = state.Importer.Headers;
			state.IdParam = TConnection.Parameter(ResourceStrings.LookupString(45606), MySqlDbType.UInt32, 0);
			// ExtraParam reuses the form field key as its parameter name and starts with the
			// parsed value rather than zero.
			state.ExtraParam = TConnection.Parameter(ResourceStrings.LookupString(45623), MySqlDbType.UInt16, extra);
			using (new PooledCommand(conn, out state.Command))
			{
				state.Importer.ReadAll(fileName, new Action<IExcelDataReader>(state.ImportRow));
			}
			return string.Empty;
		}

		/// <summary>
		/// Imports a one-column workbook through state.ImportRow. Four form values are parsed into
		/// typed parameters, and these start with the submitted values while the id parameter
		/// starts at 0.
		/// </summary>
		private static string ImportTimedWorkbook(TConnection conn, string fileName, NameValueCollection form)
		{
			Program.LinkRowImporter state = new Program.LinkRowImporter();
			TWebUtil.UploadPar(form, ResourceStrings.LookupString(45602));
			// Each Parse call throws on text that does not fit its type. For example, a value of
			// 300 fails byte.Parse for name but would pass ushort.Parse.
			int first = int.Parse(TWebUtil.UploadPar(form, ResourceStrings.LookupString(45595)));
			byte name = byte.Parse(TWebUtil.UploadPar(form, ResourceStrings.LookupString(45588)));
			ushort value = ushort.Parse(TWebUtil.UploadPar(form, ResourceStrings.LookupString(45578)));
			ushort flag = ushort.Parse(TWebUtil.UploadPar(form, ResourceStrings.LookupString(45571)));
			state.Importer = new ImportExcel(form, new string[]
			{
				ResourceStrings.LookupString(45692)
			}, MySqlDbType.VarChar, null);
			state.Rows = state.Importer.Headers;
			state.IdParam = TConnection.Parameter(ResourceStrings.LookupString(45689), MySqlDbType.UInt32, 0);
			// Each of these four parameters reuses the key of the form field it was parsed from.
			state.CodeParam = TConnection.Parameter(ResourceStrings.LookupString(45595), MySqlDbType.Int32, first);
			state.NameParam = TConnection.Parameter(ResourceStrings.LookupString(45588), MySqlDbType.UByte, name);
			state.ValueParam = TConnection.Parameter(ResourceStrings.LookupString(45578), MySqlDbType.UInt16, value);
			state.FlagParam = TConnection.Parameter(ResourceStrings.LookupString(45571), MySqlDbType.UInt16, flag);
			using (new PooledCommand(conn, out state.Command))
			{
				state.Importer.ReadAll(fileName, new Action<IExcelDataReader>(state.ImportRow));
			}
			return string.Empty;
		}

		/// <summary>
		/// Imports a 13-column workbook through BulkImportScope.SaveGradeControl. Before any row is
		/// read, the method checks four id columns against the database and two columns against the
		/// Regions list, installs converters for the columns, and loads all existing rows into
		/// RowsById. It also creates 13 MySQL parameters that the scope's command can use.
		/// </summary>
		private static string ImportBulkWorkbook(TConnection conn, string fileName, NameValueCollection form)
		{
			Program.BulkImportState state = new Program.BulkImportState();
			TWebUtil.UploadPar(form, ResourceStrings.LookupString(45685));
			state.Importer = new ImportExcel(form, new string[]
			{
				ResourceStrings.LookupString(45674),
				ResourceStrings.LookupString(45670),
				ResourceStrings.LookupString(45665),
				ResourceStrings.LookupString(45656),
				ResourceStrings.LookupString(45648),
				ResourceStrings.LookupString(45642),
				ResourceStrings.LookupString(45637),
				ResourceStrings.LookupString(46524),
				ResourceStrings.LookupString(46519),
				ResourceStrings.LookupString(46510),
				ResourceStrings.LookupString(46505),
				ResourceStrings.LookupString(46499),
				ResourceStrings.LookupString(46490)
			}, MySqlDbType.UInt16, null);
			// Level comes from a form field; byte.Parse throws for anything outside 0 to 255.
			state.Level = byte.Parse(TWebUtil.UploadPar(form, ResourceStrings.LookupString(46485)));
			// Regions has 49 entries with an empty string at index 0. Two columns are checked
			// against it and converted through IndexOfRegion.
			state.Regions = new string[]
			{
				"",
				ResourceStrings.LookupString(46479),
				ResourceStrings.LookupString(46470),
				ResourceStrings.LookupString(46465),
				ResourceStrings.LookupString(46580),
				ResourceStrings.LookupString(46568),
				ResourceStrings.LookupString(46560),
				ResourceStrings.LookupString(46542),
				ResourceStrings.LookupString(46395),
				ResourceStrings.LookupString(46366),
				ResourceStrings.LookupString(46336),
				ResourceStrings.LookupString(46455),
				ResourceStrings.LookupString(46444),
				ResourceStrings.LookupString(46434),
				ResourceStrings.LookupString(46426),
				ResourceStrings.LookupString(46412),
				ResourceStrings.LookupString(46260),
				ResourceStrings.LookupString(46236),
				ResourceStrings.LookupString(46222),
				ResourceStrings.LookupString(46212),
				ResourceStrings.LookupString(46317),
				ResourceStrings.LookupString(46299),
				ResourceStrings.LookupString(46280),
				ResourceStrings.LookupString(46140),
				ResourceStrings.LookupString(46134),
				ResourceStrings.LookupString(46123),
				ResourceStrings.LookupString(46106),
				ResourceStrings.LookupString(46096),
				ResourceStrings.LookupString(46084),
				ResourceStrings.LookupString(46200),
				ResourceStrings.LookupString(46197),
				ResourceStrings.LookupString(46186),
				ResourceStrings.LookupString(46179),
				ResourceStrings.LookupString(46144),
				ResourceStrings.LookupString(47030),
				ResourceStrings.LookupString(47025),
				ResourceStrings.LookupString(47023),
				ResourceStrings.LookupString(47015),
				ResourceStrings.LookupString(46989),
				ResourceStrings.LookupString(46979),
				ResourceStrings.LookupString(47087),
				ResourceStrings.LookupString(47080),
				ResourceStrings.LookupString(47062),
				ResourceStrings.LookupString(47052),
				ResourceStrings.LookupString(47049),
				ResourceStrings.LookupString(46910),
				ResourceStrings.LookupString(46900),
				ResourceStrings.LookupString(46888),
				ResourceStrings.LookupString(46878)
			};
			// Six columns are requested, and dicts[0] to dicts[5] follow that order: four id
			// columns, then the two region columns.
			Dictionary<string, uint>[] dicts = state.Importer.GetDictArr(fileName, new string[]
			{
				ResourceStrings.LookupString(45674),
				ResourceStrings.LookupString(45670),
				ResourceStrings.LookupString(45665),
				ResourceStrings.LookupString(45656),
				ResourceStrings.LookupString(46499),
				ResourceStrings.LookupString(46490)
			});
			state.StatusCodes = dicts[0];
			state.RegionIds = dicts[1];
			state.CityIds = dicts[2];
			state.DistrictIds = dicts[3];
			// The two region dictionaries are used only for the InvalidValues checks and are not
			// kept on state.
			Dictionary<string, uint> firstRegions = dicts[4];
			Dictionary<string, uint> secondRegions = dicts[5];
			state.Importer.InvalidCodes(conn, ResourceStrings.LookupString(45674), state.StatusCodes, ResourceStrings.LookupString(46869), ResourceStrings.LookupString(46861));
			state.Importer.InvalidCodes(conn, ResourceStrings.LookupString(45670), state.RegionIds, ResourceStrings.LookupString(46854), ResourceStrings.LookupString(46861));
			state.Importer.InvalidCodes(conn, ResourceStrings.LookupString(45665), state.CityIds, ResourceStrings.LookupString(46849), ResourceStrings.LookupString(46861));
			state.Importer.InvalidCodes(conn, ResourceStrings.LookupString(45656), state.DistrictIds, ResourceStrings.LookupString(46968), ResourceStrings.LookupString(46861));
			state.Importer.InvalidValues(state.Regions, firstRegions, ResourceStrings.LookupString(46960));
			state.Importer.InvalidValues(state.Regions, secondRegions, ResourceStrings.LookupString(46952));
			// The converter types differ by column: the first id column is stored as UInt32 and
			// the other three as UInt16.
			state.Importer.SetValueFunc(ResourceStrings.LookupString(45674), MySqlDbType.UInt32, new Func<string, object>(state.GetStatusCode));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(45670), MySqlDbType.UInt16, new Func<string, object>(state.GetRegionId));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(45665), MySqlDbType.UInt16, new Func<string, object>(state.GetCityId));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(45656), MySqlDbType.UInt16, new Func<string, object>(state.GetDistrictId));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(45648), MySqlDbType.UInt16, Program.ActionHandlers.ToDecimalConverter ?? (Program.ActionHandlers.ToDecimalConverter = new Func<string, object>(Program.ActionHandlers.Instance.ToCentsUInt16Second)));
			// Six columns share the cached converter held in ToUIntConverter, which wraps
			// ToCustomText.
			state.Importer.SetValueFunc(new string[]
			{
				ResourceStrings.LookupString(45642),
				ResourceStrings.LookupString(45637),
				ResourceStrings.LookupString(46524),
				ResourceStrings.LookupString(46519),
				ResourceStrings.LookupString(46510),
				ResourceStrings.LookupString(46505)
			}, MySqlDbType.UInt16, Program.ActionHandlers.ToUIntConverter ?? (Program.ActionHandlers.ToUIntConverter = new Func<string, object>(Program.ActionHandlers.Instance.ToCustomText)));
			// Both region columns use IndexOfRegion and the UByte type.
			state.Importer.SetValueFunc(new string[]
			{
				ResourceStrings.LookupString(46499),
				ResourceStrings.LookupString(46490)
			}, MySqlDbType.UByte, new Func<string, object>(state.IndexOfRegion));
			// RowsById is filled from a query whose column 0 is the key and columns 1 to 4 fill
			// ClassInfo. If a key repeats, the indexer assignment keeps the last row read instead
			// of throwing.
			state.RowsById = new Dictionary<uint, Program.ClassInfo>();
			MySqlDataReader reader;
			using (new PooledReader(conn, out reader, ResourceStrings.LookupString(46937), Array.Empty<MySqlParameter>()))
			{
				while (reader.Read())
				{
					state.RowsById[reader.GetUInt32(0)] = new Program.ClassInfo
					{
						Level = reader.GetUInt16(1),
						Category = reader.GetByte(2),
						Track = reader.GetByte(3),
						Sequence = reader.GetUInt16(4)
					};
				}
			}
			// Parent starts with every field at zero before any row is imported.
			state.Parent = new Program.ClassInfo
			{
				Level = 0,
				Category = 0,
				Track = 0,
				Sequence = 0
			};
			// Several parameters reuse a column's lookup key as their name; for example, CodeParam
			// uses the key of the sixth column. All of them start at 0.
			state.IdParam = TConnection.Parameter(ResourceStrings.LookupString(46761), MySqlDbType.UInt32, 0);
			state.NameParam = TConnection.Parameter(ResourceStrings.LookupString(45656), MySqlDbType.UInt16, 0);
			state.CodeParam = TConnection.Parameter(ResourceStrings.LookupString(45642), MySqlDbType.UInt16, 0);
			state.RegionParam = TConnection.Parameter(ResourceStrings.LookupString(45637), MySqlDbType.UInt16, 0);
			state.CityParam = TConnection.Parameter(ResourceStrings.LookupString(46524), MySqlDbType.UInt16, 0);
			state.DistrictParam = TConnection.Parameter(ResourceStrings.LookupString(46519), MySqlDbType.UInt16, 0);
			state.ZipParam = TConnection.Parameter(ResourceStrings.LookupString(46510), MySqlDbType.UInt16, 0);
			state.AddressParam = TConnection.Parameter(ResourceStrings.LookupString(46505), MySqlDbType.UInt16, 0);
			state.PhoneParam = TConnection.Parameter(ResourceStrings.LookupString(45648), MySqlDbType.UInt16, 0);
			state.EmailParam = TConnection.Parameter(ResourceStrings.LookupString(46499), MySqlDbType.UByte, 0);
			state.FlagParam = TConnection.Parameter(ResourceStrings.LookupString(46490), MySqlDbType.UByte, 0);
			state.CountParam = TConnection.Parameter(ResourceStrings.LookupString(46485), MySqlDbType.UByte, 0);
			state.OwnerParam = TConnection.Parameter(ResourceStrings.LookupString(46751), MySqlDbType.UInt32, 0);
			state.Rows = state.Importer.Headers;
			// The scope holds the state as Context and receives the pooled command. Because the
			// command is only valid inside the using block below, the whole file is read there.
			Program.BulkImportScope scope = new Program.BulkImportScope();
			scope.Context = state;
			using (new PooledCommand(conn, out scope.Command))
			{
				scope.Context.Importer.ReadAll(fileName, new Action<IExcelDataReader>(scope.SaveGradeControl));
			}
			return string.Empty;
		}

		/// <summary>
		/// Imports a seven-column workbook through AdjustmentImporter.ImportAdjustments. Three id
		/// columns are checked against the database, and one column is checked against three fixed
		/// strings. Existing records are loaded into RecordsById and the next sequence number is
		/// queried; the previous-balance cache is cleared only after ReadAll returns normally.
		/// </summary>
		private static string ImportPriceWorkbook(TConnection conn, string fileName, NameValueCollection form)
		{
			Program.ImportContext state = new Program.ImportContext();
			// The connection is stored on state because the checks, the record query and the
			// scope's command below all take it from state.Connection.
			state.Connection = conn;
			TWebUtil.UploadPar(form, ResourceStrings.LookupString(46746));
			state.Importer = new ImportExcel(form, new string[]
			{
				ResourceStrings.LookupString(46739),
				ResourceStrings.LookupString(46735),
				ResourceStrings.LookupString(46726),
				ResourceStrings.LookupString(46845),
				ResourceStrings.LookupString(46841),
				ResourceStrings.LookupString(46834),
				ResourceStrings.LookupString(46829)
			}, MySqlDbType.UInt16, null);
			Dictionary<string, uint>[] dicts = state.Importer.GetDictArr(fileName, new string[]
			{
				ResourceStrings.LookupString(46739),
				ResourceStrings.LookupString(46735),
				ResourceStrings.LookupString(46845),
				ResourceStrings.LookupString(46829)
			});
			state.DeptIds = dicts[0];
			state.ProductIds = dicts[1];
			state.LevelIds = dicts[2];
			Dictionary<string, uint> values = dicts[3];
			state.Importer.InvalidCodes(state.Connection, ResourceStrings.LookupString(46739), state.DeptIds, ResourceStrings.LookupString(46825), ResourceStrings.LookupString(46817));
			state.Importer.InvalidCodes(state.Connection, ResourceStrings.LookupString(46735), state.ProductIds, ResourceStrings.LookupString(46810), ResourceStrings.LookupString(46817));
			state.Importer.InvalidCodes(state.Connection, ResourceStrings.LookupString(46845), state.LevelIds, ResourceStrings.LookupString(46805), ResourceStrings.LookupString(46817));
			// The fourth requested column must match one of these three fixed strings; its
			// dictionary is used for nothing else.
			state.Importer.InvalidValues(new string[]
			{
				ResourceStrings.LookupString(46801),
				ResourceStrings.LookupString(46792),
				ResourceStrings.LookupString(46784)
			}, values, ResourceStrings.LookupString(46651));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(46739), MySqlDbType.UInt32, new Func<string, object>(state.GetDeptId));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(46735), MySqlDbType.UInt16, new Func<string, object>(state.GetProductId));
			// GetOrAddNameId is bound to the one column that is not checked in advance by
			// InvalidCodes or InvalidValues.
			state.Importer.SetValueFunc(ResourceStrings.LookupString(46726), MySqlDbType.UInt16, new Func<string, object>(state.GetOrAddNameId));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(46845), MySqlDbType.UInt16, new Func<string, object>(state.GetLevelId));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(46841), MySqlDbType.Int32, Program.ActionHandlers.ToDateTextConverter ?? (Program.ActionHandlers.ToDateTextConverter = new Func<string, object>(Program.ActionHandlers.Instance.ToDateIntText)));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(46834), MySqlDbType.NewDecimal, Program.ActionHandlers.ToDecimalTextConverter ?? (Program.ActionHandlers.ToDecimalTextConverter = new Func<string, object>(Program.ActionHandlers.Instance.ToDecimalText)));
			// FieldIdCache starts empty for each import, so nothing cached in it carries over
			// between uploads.
			state.FieldIdCache = new Dictionary<ushort, ushort>();
			state.RecordsById = new Dictionary<uint, Program.ClassInfo>();
			MySqlDataReader dataReader;
			using (new PooledReader(state.Connection, out dataReader, ResourceStrings.LookupString(46647), Array.Empty<MySqlParameter>()))
			{
				// MyReader wraps the pooled MySqlDataReader, and the typed getters are called
				// through that wrapper.
				MyReader reader = new MyReader(dataReader);
				while (reader.Read())
				{
					// Duplicate ids in the query result overwrite earlier entries. Column 4 fills
					// Kind here, where the bulk import fills Sequence instead.
					state.RecordsById[reader.GetUInt32(0)] = new Program.ClassInfo
					{
						Level = reader.GetUInt16(1),
						Category = reader.GetByte(2),
						Track = reader.GetByte(3),
						Kind = reader.GetByte(4)
					};
				}
			}
			state.DefaultRecord = new Program.ClassInfo
			{
				Level = 0,
				Category = 0,
				Track = 0,
				Kind = 0
			};
			Program.AdjustmentImporter scope = new Program.AdjustmentImporter();
			scope.Context = state;
			// The parameters are created inside the using block after scope.Command has been
			// assigned, and the NextSeq query runs on that same command.
			using (new PooledCommand(scope.Context.Connection, out scope.Command))
			{
				scope.ResultParam = TConnection.Parameter(ResourceStrings.LookupString(46682), MySqlDbType.UInt32, 0);
				scope.IdParam = TConnection.Parameter(ResourceStrings.LookupString(46739), MySqlDbType.UInt32, 0);
				scope.CategoryParam = TConnection.Parameter(ResourceStrings.LookupString(46735), MySqlDbType.UInt16, 0);
				scope.CourseParam = TConnection.Parameter(ResourceStrings.LookupString(46845), MySqlDbType.UInt16, 0);
				scope.DeptParam = TConnection.Parameter(ResourceStrings.LookupString(46675), MySqlDbType.UInt16, 0);
				scope.CountParam = TConnection.Parameter(ResourceStrings.LookupString(46841), MySqlDbType.Int32, 0);
				scope.AmountParam = TConnection.Parameter(ResourceStrings.LookupString(46834), MySqlDbType.NewDecimal, 0);
				scope.SeqParam = TConnection.Parameter(ResourceStrings.LookupString(46726), MySqlDbType.UInt16, 0);
				// SubjectParam starts at (byte)7, while every other parameter here starts at 0.
				scope.SubjectParam = TConnection.Parameter(ResourceStrings.LookupString(46671), MySqlDbType.UByte, (byte)7);
				scope.CodeParam = TConnection.Parameter(ResourceStrings.LookupString(46663), MySqlDbType.UByte, 0);
				scope.LevelParam = TConnection.Parameter(ResourceStrings.LookupString(35262), MySqlDbType.UByte, 0);
				scope.GroupParam = TConnection.Parameter(ResourceStrings.LookupString(35259), MySqlDbType.UByte, 0);
				// NextSeq is read once, before any row is processed, and is converted with
				// TConvert.ToUInt.
				object nextSeq = TConnection.NewScalar(scope.Command, ResourceStrings.LookupString(35250), Array.Empty<MySqlParameter>());
				scope.NextSeq = TConvert.ToUInt(nextSeq);
				scope.Rows = scope.Context.Importer.Headers;
				scope.Context.Importer.ReadAll(fileName, new Action<IExcelDataReader>(scope.ImportAdjustments));
			}
			// This line is reached only if ReadAll returns without throwing, so a failed import
			// leaves the cache as it was.
			Lookup.PrevBalCache.Clear(true);
			return string.Empty;
		}

		/// <summary>
		/// Imports a ten-column workbook through ExtendedImportScope.ImportGrades. The flow is the
		/// same as the price import: six columns are checked against the database, converters are
		/// installed per column, RecordsById is loaded, and parameters are created inside the
		/// pooled command's using block. ReversalParam starts at (byte)3.
		/// </summary>
		private static string ImportExtendedWorkbook(TConnection conn, string fileName, NameValueCollection form)
		{
			Program.ExtendedImportState state = new Program.ExtendedImportState();
			state.Connection = conn;
			TWebUtil.UploadPar(form, ResourceStrings.LookupString(35216));
			state.Importer = new ImportExcel(form, new string[]
			{
				ResourceStrings.LookupString(35209),
				ResourceStrings.LookupString(35327),
				ResourceStrings.LookupString(35323),
				ResourceStrings.LookupString(35314),
				ResourceStrings.LookupString(35310),
				ResourceStrings.LookupString(35307),
				ResourceStrings.LookupString(35303),
				ResourceStrings.LookupString(35293),
				ResourceStrings.LookupString(35286),
				ResourceStrings.LookupString(35281)
			}, MySqlDbType.UInt16, null);
			// Six columns are requested, and dicts[0] to dicts[5] map to DeptIds through
			// SubjectIds in that order.
			Dictionary<string, uint>[] dicts = state.Importer.GetDictArr(fileName, new string[]
			{
				ResourceStrings.LookupString(35327),
				ResourceStrings.LookupString(35323),
				ResourceStrings.LookupString(35314),
				ResourceStrings.LookupString(35310),
				ResourceStrings.LookupString(35307),
				ResourceStrings.LookupString(35281)
			});
			state.DeptIds = dicts[0];
			state.ProductIds = dicts[1];
			state.CourseIds = dicts[2];
			state.GradeIds = dicts[3];
			state.LevelIds = dicts[4];
			state.SubjectIds = dicts[5];
			state.Importer.InvalidCodes(state.Connection, ResourceStrings.LookupString(35327), state.DeptIds, ResourceStrings.LookupString(35274), ResourceStrings.LookupString(35266));
			state.Importer.InvalidCodes(state.Connection, ResourceStrings.LookupString(35323), state.ProductIds, ResourceStrings.LookupString(35135), ResourceStrings.LookupString(35266));
			state.Importer.InvalidCodes(state.Connection, ResourceStrings.LookupString(35314), state.CourseIds, ResourceStrings.LookupString(35126), ResourceStrings.LookupString(35266));
			state.Importer.InvalidCodes(state.Connection, ResourceStrings.LookupString(35310), state.GradeIds, ResourceStrings.LookupString(35122), ResourceStrings.LookupString(35266));
			state.Importer.InvalidCodes(state.Connection, ResourceStrings.LookupString(35307), state.LevelIds, ResourceStrings.LookupString(35119), ResourceStrings.LookupString(35266));
			state.Importer.InvalidCodes(state.Connection, ResourceStrings.LookupString(35115), state.SubjectIds, ResourceStrings.LookupString(35109), ResourceStrings.LookupString(35266));
			// The first column has no lookup dictionary and is converted directly to UInt32 by the
			// cached ToUIntText delegate.
			state.Importer.SetValueFunc(ResourceStrings.LookupString(35209), MySqlDbType.UInt32, Program.ActionHandlers.ToUIntTextConverter ?? (Program.ActionHandlers.ToUIntTextConverter = new Func<string, object>(Program.ActionHandlers.Instance.ToUIntText)));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(35327), MySqlDbType.UInt32, new Func<string, object>(state.GetDeptId));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(35323), MySqlDbType.UInt16, new Func<string, object>(state.GetProductId));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(35314), MySqlDbType.UInt16, new Func<string, object>(state.GetCourseId));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(35310), MySqlDbType.UByte, new Func<string, object>(state.GetGradeId));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(35307), MySqlDbType.UInt16, new Func<string, object>(state.GetLevelId));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(35303), MySqlDbType.UInt16, new Func<string, object>(state.GetOrAddNameId));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(35293), MySqlDbType.Int32, Program.ActionHandlers.ToByteTextConverter ?? (Program.ActionHandlers.ToByteTextConverter = new Func<string, object>(Program.ActionHandlers.Instance.ToDateIntTextAlt)));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(35286), MySqlDbType.NewDecimal, Program.ActionHandlers.ToCentsTextConverterAlt ?? (Program.ActionHandlers.ToCentsTextConverterAlt = new Func<string, object>(Program.ActionHandlers.Instance.ToDecimalTextAlt)));
			state.Importer.SetValueFunc(ResourceStrings.LookupString(35281), MySqlDbType.UInt16, new Func<string, object>(state.GetSubjectId));
			state.RecordsById = new Dictionary<uint, Program.ClassInfo>();
			MySqlDataReader dataReader;
			using (new PooledReader(state.Connection, out dataReader, ResourceStrings.LookupString(35102), Array.Empty<MySqlParameter>()))
			{
				MyReader reader = new MyReader(dataReader);
				while (reader.Read())
				{
					state.RecordsById[reader.GetUInt32(0)] = new Program.ClassInfo
					{
						Level = reader.GetUInt16(1),
						Category = reader.GetByte(2),
						Track = reader.GetByte(3),
						Kind = reader.GetByte(4)
					};
				}
			}
			state.DefaultRecord = new Program.ClassInfo
			{
				Level = 0,
				Category = 0,
				Track = 0,
				Kind = 0
			};
			Program.ExtendedImportScope scope = new Program.ExtendedImportScope();
			scope.Context = state;
			using (new PooledCommand(scope.Context.Connection, out scope.Command))
			{
				// IdParam is Int32 here, although the converter for the same column produces a
				// UInt32 type.
				scope.IdParam = TConnection.Parameter(ResourceStrings.LookupString(35209), MySqlDbType.Int32, 0);
				scope.RecordIdParam = TConnection.Parameter(ResourceStrings.LookupString(35327), MySqlDbType.UInt32, 0);
				scope.CourseParam = TConnection.Parameter(ResourceStrings.LookupString(35323), MySqlDbType.UInt16, 0);
				scope.CategoryParam = TConnection.Parameter(ResourceStrings.LookupString(35314), MySqlDbType.UInt16, 0);
				scope.TypeParam = TConnection.Parameter(ResourceStrings.LookupString(35310), MySqlDbType.UByte, 0);
				scope.ItemParam = TConnection.Parameter(ResourceStrings.LookupString(35307), MySqlDbType.UInt16, 0);
				scope.GroupParam = TConnection.Parameter(ResourceStrings.LookupString(35303), MySqlDbType.UInt16, 0);
				scope.CountParam = TConnection.Parameter(ResourceStrings.LookupString(35293), MySqlDbType.Int32, 0);
				scope.AmountParam = TConnection.Parameter(ResourceStrings.LookupString(35286), MySqlDbType.NewDecimal, 0);
				scope.SeqParam = TConnection.Parameter(ResourceStrings.LookupString(35281), MySqlDbType.UInt16, 0);
				// ReversalParam starts at (byte)3, while the other parameters start at 0.
				scope.ReversalParam = TConnection.Parameter(ResourceStrings.LookupString(35141), MySqlDbType.UByte, (byte)3);
				scope.CodeParam = TConnection.Parameter(ResourceStrings.LookupString(35005), MySqlDbType.UByte, 0);
				scope.LevelParam = TConnection.Parameter(ResourceStrings.LookupString(34996), MySqlDbType.UByte, 0);
				scope.NameParam = TConnection.Parameter(ResourceStrings.LookupString(34993), MySqlDbType.UByte, 0);
				scope.Rows = scope.Context.Importer.Headers;
				scope.Context.Importer.ReadAll(fileName, new Action<IExcelDataReader>(scope.ImportGrades));
			}
			// As in the price import, the cache is cleared only after ReadAll returns normally.
			Lookup.PrevBalCache.Clear(true);
			return string.Empty;
		}

		/// <summary>
		/// Turns rate text into hundredths stored in a ushort. An empty string or any of five
		/// listed strings gives 0. Other text goes through TConvert.ToDecimal and is multiplied by
		/// 100. For example, "12.5" gives 1250 and "12.345" gives 1234, because the
		/// decimal-to-ushort cast truncates toward zero. Results of 65536 or more, meaning text of
		/// 655.36 or more, make the cast throw OverflowException.
		/// </summary>
		private static ushort ParseRate(string text)
		{
			if (text == string.Empty
				|| text == ResourceStrings.LookupString(34984)
				|| text == ResourceStrings.LookupString(34980)
				|| text == ResourceStrings.LookupString(34977)
				|| text == ResourceStrings.LookupString(34973)
				|| text == ResourceStrings.LookupString(34966))
			{
				return 0;
			}
			return (ushort)(TConvert.ToDecimal(text) * 100m);
		}

		private static string BuildMissingCodeList(TConnection conn, string tableName, HashSet<string> codes)
		{
			// An empty set returns string.Empty before any identifier check or database call is
			// made.
			if (codes.Count == 0)
			{
				return string.Empty;
			}
			// tableName is joined into the SQL text, so every character is checked first: anything
			// other than a letter, digit, underscore, dot or backtick throws ArgumentException. A
			// null tableName skips this check.
			if (tableName != null)
			{
				foreach (char ch in tableName)
				{
					if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '.' && ch != '`')
					{
						throw new ArgumentException("Invalid identifier.", nameof(tableName));
					}
				}
			}
			// A single VarChar parameter is reused for every code, with its Value replaced on each
			// pass of the loop.
			MySqlParameter codeParam = TConnection.Parameter(ResourceStrings.LookupString(34964), MySqlDbType.VarChar, string.Empty);
			StringBuilder missing = new StringBuilder();
			MySqlCommand command;
			using (new PooledCommand(conn, out command))
			{
				// Each distinct code runs its own query on the pooled command. HashSet enumeration
				// order is not guaranteed, so the order of the missing list can differ from the
				// order in which codes were added.
				foreach (string code in codes)
				{
					codeParam.Value = code;
					// A null scalar result counts the code as missing, and a separator string is
					// prepended to that code in the list.
					if (TConnection.NewScalar(command, ResourceStrings.LookupString(34961) + tableName + ResourceStrings.LookupString(34945), new MySqlParameter[] { codeParam }) == null)
					{
						missing.Append(ResourceStrings.LookupString(35055) + code);
					}
				}
			}
			if (missing.Length > 0)
			{
				// Remove(0, 2) drops the first two characters, which the code treats as the
				// separator added before the first missing code, and the rest is returned.
				return missing.Remove(0, 2).ToString();
			}
			return string.Empty;
		}
	}
}
