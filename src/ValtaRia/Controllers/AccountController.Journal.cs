using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using MySqlConnector;
using ValtaRia;
using TWebApi;
using InfoResult = TWebApi.InfoResult;
using ErrorResult = TWebApi.ErrorResult;

namespace ValtaRia.Controllers
{
	public partial class AccountController : ApiController
	{
		/// <summary>
		/// Rebuilds the summary lines of one journal from documents of one type between Start and
		/// End. Up to two queries (dt, then ex) give sums per account, type and, with IsDept,
		/// department. These are merged and written as numbered lines. Returns the number of lines
		/// written.
		/// </summary>
		public async Task<IHttpActionResult> PostJournalSum()
		{
			try
			{
				RequestJournalSum data = await TWebUtil.RequestJson<RequestJournalSum>(Request);
				bool includeDept = data.IsDept;

				MySqlParameter upResult = TConnection.Parameter(ResourceStrings.LookupString(91436), MySqlDbType.UInt32, data.JournalId);
				MySqlParameter dtype = TConnection.Parameter(ResourceStrings.LookupString(91428), MySqlDbType.UByte, data.DocType);
				MySqlParameter start = TConnection.Parameter(ResourceStrings.LookupString(91420), MySqlDbType.Int32, data.Start);
				MySqlParameter end = TConnection.Parameter(ResourceStrings.LookupString(91414), MySqlDbType.Int32, data.End);
				MySqlParameter coa = TConnection.Parameter(ResourceStrings.LookupString(91410), MySqlDbType.UInt16, 0);
				MySqlParameter m = TConnection.Parameter(ResourceStrings.LookupString(91403), MySqlDbType.UByte, 0);
				MySqlParameter type = TConnection.Parameter(ResourceStrings.LookupString(91406), MySqlDbType.UByte, 0);
				MySqlParameter amt = TConnection.Parameter(ResourceStrings.LookupString(91396), MySqlDbType.NewDecimal, 0);
				MySqlParameter uniq = TConnection.Parameter(ResourceStrings.LookupString(91519), MySqlDbType.UInt16, 0);

				// A line's key is Coa, Type and M, where M is the department and stays 0 unless
				// IsDept is set. No is the account number and is used only for ordering.
				List<(ushort Coa, byte Type, byte M, decimal Amt, string No)> amts =
					new List<(ushort Coa, byte Type, byte M, decimal Amt, string No)>();
				string dt6 = string.Empty;
				string ex6 = string.Empty;
				string dt = string.Empty;
				string ex = string.Empty;

				// mul1 sets the sign of the first query's sums and growIn the sign of the
				// second's. By default the second side is subtracted. CheckDis and PettyCash flip
				// both, so a first-query 100 becomes -100 and a second-query 40 becomes +40.
				int mul1 = 1;
				int growIn = -1;
				ushort bankCoa = 0;
				// Each type chooses its query texts and the record names used in error messages. A
				// type not listed leaves both queries empty, so no lines are collected and 0 is
				// returned.
				switch ((DocType)data.DocType)
				{
					case DocType.Assess:
					{
						string dpt = includeDept ? ResourceStrings.LookupString(91514) : string.Empty;
						dt = ResourceStrings.LookupString(91506) + dpt;
						ex = ResourceStrings.LookupString(91175) + dpt;
						dt6 = ex6 = ResourceStrings.LookupString(92114);
						break;
					}
					case DocType.Discount:
					{
						string dpt = includeDept ? ResourceStrings.LookupString(92110) : string.Empty;
						dt = ResourceStrings.LookupString(92102) + dpt;
						ex = ResourceStrings.LookupString(91889) + dpt;
						dt6 = ResourceStrings.LookupString(96674);
						ex6 = ResourceStrings.LookupString(92114);
						break;
					}
					case DocType.StudAdjust:
					{
						string dpt = includeDept ? ResourceStrings.LookupString(91514) : string.Empty;
						dt = ResourceStrings.LookupString(96667) + dpt;
						ex = ResourceStrings.LookupString(96440) + dpt;
						dt6 = ex6 = ResourceStrings.LookupString(92114);
						break;
					}
					case DocType.Receipt:
					{
						string dpt = includeDept ? ResourceStrings.LookupString(96339) : string.Empty;
						dt = ResourceStrings.LookupString(96331) + dpt;
						ex = ResourceStrings.LookupString(97128) + dpt;
						dt6 = ResourceStrings.LookupString(96779);
						ex6 = ResourceStrings.LookupString(92114);
						break;
					}
					// A deposit has no second query. Instead, its lines are mirrored onto the
					// bank's account further down. It stops with a message when the bank code or
					// the bank's account is not found.
					case DocType.Deposit:
					{
						dt = ResourceStrings.LookupString(96772);
						uint no = TSql.GetIdFromCode(connection, ResourceStrings.LookupString(97732), ResourceStrings.LookupString(97729));
						string msg = ResourceStrings.LookupString(97594);
						if (no == 0)
							return new InfoResult(ResourceStrings.LookupString(97573) + msg);

						bankCoa = TLookup.GetUShortX(
							Lookup.Table_Bank,
							Lookup.Field_Coa, 
							no);
						if (bankCoa == 0)
							return new InfoResult(ResourceStrings.LookupString(97543) + msg);

						dt6 = ResourceStrings.LookupString(97630);
						ex6 = ResourceStrings.LookupString(97729);
						break;
					}
					// Only the first query runs for this type.
					case DocType.VoucherPayable:
					{
						string dpt = includeDept ? ResourceStrings.LookupString(96339) : string.Empty;
						dt = ResourceStrings.LookupString(97622) + dpt;
						dt6 = ResourceStrings.LookupString(97295);
						break;
					}
					case DocType.CheckDis:
					{
						string dpt = includeDept ? ResourceStrings.LookupString(96339) : string.Empty;
						dt = ResourceStrings.LookupString(97291) + dpt;
						ex = ResourceStrings.LookupString(98094) + dpt;
						dt6 = ResourceStrings.LookupString(96779);
						ex6 = ResourceStrings.LookupString(97295);
						mul1 = -1;
						growIn = 1;
						break;
					}
					case DocType.PettyCash:
					{
						string dpt = includeDept ? ResourceStrings.LookupString(96339) : string.Empty;
						dt = ResourceStrings.LookupString(98033) + dpt;
						ex = ResourceStrings.LookupString(94638) + dpt;
						dt6 = ResourceStrings.LookupString(97295);
						ex6 = ResourceStrings.LookupString(97295);
						mul1 = -1;
						growIn = 1;
						break;
					}
					case DocType.GenJournalVoucher:
					{
						string dpt = includeDept ? ResourceStrings.LookupString(96339) : string.Empty;
						dt = ResourceStrings.LookupString(94575) + dpt;
						dt6 = ResourceStrings.LookupString(97295);
						break;
					}
				}

				if (dt.Length > 0)
					using (PooledReaderCommand cmd = new PooledReaderCommand(connection, out MySqlDataReader dr, out MySqlCommand command1,
						dt, new[] { start, end, dtype }))
						while (dr.Read())
						{
							ushort coaId = dr.GetUInt16(0);
							// Account 0 means a source record has no account mapping. The run
							// throws before anything is written and names the record's code.
							if (coaId == 0)
							{
								ushort details = dr.GetUInt16(1);
								throw new Exception(string.Format(ResourceStrings.LookupString(94252), dt6, TSql.GetCodeFromId(command1, dt6.ToLower(), details)));
							}

							byte t = dr.GetByte(2);
							// Column 3 is read only when departments are split.
							byte dept = includeDept ? dr.GetByte(3) : (byte)0;
							decimal sum1 = dr.GetDecimal(4);
							string no = TLookup.GetString(command1, Lookup.Table_Coa, Lookup.Field_Number, coaId);
							amts.Add((coaId, t, dept, sum1 * mul1, no));
						}

				if (ex.Length > 0)
					using (PooledReaderCommand cmd = new PooledReaderCommand(connection, out MySqlDataReader dr, out MySqlCommand command1,
						ex, new[] { start, end, dtype }))
						while (dr.Read())
						{
							ushort coaId = dr.GetUInt16(0);
							if (coaId == 0)
							{
								ushort details = dr.GetUInt16(1);
								throw new Exception(string.Format(ResourceStrings.LookupString(94330), ex6, TSql.GetCodeFromId(command1, ex6.ToLower(), details)));
							}

							byte t = dr.GetByte(2);
							byte dept = includeDept ? dr.GetByte(3) : (byte)0;
							decimal sum1 = dr.GetDecimal(4);
							string no = TLookup.GetString(command1, Lookup.Table_Coa, Lookup.Field_Number, coaId);
							// A match on account and type, and on department only when split, adds
							// to the existing line. Otherwise a new line starts. For example,
							// first-query 500 and second-query 200 on the same key give 300.
							int at = amts.FindIndex(v => v.Coa == coaId && v.Type == t && (!includeDept || v.M == dept));
							if (at == -1)
							{
								amts.Add((coaId, t, dept, sum1 * growIn, no));
							}
							else
							{
								amts[at] = (coaId, t, dept, amts[at].Amt + sum1 * growIn, no);
							}
						}

				connection.ExecNonQuery(ResourceStrings.LookupString(94281), new[] { upResult });
				// Numbering runs from 1 across both loops, so deposit mirror lines continue the
				// sequence. The ushort counter wraps after 65535.
				ushort uid = 0;
				// Lines are sorted by account number as text, so "10" comes before "9".
				foreach ((ushort Coa, byte Type, byte M, decimal Amt, string No) in amts.OrderBy(v => v.No))
				{
					coa.Value = Coa;
					type.Value = Type;
					m.Value = M;
					amt.Value = Amt;
					uniq.Value = ++uid;
					connection.ExecNonQuery(
						ResourceStrings.LookupString(95131),
						new[] { upResult, coa, type, m, amt, uniq });
				}

				// Each deposit line gets a line on the bank account with the opposite amount, so
				// the deposit journal totals zero. For example, 250 is matched by -250.
				if ((DocType)data.DocType == DocType.Deposit && amts.Count > 0)
				{
					foreach ((ushort Coa, byte Type, byte M, decimal Amt, string No) in amts.OrderBy(v => v.No))
					{
						coa.Value = bankCoa;
						type.Value = Type;
						m.Value = M;
						amt.Value = -Amt;
						uniq.Value = ++uid;
						connection.ExecNonQuery(
							ResourceStrings.LookupString(95131),
							new[] { upResult, coa, type, m, amt, uniq });
					}
				}

				TSql.ResetSaved(connection, ResourceStrings.LookupString(91436), data.JournalId);
				return TWebUtil.OkJson(uid);

			}
			catch (Exception e)
			{
				return new ErrorResult(e);
			}
		}

