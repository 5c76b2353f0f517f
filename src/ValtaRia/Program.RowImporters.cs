/*
 * Loads spreadsheet rows, read one at a time through ExcelDataReader, into MySQL tables.
 * ImportJob.ImportRow takes a wide row of person data, turns its lookup texts into ids, and
 * collects the fields through TString.AddField. It then inserts or updates a master record keyed
 * by the row's code, and after that a person record keyed by the resulting id. GroupRowImporter
 * builds a parent/child hierarchy from the numeric prefix in front of each name, using a Keys
 * array that carries state from one row to the next. CodeRowImporter and LinkRowImporter resolve a
 * code to an id and insert a row only when a lookup finds none. The small holder classes map
 * upper-cased text to ids or indexes for the importers' shared dictionaries and parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDataReader;
using MySqlConnector;
using ValtaRia;

namespace ValtaRia
{
	public partial class Program
	{
		private sealed partial class ImportJob
		{
			/// <summary>
			/// Handles one spreadsheet row in a fixed order. Column texts are read first, then
			/// every lookup id is resolved, then field lists are built, then the master row is
			/// written, then the person row. The person write needs the master id, and the AddField
			/// calls need the resolved ids, so the steps can't be reordered.
			/// </summary>
			internal void ImportRow(IExcelDataReader reader)
			{
				// Fills Batch.Rows from the reader's current record. Every fixed column index
				// below reads that list, so the indexes depend on how the importer was set up.
				Batch.Importer.SetValues(reader);
				var rows = Batch.Rows;
				// A blank code in column 0 skips the row, so nothing is written for it.
				string code = rows[0].StrValue;
				if (code.Length == 0)
					return;
				string fullName = rows[1].StrValue;
				string lastName = TString.Proper(rows[2].StrValue, false);
				string firstName = TString.Proper(rows[3].StrValue, false);
				string middleName = TString.Proper(rows[4].StrValue, false);
				// Upper-casing lets the parsers match regardless of case. The upper-cased text is
				// also what AddField later receives as the field's text.
				string civilStatusText = rows[8].StrValue.ToUpper();
				string sexText = rows[9].StrValue.ToUpper();
				string birthdate = rows[10].StrValue;
				string employmentStatus = rows[11].StrValue;
				string designation = rows[12].StrValue;
				// Unboxing casts like this one need the boxed value to be exactly a ushort, or
				// they throw InvalidCastException. The byte and ushort casts further down follow
				// the same rule.
				ushort departId = (ushort) rows[13].Value;
				ushort genAreaId = (ushort) rows[14].Value;
				string column15 = rows[15].StrValue;
				string presentAddress = rows[16].StrValue;
				string assignment = rows[17].StrValue;
				// ParseName splits one cell into three parts. Each part is stored as its own
				// person field, and the same is done for column 24.
				string parsedA1, parsedA2, parsedA3;
				TString.ParseName(rows[21].StrValue, out parsedA1, out parsedA2, out parsedA3);
				string column23 = rows[23].StrValue;
				string parsedB1, parsedB2, parsedB3;
				TString.ParseName(rows[24].StrValue, out parsedB1, out parsedB2, out parsedB3);
				string column26 = rows[26].StrValue;
				string column29 = rows[29].StrValue;
				string column31 = rows[31].StrValue;
				string column32 = rows[32].StrValue;
				string column33 = rows[33].StrValue;
				string column35 = rows[35].StrValue;
				string column36 = rows[36].StrValue;
				string column38 = rows[38].StrValue;
				string column39 = rows[39].StrValue;
				string column42 = rows[42].StrValue;
				string column43 = rows[43].StrValue;
				string column44 = rows[44].StrValue;
				// Column 47 is read twice. This text is passed as the AddField text for three HDMF
				// fields, and the numeric code comes from the same cell's Value further down.
				string hdmfCodeText = rows[47].StrValue;
				string column49 = rows[49].StrValue;
				// populate empty fullname with parsed last, first, and middle names
				if (fullName.Length == 0 && lastName.Length > 0 && firstName.Length > 0)
					fullName = TString.Proper(lastName + ResourceStrings.LookupString(62819) + firstName +
						ResourceStrings.LookupString(62814) + TString.MiddleInitial(middleName), false);
				CivilStatus civilStatus = ParseCivilStatus(civilStatusText);
				Sex sex = ParseSex(sexText);
				// Only the converted int is stored as the birthdate value. The raw text is kept
				// for AddField.
				int birthday = TConvert.ToDateInt(birthdate);
				// Employment status text is resolved to an id, and that id is later stored as a
				// ushort.
				TSql.IdCreated employmentId = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62812), employmentStatus, false);
				// When both a designation and a nonzero department are present, the first word of
				// the department's name is added after a separator. The same designation under two
				// departments then resolves to two different ids.
				if (designation.Length > 0 && departId != 0)
					designation = designation + ResourceStrings.LookupString(62819) +
						TString.FirstWord(TSql.GetNameFromId(Command, ResourceStrings.LookupString(62807), departId),
							ResourceStrings.LookupString(62796));
				TSql.IdCreated designationId = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62794), designation, false);
				// The general area name is looked up by id and then resolved to an id again,
				// through the same lookup string used for employment status.
				string genAreaName = TSql.GetNameFromId(Command, ResourceStrings.LookupString(62789), genAreaId);
				TSql.IdCreated genAreaNameId = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62812), genAreaName, false);

				// street and town are reused as out variables by every later ExtractAddress call.
				// Only town is kept from those later calls, and street is overwritten.
				string street, town;
				TString.ExtractAddress(presentAddress, out street, out town,
					ResourceStrings.LookupString(62646), Batch.Processed, Batch.Skipped);
				TSql.IdCreated presentStreetId = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62794), street, false);
				TSql.IdCreated presentTownId = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62812), town, false);
				TSql.IdCreated assignmentId = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62630), assignment, false);
				ushort column18Value = (ushort) rows[18].Value;
				TSql.IdCreated column23Id = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62623), column23, false);
				TSql.IdCreated column26Id = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62623), column26, false);
				TSql.IdCreated column29Id = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62623), column29, false);
				// Converted the same way as the birthdate. The raw text of column 31 is kept for
				// AddField.
				int date31 = TConvert.ToDateInt(column31);
				TSql.IdCreated column32Id = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62610), column32, true);
				// The later address cells pass 0 and Batch.Total where the present address passes
				// Batch.Processed and Batch.Skipped.
				TString.ExtractAddress(column33, out street, out town,
					ResourceStrings.LookupString(62605), 0, Batch.Total);
				TSql.IdCreated place33Id = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62789), town, true);
				TSql.IdCreated column35Id = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62610), column35, true);
				TString.ExtractAddress(column36, out street, out town,
					ResourceStrings.LookupString(62715), 0, Batch.Total);
				TSql.IdCreated place36Id = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62789), town, true);
				TSql.IdCreated column38Id = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62610), column38, true);
				TString.ExtractAddress(column39, out street, out town,
					ResourceStrings.LookupString(62703), 0, Batch.Total);
				TSql.IdCreated place39Id = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62789), town, true);
				byte column41Value = (byte) rows[41].Value;
				TSql.IdCreated column42Id = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62610), column42, true);
				TString.ExtractAddress(column43, out street, out town,
					ResourceStrings.LookupString(62693), 0, Batch.Total);
				TSql.IdCreated place43Id = TSql.AddIdFromName(Command,
					ResourceStrings.LookupString(62789), town, true);
				ushort column44Value = TConvert.ToUShort(column44);
				byte column45Value = (byte) rows[45].Value;
				byte statusValue = (byte) rows[46].Value;
				ushort column48Value = (ushort) rows[48].Value;
				// hdmfCode is the key for the amount query below, and it is also stored as its own
				// field.
				ushort hdmfCode = (ushort) rows[47].Value;
				byte column49Value = TConvert.ToByte(column49);
				// Both amounts stay 0 when the query returns no row.
				byte hdmfAmt = 0, hdmfCompAmt = 0;
				// The using block closes the reader before the writes below. A MySQL connection
				// can't start another command while a reader is still open on it.
				using (MySqlDataReader dr = TConnection.NewReader(Command,
					ResourceStrings.LookupString(62681),
					new MySqlParameter[] { TConnection.Parameter(ResourceStrings.LookupString(62509), MySqlDbType.UInt16, hdmfCode) }))
					if (dr.Read())
					{
						// Only the first result row is read, and its first two columns must be
						// readable as bytes.
						hdmfAmt = dr.GetByte(0);
						hdmfCompAmt = dr.GetByte(1);
					}

				// AddField appends to these strings. Each master list has its first character
				// removed before use. The person insert uses its lists as they are, while the
				// person update removes the first character.
				string masterColumns = string.Empty, masterValues = string.Empty, masterUpdates = string.Empty;
				string personColumns = string.Empty, personValues = string.Empty, personUpdates = string.Empty;
				// populate the master table
				List<MySqlParameter> masterParams = new List<MySqlParameter>();
				List<MySqlParameter> personParams = new List<MySqlParameter>();
				// code is passed as both the text and the value. The VarChar fields below pass
				// null as the value.
				TString.AddField(ref masterColumns, ref masterValues, ref masterUpdates, masterParams, ResourceStrings.LookupString(62504), MySqlDbType.VarChar, code, code);
				TString.AddField(ref masterColumns, ref masterValues, ref masterUpdates, masterParams, ResourceStrings.LookupString(62501), MySqlDbType.VarChar, fullName, null);
				TString.AddField(ref masterColumns, ref masterValues, ref masterUpdates, masterParams, ResourceStrings.LookupString(62494), MySqlDbType.VarChar, middleName, null);
				TString.AddField(ref masterColumns, ref masterValues, ref masterUpdates, masterParams, ResourceStrings.LookupString(62485), MySqlDbType.UByte, rows[46].StrValue, statusValue);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(62476), MySqlDbType.VarChar, rows[5].StrValue, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(62470), MySqlDbType.VarChar, rows[6].StrValue, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(62464), MySqlDbType.VarChar, rows[7].StrValue, null);
				// The enum results are stored as bytes, so each parsed value must fit in 0–255.
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(62589), MySqlDbType.UByte, civilStatusText, (byte) civilStatus);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(62577), MySqlDbType.UByte, sexText, (byte) sex);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(62573), MySqlDbType.Int32, birthdate, birthday);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(62563), MySqlDbType.UInt16, employmentStatus, (ushort) employmentId.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(62550), MySqlDbType.UInt24, designation, designationId.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(62541), MySqlDbType.UInt16, rows[13].StrValue, departId);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63422), MySqlDbType.UInt16, genAreaName, genAreaId);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63407), MySqlDbType.UInt16, column15, TConvert.ToUShort(column15));
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63399), MySqlDbType.UInt24, genAreaName, genAreaNameId.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63387), MySqlDbType.UInt24, presentAddress, presentStreetId.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63377), MySqlDbType.UInt24, presentAddress, presentTownId.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(62630), MySqlDbType.UInt16, assignment, (ushort) assignmentId.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63364), MySqlDbType.UInt16, rows[18].StrValue, column18Value);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63480), MySqlDbType.VarChar, rows[19].StrValue, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63472), MySqlDbType.VarChar, rows[20].StrValue, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63458), MySqlDbType.VarChar, parsedA1, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63453), MySqlDbType.VarChar, parsedA2, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63445), MySqlDbType.VarChar, parsedA3, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63434), MySqlDbType.VarChar, rows[22].StrValue, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63429), MySqlDbType.UInt16, column23, (ushort) column23Id.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63295), MySqlDbType.VarChar, parsedB1, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63286), MySqlDbType.VarChar, parsedB2, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63278), MySqlDbType.VarChar, parsedB3, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63271), MySqlDbType.VarChar, rows[25].StrValue, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63262), MySqlDbType.UInt16, column26, (ushort) column26Id.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63256), MySqlDbType.VarChar, rows[27].StrValue, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63251), MySqlDbType.VarChar, rows[28].StrValue, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63242), MySqlDbType.UInt16, column29, (ushort) column29Id.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63236), MySqlDbType.VarChar, rows[30].StrValue, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63232), MySqlDbType.Int32, column31, date31);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63350), MySqlDbType.UInt16, column32, column32Id.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63340), MySqlDbType.UInt16, column33, place33Id.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63331), MySqlDbType.VarChar, rows[34].StrValue, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63320), MySqlDbType.UInt16, column35, column35Id.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63314), MySqlDbType.UInt16, column36, place36Id.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63309), MySqlDbType.VarChar, rows[37].StrValue, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63302), MySqlDbType.UInt16, column38, column38Id.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63297), MySqlDbType.UInt16, column39, place39Id.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63161), MySqlDbType.VarChar, rows[40].StrValue, null);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63155), MySqlDbType.UByte, rows[41].StrValue, column41Value);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63145), MySqlDbType.UInt16, column42, column42Id.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63137), MySqlDbType.UInt16, column43, place43Id.Id);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63125), MySqlDbType.UInt16, column44, column44Value);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63115), MySqlDbType.UByte, rows[45].StrValue, column45Value);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63229), MySqlDbType.UByte, hdmfCodeText, hdmfAmt);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63220), MySqlDbType.UByte, hdmfCodeText, hdmfCompAmt);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63217), MySqlDbType.UInt16, hdmfCodeText, hdmfCode);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63208), MySqlDbType.UInt16, rows[48].StrValue, column48Value);
				TString.AddField(ref personColumns, ref personValues, ref personUpdates, personParams, ResourceStrings.LookupString(63205), MySqlDbType.UByte, column49, column49Value);
				// GetIdFromCode returning 0 is read as "no master row yet". A new row is inserted
				// and its generated id is used from then on.
				uint userId = TSql.GetIdFromCode(Command, ResourceStrings.LookupString(63198), code);
				if (userId == 0)
				{
					long insertId;
					Batch.Connection.ExecNonQuery(
						ResourceStrings.LookupString(63194) + masterColumns.Substring(1) +
						ResourceStrings.LookupString(63176) + masterValues.Substring(1) +
						ResourceStrings.LookupString(63032),
						out insertId, out _, masterParams.ToArray());
					// insertId is a long and is narrowed to uint here. The person write and the
					// cache eviction both use this value.
					userId = (uint) insertId;
				}
				else
				{
					// The id parameter is added only on the update path. It reuses the parameter
					// name from the HDMF lookup.
					masterParams.Add(TConnection.Parameter(ResourceStrings.LookupString(62509), MySqlDbType.UInt32, userId));
					Batch.Connection.ExecNonQuery(
						ResourceStrings.LookupString(63028) + masterUpdates.Substring(1) +
						ResourceStrings.LookupString(63012), masterParams.ToArray());
				}
				// The person record is written only if at least one AddField call added a column.
				if (personColumns.Length > 0)
				{
					// The same parameter instance is used for the existence check and is appended
					// to the insert or update parameters.
					MySqlParameter userIdParam = TConnection.Parameter(ResourceStrings.LookupString(63198), MySqlDbType.UInt32, userId);
					personParams.Add(userIdParam);
					// A null scalar means no person row exists for this id, so the row is
					// inserted; otherwise the existing row is updated.
					if (Batch.Connection.ExecScalar(ResourceStrings.LookupString(62998),
						new MySqlParameter[] { userIdParam }) == null)
						Batch.Connection.ExecNonQuery(
							ResourceStrings.LookupString(63088) + personColumns +
							ResourceStrings.LookupString(63065) + personValues +
							ResourceStrings.LookupString(63043), personParams.ToArray());
					else
						Batch.Connection.ExecNonQuery(
							ResourceStrings.LookupString(51645) + personUpdates.Substring(1) +
							ResourceStrings.LookupString(51625), personParams.ToArray());
				}
				// Runs after both writes, so no cached entry for this id outlives the new data.
				Lookup.SubCache.Delete(userId, true);
			}
		}

		/// <summary>
		/// Holds a code dictionary whose lookups return boxed bytes.
		/// </summary>
		private sealed class CodeImportState
		{
			public Dictionary<string, uint> Codes;

			internal object LookupCode(string text)
			{
				// Unknown text throws KeyNotFoundException. The uint is cut to a byte, so unless
				// checked arithmetic is on, a stored 300 comes back as 44.
				return (byte) Codes[text.ToUpper()];
			}
		}

		/// <summary>
		/// Maps texts to positions in Names, or to codes through CodeMap.
		/// </summary>
		private sealed class EnumLookup
		{
			/// <summary>
			/// Entries must be upper case to match, because input is upper-cased and Array.IndexOf
			/// compares exactly.
			/// </summary>
			public string[] Names;
			public Dictionary<string, uint> CodeMap;

			internal object IndexOfName(string text)
			{
				// A miss falls back to 0, so unknown text gets the same result as Names[0]. With
				// Names {"A","B"}, "b" returns 1 and "c" returns 0.
				int index = Array.IndexOf(Names, text.ToUpper());
				if (index == -1)
					index = 0;
				return index;
			}

			/// <summary>
			/// Same rules as CodeImportState.LookupCode: upper-cased key, a throw on a miss, and a
			/// cut to byte.
			/// </summary>
			internal object GetCode(string text)
			{
				return (byte) CodeMap[text.ToUpper()];
			}
		}

		/// <summary>
		/// Imports hierarchical names whose leading non-letter prefix gives their key, and whose
		/// prefix length sets their depth. The Keys array and all parameter objects are shared
		/// across calls, so rows have to arrive in outline order.
		/// </summary>
		private sealed class GroupRowImporter
		{
			public TWebApi.ImportExcel Importer;
			public List<TWebApi.ImportData> Rows;
			/// <summary>
			/// Indexed by prefix length, it holds the last prefix seen at each length. Its slots
			/// must be non-null, because their Length is read, and it must be longer than the
			/// longest prefix.
			/// </summary>
			public string[] Keys;
			public MySqlParameter KeyParam;
			public MySqlParameter IdParam;
			public MySqlParameter NameParam;
			public MySqlParameter ParentIdParam;
			public MySqlParameter LevelParam;
			public MySqlParameter IsLeafParam;
			public MySqlParameter NoteParam;
			public MySqlParameter OrderParam;
			public MySqlCommand Command;

			/// <summary>
			/// Example: after rows "1 X" and "11 Y", the row "12 Z" stores "12" in Keys[2]. Its
			/// parent is Keys[1]="1", and order is 1.
			/// </summary>
			internal void ImportRow(IExcelDataReader reader)
			{
				// A new holder per row carries the current prefix into the LastOrDefault
				// predicate.
				PrefixHolder holder = new PrefixHolder();
				Importer.SetValues(reader);
				string name = Rows[0].StrValue;
				if (name.Length == 0)
					return;
				// Rows with no letter are skipped, since their name part would be empty.
				int letterIndex = TString.IndexOfAnyLetter(name);
				if (letterIndex == -1)
					return;
				// The prefix is everything before the first letter, trimmed. The note keeps it
				// with one substring replaced, while the prefix has that substring removed.
				holder.Prefix = name.Substring(0, letterIndex).Trim();
				string note = holder.Prefix.Replace(ResourceStrings.LookupString(51609), ResourceStrings.LookupString(51607));
				holder.Prefix = holder.Prefix.Replace(ResourceStrings.LookupString(51609), string.Empty);
				if (holder.Prefix.Length == 0)
					return;
				name = name.Substring(letterIndex);
				// Overwrites the slot for this length. Longer entries from earlier branches stay,
				// but they can't be picked as a parent because they are not shorter.
				Keys[holder.Prefix.Length] = holder.Prefix;
				// Scans from the end, so the longest non-empty key shorter than the current prefix
				// wins. null means a top-level row, which keeps parentId and order at 0.
				string parentKey = Keys.LastOrDefault(holder.IsShorterPrefix);
				byte order = 0;
				ushort parentId = 0;
				if (parentKey != null)
				{
					KeyParam.Value = parentKey;
					parentId = TConvert.ToUShort(TConnection.NewScalar(Command,
						ResourceStrings.LookupString(51605), new MySqlParameter[] { KeyParam }));
					IdParam.Value = parentId;
					// Runs one more statement on the parent's id before the child is written.
					TConnection.NewNonQuery(Command, ResourceStrings.LookupString(51697), new MySqlParameter[] { IdParam });
					// Counts the filled slots up to the parent's length. Each slot i holds a key
					// of length i, so a parent "12" with "1" and "12" filled gives 2.
					foreach (string key in Keys)
						if (key.Length != 0 && key.Length <= parentKey.Length)
							order++;
				}
				// The level is the numeric value of the prefix's first digit. For example, "21"
				// gives level 2.
				byte level = (byte) (holder.Prefix[0] - '0');
				KeyParam.Value = holder.Prefix;
				NameParam.Value = name;
				ParentIdParam.Value = parentId;
				LevelParam.Value = level;
				// Only level 2 rows are flagged as leaves.
				IsLeafParam.Value = level == 2 ? 1 : 0;
				NoteParam.Value = note;
				OrderParam.Value = order;
				// KeyParam was set to the parent key above and is set to this row's prefix here,
				// so this lookup finds the row itself.
				object existingId = TConnection.NewScalar(Command,
					ResourceStrings.LookupString(51605), new MySqlParameter[] { KeyParam });
				if (existingId == null)
				{
					TConnection.NewNonQuery(Command, ResourceStrings.LookupString(51658),
						new MySqlParameter[] { KeyParam, NameParam, ParentIdParam, LevelParam, IsLeafParam, NoteParam, OrderParam });
					return;
				}
				// An existing row is updated by its id. New rows return right after the insert.
				IdParam.Value = Convert.ToUInt16(existingId);
				TConnection.NewNonQuery(Command, ResourceStrings.LookupString(51520),
					new MySqlParameter[] { IdParam, NameParam, ParentIdParam, LevelParam, IsLeafParam, NoteParam, OrderParam });
			}
		}

		/// <summary>
		/// Carries the current row's prefix so that IsShorterPrefix can be passed as a predicate.
		/// </summary>
		private sealed class PrefixHolder
		{
			public string Prefix;

			internal bool IsShorterPrefix(string key)
			{
				// Prefix must be set before this is called. Empty keys never match.
				return key.Length > 0 && key.Length < Prefix.Length;
			}
		}

		/// <summary>
		/// Maps upper-cased texts to an index in Names or to ushort ids by code or by name.
		/// </summary>
		private sealed class LookupTables
		{
			public string[] Names;
			public Dictionary<string, uint> IdsByCode;
			public Dictionary<string, uint> IdsByName;

			/// <summary>
			/// A miss returns 0, just as EnumLookup.IndexOfName does.
			/// </summary>
			internal object IndexOfName(string text)
			{
				int index = Array.IndexOf(Names, text.ToUpper());
				if (index == -1)
					index = 0;
				return index;
			}

			/// <summary>
			/// Throws on unknown text. An id above 65535 is cut to its low 16 bits unless checked
			/// arithmetic is on.
			/// </summary>
			internal object GetIdByCode(string text)
			{
				return (ushort) IdsByCode[text.ToUpper()];
			}

			internal object GetIdByName(string text)
			{
				return (ushort) IdsByName[text.ToUpper()];
			}
		}

		/// <summary>
		/// Adds a row tied to the master id for each code. ExtraParam's value is set by the caller
		/// and stays the same across rows.
		/// </summary>
		private sealed class CodeRowImporter
		{
			public TWebApi.ImportExcel Importer;
			public List<TWebApi.ImportData> Rows;
			public MySqlParameter IdParam;
			public MySqlParameter ExtraParam;
			public MySqlCommand Command;

			/// <summary>
			/// Rows[0] is read right after Importer.SetValues, so the importer must be set up to
			/// fill this list.
			/// </summary>
			internal void ImportRow(IExcelDataReader reader)
			{
				Importer.SetValues(reader);
				string code = Rows[0].StrValue;
				if (code.Length == 0)
					return;
				// Codes with no master id (0) are skipped rather than created.
				uint userId = TSql.GetIdFromCode(Command, ResourceStrings.LookupString(51395), code);
				if (userId == 0)
					return;
				IdParam.Value = userId;
				// Inserts only when the check finds nothing. An existing row is left unchanged,
				// since there is no update path.
				if (TConnection.NewScalar(Command, ResourceStrings.LookupString(51263),
					new MySqlParameter[] { IdParam, ExtraParam }) == null)
					TConnection.NewNonQuery(Command, ResourceStrings.LookupString(51200),
						new MySqlParameter[] { IdParam, ExtraParam });
			}
		}

		/// <summary>
		/// Works like CodeRowImporter, except the existence check also matches on name and code,
		/// and the insert adds value and flag parameters that are set outside this method.
		/// </summary>
		private sealed class LinkRowImporter
		{
			public TWebApi.ImportExcel Importer;
			public List<TWebApi.ImportData> Rows;
			public MySqlParameter IdParam;
			public MySqlParameter NameParam;
			public MySqlParameter CodeParam;
			public MySqlParameter ValueParam;
			public MySqlParameter FlagParam;
			public MySqlCommand Command;

			internal void ImportRow(IExcelDataReader reader)
			{
				Importer.SetValues(reader);
				string code = Rows[0].StrValue;
				if (code.Length == 0)
					return;
				uint userId = TSql.GetIdFromCode(Command, ResourceStrings.LookupString(51271), code);
				if (userId == 0)
					return;
				IdParam.Value = userId;
				// Rows already matched by id, name and code are not inserted again.
				if (TConnection.NewScalar(Command, ResourceStrings.LookupString(51267),
					new MySqlParameter[] { IdParam, NameParam, CodeParam }) == null)
					TConnection.NewNonQuery(Command, ResourceStrings.LookupString(52210),
						new MySqlParameter[] { IdParam, CodeParam, NameParam, ValueParam, FlagParam });
			}
		}

		/// <summary>
		/// Shared lookup state for a bulk import. Each getter upper-cases its text before looking
		/// it up.
		/// </summary>
		private sealed class BulkImportState
		{
			public Dictionary<string, uint> StatusCodes;
			public Dictionary<string, uint> RegionIds;
			public Dictionary<string, uint> CityIds;
			public Dictionary<string, uint> DistrictIds;
			public string[] Regions;
			public TWebApi.ImportExcel Importer;
			public List<TWebApi.ImportData> Rows;
			public Dictionary<uint, ClassInfo> RowsById;
			public ClassInfo Parent;
			public MySqlParameter IdParam;
			public MySqlParameter NameParam;
			public MySqlParameter CodeParam;
			public MySqlParameter RegionParam;
			public MySqlParameter CityParam;
			public MySqlParameter DistrictParam;
			public MySqlParameter ZipParam;
			public MySqlParameter AddressParam;
			public MySqlParameter PhoneParam;
			public MySqlParameter EmailParam;
			public MySqlParameter FlagParam;
			public MySqlParameter CountParam;
			public byte Level;
			public MySqlParameter OwnerParam;

			/// <summary>
			/// Returns the boxed uint as it is, while the other id getters cut to ushort. Unknown
			/// text throws.
			/// </summary>
			internal object GetStatusCode(string text)
			{
				return StatusCodes[text.ToUpper()];
			}

			internal object GetRegionId(string text)
			{
				return (ushort) RegionIds[text.ToUpper()];
			}

			internal object GetCityId(string text)
			{
				return (ushort) CityIds[text.ToUpper()];
			}

			internal object GetDistrictId(string text)
			{
				return (ushort) DistrictIds[text.ToUpper()];
			}

			/// <summary>
			/// A miss gives 0, the same as the first region, and the result is boxed as a byte.
			/// </summary>
			internal object IndexOfRegion(string text)
			{
				int index = Array.IndexOf(Regions, text.ToUpper());
				if (index == -1)
					index = 0;
				return (byte) index;
			}
		}

		private sealed partial class BulkImportScope
		{
			/// <summary>
			/// Pairs the command used for a bulk import with the BulkImportState holding its
			/// dictionaries and parameters.
			/// </summary>
			public MySqlCommand Command;
			public BulkImportState Context;
		}
	}
}