		/// <summary>
		/// For each id and total returned by the first query (with m fixed at 1), this copies the
		/// existing row's fields. It then runs a statement keyed by id and m, followed by an insert
		/// of the copied fields with the new total. Returns how many ids were handled.
		/// </summary>
		public async Task<IHttpActionResult> PostMergeAssessNo()
		{
			try
			{
				RequestMergeAssessNo data = await TWebUtil.RequestJson<RequestMergeAssessNo>(Request);

				MySqlParameter period = TConnection.Parameter(ResourceStrings.LookupString(95686), MySqlDbType.UInt16, data.Period);
				MySqlParameter m = TConnection.Parameter(ResourceStrings.LookupString(95681), MySqlDbType.UByte, (byte)1);
				
				// Read in full first because the per-id statements below run on a different
				// command.
				List<(int Nid, decimal Total)> nidList = new List<(int Nid, decimal Total)>();
				using (PooledReader reader = new PooledReader(connection, out MySqlDataReader dr,
					ResourceStrings.LookupString(95545), new[] { period, m }))
					while (dr.Read())
					{
						nidList.Add(new ValueTuple<int, decimal>(
							dr.GetInt32(0), 
							dr.GetDecimal(1)));
					}

				int merged = 0;
				connection.ExecAction(command =>
				{
					MySqlParameter nid = TConnection.Parameter(ResourceStrings.LookupString(95027), MySqlDbType.Int32, 0);
					MySqlParameter pid = TConnection.Parameter(ResourceStrings.LookupString(95021), MySqlDbType.UInt32, 0);
					MySqlParameter fid = TConnection.Parameter(ResourceStrings.LookupString(95017), MySqlDbType.UByte, 0);
					MySqlParameter ft = TConnection.Parameter(ResourceStrings.LookupString(95011), MySqlDbType.UByte, 0);
					MySqlParameter set = TConnection.Parameter(ResourceStrings.LookupString(95004), MySqlDbType.UByte, 0);
					MySqlParameter et = TConnection.Parameter(ResourceStrings.LookupString(94999), MySqlDbType.Int32, 0);
					MySqlParameter total = TConnection.Parameter(ResourceStrings.LookupString(94992), MySqlDbType.NewDecimal, 0);
					MySqlParameter col5 = TConnection.Parameter(ResourceStrings.LookupString(94987), MySqlDbType.UByte, 0);
					MySqlParameter col6 = TConnection.Parameter(ResourceStrings.LookupString(94977), MySqlDbType.UByte, 0);
					MySqlParameter col7 = TConnection.Parameter(ResourceStrings.LookupString(95094), MySqlDbType.UByte, 0);
					foreach ((int fNid, decimal fTotal) in nidList)
					{
						nid.Value = fNid;
						total.Value = fTotal;

						// Ids with no existing row are skipped and not counted.
						bool found = false;
						using (MySqlDataReader reader = TConnection.NewReader(command, ResourceStrings.LookupString(95084),
							new[] { nid, m }))
							if (reader.Read())
							{
								found = true;

								pid.Value = reader.GetUInt32(0);
								fid.Value = reader.GetByte(1);
								ft.Value = reader.GetByte(2);
								set.Value = reader.GetByte(3);
								et.Value = reader.GetInt32(4);
								col5.Value = reader.GetByte(5);
								col6.Value = reader.GetByte(6);
								col7.Value = reader.GetByte(7);
							}

						if (found)
						{
							TConnection.NewNonQuery(command, ResourceStrings.LookupString(94943), new[] { nid, m });

							TConnection.NewNonQuery(command, ResourceStrings.LookupString(94750),
								new[] { nid, m, pid, period, fid, ft, set, et, total, col5, col6, col7 });

							++merged;
						}
					}
				});

				// The cache is cleared and the action logged only when at least one id changed.
				if (merged > 0)
				{
					Lookup.PrevBalCache.Clear(true);
					TSql.UserAct(connection, (uint)data.UserId, data.UserType, 
						data.ActForm, 2, 0,
						string.Format(ResourceStrings.LookupString(95412), data.Period, merged));
				}
				return TWebUtil.OkJson(merged);
			}
			catch (Exception e)
			{
				return new ErrorResult(e);
			}
		}
		
		/// <summary>
		/// Lists receipt details dated from Start to End, with fee, department and Sub ids resolved
		/// to names. Each row is sent as an array of strings.
		/// </summary>
		public async Task<IHttpActionResult> PostRecDet()
		{
			try
			{
				RequestRecDet data = await TWebUtil.RequestJson<RequestRecDet>(Request);
				MySqlParameter start = TConnection.Parameter(ResourceStrings.LookupString(95405), MySqlDbType.Int32, data.Start);
				MySqlParameter end = TConnection.Parameter(ResourceStrings.LookupString(95399), MySqlDbType.Int32, data.End);
				MySqlParameter fee = TConnection.Parameter(ResourceStrings.LookupString(95395), MySqlDbType.UInt16, data.Fee);
				string cond = TString.AddCond(ResourceStrings.LookupString(95391), true);
				// Fee 0 means every fee. The fee parameter is still bound, but its condition is
				// left out.
				TString.AddAnd(ref cond, ResourceStrings.LookupString(95478), data.Fee != 0);
				List<string[]> all = new List<string[]>();
				TWebApi.CacheUIntKey<SubCacheRec> subs = Lookup.SubCache;
				using (PooledReaderCommand cmd = new PooledReaderCommand(connection, out MySqlDataReader dr, out MySqlCommand command,
					ResourceStrings.LookupString(95469) + cond + ResourceStrings.LookupString(95311), new[] { start, end, fee }))
				{
					MyReader mdr = new MyReader(dr);
					while (mdr.Read())
					{
						uint rid = mdr.GetUInt32(0);
						int quantity = mdr.GetInt32(1);
						ushort did = mdr.GetUInt16(2);

						uint sid = mdr.GetUInt32(3);
						byte m = mdr.GetByte(4);
						decimal amount = mdr.GetDecimal(5);
						byte dt = mdr.GetByte(6);
						// Sid 0 means the row has no Sub, so the name stays empty and the cache is
						// not touched.
						string n = sid == 0 ? string.Empty : subs.GetOrAdd(command, sid).Name;
						all.Add(new[]
						{
							rid.ToString(), quantity.ToString(),
							TLookup.GetString(command, Lookup.Table_Fee, Lookup.Field_Name, did),
							TLookup.GetString(command, Lookup.Table_Dept, Lookup.Field_Code, m),
							n,
							amount.ToString(),
							dt.ToString()
						});
					}
				}

				return TWebUtil.OkJson(all);
			}
			catch (Exception e)
			{
				return new ErrorResult(e);
			}
		}
		
		/// <summary>
		/// Uses the same date range and fee filter as PostRecDet and posts every matching receipt.
		/// Returns the count. If one posting fails, the loop stops, and receipts posted before it
		/// are not undone here.
		/// </summary>
		public async Task<IHttpActionResult> PostAddRecBook()
		{
			try
			{
				RequestRecDet data = await TWebUtil.RequestJson<RequestRecDet>(Request);
				MySqlParameter start = TConnection.Parameter(ResourceStrings.LookupString(96176), MySqlDbType.Int32, data.Start);
				MySqlParameter end = TConnection.Parameter(ResourceStrings.LookupString(96170), MySqlDbType.Int32, data.End);
				MySqlParameter fee = TConnection.Parameter(ResourceStrings.LookupString(96166), MySqlDbType.UInt16, data.Fee);
				string cond = TString.AddCond(ResourceStrings.LookupString(96162), true);
				TString.AddAnd(ref cond, ResourceStrings.LookupString(96253), data.Fee != 0);

				int added = 0;
				using (PooledReader reader = new PooledReader(connection, out MySqlDataReader dr,
					ResourceStrings.LookupString(96240) + cond + ResourceStrings.LookupString(96025), new[] { start, end, fee }))
					while (dr.Read())
					{
						uint rid = dr.GetUInt32(0);
						Account.PostReceipt(connection, rid);
						++added;
					}

				return TWebUtil.OkJson(added);
			}
			catch (Exception e)
			{
				return new ErrorResult(e);
			}
		}
	}
}
