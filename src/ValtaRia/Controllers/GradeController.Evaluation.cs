/*
 * Two POST actions weigh recorded grades against curricula. PostEvaluation builds one EvalRec per
 * curriculum row of req.Curr. It reads external grade rows and then internal grade rows for
 * req.Sub, maps each row to a curriculum subject through Enroll.EvaluateExternal or
 * EvaluateInternal, and keeps one result per subject. It then attaches sorted earlier grades if
 * asked, runs the context's conversion and filter, and returns the records with per-period
 * lookups. PostFinalAverageGrades lists subject rows for a period and level, and for each one
 * computes a unit-weighted average of converted grades, with units capped per period, plus counts
 * of remarks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Jil;
using MySqlConnector;
using TWebApi;
using ValtaRia;
using static ValtaRia.TConnection;
using static ValtaRia.TConvert;
using static ValtaRia.TString;
using static TWebApi.TWebUtil;
using static TWebApi.TLookup;

namespace ValtaRia.Controllers {
	public partial class GradeController : ApiController {
		/// <summary>
		/// Query parameters are built once into context and reused by every reader below, so they
		/// must exist before the first query runs. Any exception is turned into an ErrorResult
		/// rather than thrown.
		/// </summary>
		public async Task<IHttpActionResult> PostEvaluation() {
			IHttpActionResult res;
			try {
				CurrEvalContext context = new CurrEvalContext();
				RequestCurrEval req;
				bool prevGrades;
				req = await TWebUtil.RequestJson<RequestCurrEval>(Request);
				prevGrades = req.PrevGrades == 1;
				context.RemoveFailed = req.Unfinished == 1;
				context.PrereqTermParam = Parameter(ResourceStrings.LookupString(121019), MySqlDbType.UInt32, req.Sub);
				_ = Parameter(ResourceStrings.LookupString(121015), MySqlDbType.UByte, req.Level);
				context.PrereqLevelParam = Parameter(ResourceStrings.LookupString(121009), MySqlDbType.UInt16, req.Curr);
				context.SubjectParam = Parameter(ResourceStrings.LookupString(121002), MySqlDbType.UInt16, 0);
				Dictionary<ushort, IndexRec> ind = new Dictionary<ushort, IndexRec>();
				HashSet<ushort> per = new HashSet<ushort>();
				Dictionary<uint, ushort> credits;
				Dictionary<ushort, bool> curr;
				ConcurrentDictionary<ushort, List<ushort>> equiv;
				context.SubjectCache = Lookup.SubjectCache;
				context.EvalRecs = new List<EvalRec>();
				using (PooledCommand cmd = new PooledCommand(Connection, out MySqlCommand mc)) {
					// When the cached entry's Curr differs from req.Curr, a non-query runs with
					// the level and term parameters. The cache entry for req.Sub is then deleted
					// so the stale value is not served again.
					if (Lookup.SubCache.GetOrAdd(mc, req.Sub).Curr != req.Curr) {
						NewNonQuery(mc, ResourceStrings.LookupString(120994), context.PrereqLevelParam, context.PrereqTermParam);
						Lookup.SubCache.Delete(req.Sub, true);
					}
					credits = Enroll.GetSubjectCredited(mc, req.Sub);
					curr = Enroll.GetCurr(mc, req.Curr);
					equiv = Program.GetEquiv(mc);
					foreach (Enroll.CurrDetRec rec in ObjectCache.GetOrAdd<List<Enroll.CurrDetRec>>(mc, new LookupObject { Id = req.Curr, ObjectIndex = Lookup.Object_CurrDetYearTermNo }, CachedDelegates.Instance.LoadCurriculumDetails)) {
						SubjectCacheRec srec = context.SubjectCache.GetOrAdd(mc, rec.Subject);
						// ind maps a subject to its position in EvalRecs. If the curriculum lists
						// a subject twice, both rows are added, but ind keeps only the later
						// index, so grades reach only that row.
						ind[rec.Subject] = new IndexRec { Index = context.EvalRecs.Count, Data = new List<GradeStart>() };
						context.EvalRecs.Add(new EvalRec {
							SubjCode = srec.Code, SubjName = srec.Name, Units = rec.Units,
							Year = rec.Year, Term = rec.Term, Subject = rec.Subject, Previous = null
						});
					}
				}
				using (PooledReader ird = new PooledReader(Connection, out MySqlDataReader mdrIres, ResourceStrings.LookupString(121079), context.PrereqTermParam)) {
					ushort curPer = 0;
					while (mdrIres.Read()) {
						uint acrs = mdrIres.GetUInt32(0);
						ushort osub = mdrIres.GetUInt16(1);
						byte rgrad = mdrIres.GetByte(2);
						byte ogrsyst = mdrIres.GetByte(4);
						byte ooldrem = mdrIres.GetByte(3);
						int orunroll = mdrIres.GetInt32(5);
						string osrc = mdrIres.GetString(6);
						ushort perd = mdrIres.GetUInt16(8);
						ushort schl = mdrIres.GetUInt16(7);
						// Every external row records its school in per. The curPer check only
						// skips repeated adds when consecutive rows share a school.
						if (schl != curPer) {
							per.Add(schl);
							curPer = schl;
						}
						EvalResult ires = Enroll.EvaluateExternal(credits, curr, equiv, acrs, (GradeRemark)rgrad, false, out ushort osubj);
						if (ind.TryGetValue(osubj, out IndexRec indr)) {
							EvalRec erec = context.EvalRecs[indr.Index];
							if (prevGrades)
								indr.Data.Add(new GradeStart { Grade = osub, Remark = rgrad, Start = orunroll, PerCode = osrc });
							// A grade overwrites the record only while its result is still 0 or
							// Failed, and only when the new result is nonzero. For example, an
							// external Passed row fixes the record, so a later internal Failed row
							// cannot replace it. An earlier Failed row, however, gives way to any
							// later nonzero result.
							if (erec.EvalResult == 0 || (EvalResult)erec.EvalResult == EvalResult.Failed)
								if (ires != 0) {
									erec.OrigGrade = osub;
									erec.Remark = rgrad;
									erec.PreRem = ooldrem;
									erec.GrSys = ogrsyst;
									erec.EvalResult = (byte)ires;
									erec.School = schl;
									erec.Period = perd;
								}
						}
					}
				}
				// These two dictionaries are keyed by period id. They are filled once for each
				// distinct period seen in the internal rows and returned with the records.
				Dictionary<ushort, ShowGradeCacheRec> showGradeCache = new Dictionary<ushort, ShowGradeCacheRec>();
				Dictionary<ushort, List<ushort>> instEvalCache = new Dictionary<ushort, List<ushort>>();
				using (PooledReader ard = new PooledReader(Connection, out MySqlDataReader mdrAres, ResourceStrings.LookupString(121755), context.PrereqTermParam)) {
					ushort curPer = 0;
					while (mdrAres.Read()) {
						ushort rsubj = mdrAres.GetUInt16(0);
						ushort rgrade = mdrAres.GetUInt16(1);
						byte rgrad = mdrAres.GetByte(2);
						byte oldr = mdrAres.GetByte(3);
						byte grsys = mdrAres.GetByte(4);
						int roll = TConvert.ToInt(mdrAres[5]);
						string src = TConvert.ToString(mdrAres[6]);
						ushort perid = mdrAres.GetUInt16(7);
						// curPer skips the dictionary check while consecutive rows share a period.
						// ContainsKey stops a repeated, non-adjacent period from adding the same
						// key twice, which would throw.
						if (perid != curPer) {
							if (!showGradeCache.ContainsKey(perid)) {
								showGradeCache.Add(perid, Grade.ShowGradeDates(perid, req.Level));
								Grade.InstEvalTaken(req.Sub, perid, req.Level, req.Course, out List<ushort> instev, out _);
								instEvalCache.Add(perid, instev);
							}
							curPer = perid;
						}
						EvalResult ares = Enroll.EvaluateInternal(credits, curr, equiv, rsubj, (GradeRemark)rgrad, false, out ushort osubj);
						if (ind.TryGetValue(osubj, out IndexRec indr)) {
							EvalRec erec = context.EvalRecs[indr.Index];
							if (prevGrades)
								indr.Data.Add(new GradeStart { Grade = rgrade, Remark = rgrad, Start = roll, PerCode = src });
							if (erec.EvalResult == 0 || (EvalResult)erec.EvalResult == EvalResult.Failed)
								if (ares != 0) {
									erec.OrigGrade = rgrade;
									erec.Remark = rgrad;
									erec.PreRem = oldr;
									erec.GrSys = grsys;
									erec.EvalResult = (byte)ares;
									// School is set to 0 for internal rows. External rows keep the
									// school id read from the row.
									erec.School = 0;
									erec.Period = perid;
								}
						}
					}
				}
				// Previous stays null unless prevGrades is set. Only subjects with at least one
				// matched grade get a list, ordered by the start value through GetStartIndex.
				if (prevGrades)
					foreach (KeyValuePair<ushort, IndexRec> p in ind)
						if (p.Value.Data.Count > 0) {
							EvalRec rec = context.EvalRecs[p.Value.Index];
							rec.Previous = new List<GradeRemarkRec>();
							foreach (GradeStart grec in p.Value.Data.OrderBy<GradeStart, int>(CachedDelegates.Instance.GetStartIndex))
								rec.Previous.Add(new GradeRemarkRec { Grade = grec.Grade, Remark = grec.Remark, PerCode = grec.PerCode });
						}
				context.GradeConversion = Grade.GetGradeConversion(req.Level);
				// ConvertAndFilter runs only after GradeConversion, EvalRecs and RemoveFailed are
				// set, because it works on those context fields.
				Connection.ExecAction(context.ConvertAndFilter);
				// The bundle pairs the evaluated records with the per-period date and evaluation
				// lookups, plus today's date as an integer.
				res = TWebUtil.OkJson(new GradeEvalBundle<List<EvalRec>, Dictionary<ushort, ShowGradeCacheRec>, Dictionary<ushort, List<ushort>>, int>(
					context.EvalRecs, showGradeCache, instEvalCache, TConvert.ToDateInt(DateTime.Now)));
			} catch (Exception e) {
				res = new ErrorResult(e);
			}
			return res;
		}
		[Route("api/grade/finalaverage")]
		public async Task<IHttpActionResult> PostFinalAverageGrades() {
			try {
				RequestFinalAverageGrades req = await TWebUtil.RequestJson<RequestFinalAverageGrades>(Request);
				// Setup is loaded on this connection before any query uses it.
				Program.LoadSetup(Connection);
				bool ignoreCurr = req.IgnoreCurr == 1;
				// mpro starts at 0 and is set to each subject in turn before that subject's two
				// grade queries.
				MySqlParameter mpro = Parameter(ResourceStrings.LookupString(121691), MySqlDbType.UInt32, 0);
				MySqlParameter mper = Parameter(ResourceStrings.LookupString(121687), MySqlDbType.UInt16, req.Period);
				MySqlParameter mlev = Parameter(ResourceStrings.LookupString(121678), MySqlDbType.UByte, req.Level);
				MySqlParameter mcour = Parameter(ResourceStrings.LookupString(121672), MySqlDbType.UInt16, req.Course);
				MySqlParameter msec = Parameter(ResourceStrings.LookupString(121667), MySqlDbType.UInt16, req.Section);
				MySqlParameter myear = Parameter(ResourceStrings.LookupString(121531), MySqlDbType.UByte, req.Year);
				HashSet<uint> progs = new HashSet<uint>();
				// progs holds the ids returned for the period and level. Subject rows whose first
				// column is not in this set are skipped below.
				using (PooledReader mdrP = new PooledReader(Connection, out MySqlDataReader mdrPres,
					ResourceStrings.LookupString(121524), mper, mlev))
					while (mdrPres.Read())
						progs.Add(mdrPres.GetUInt32(0));
				List<SubCurrYearInfo> sublist = new List<SubCurrYearInfo>();
				string cond = string.Empty;
				// Each condition is appended only when its filter is nonzero, so a zero Course,
				// Section or Year leaves that filter out of the query.
				AddCond(ref cond, ResourceStrings.LookupString(122347), req.Course != 0);
				AddCond(ref cond, ResourceStrings.LookupString(122325), req.Section != 0);
				AddCond(ref cond, ResourceStrings.LookupString(122173), req.Year != 0);
				CacheUIntKey<SubCacheRec> subc = Lookup.SubCache;
				CacheUIntKey<SubjectCacheRec> substud = Lookup.SubjectCache;
				using (PooledReaderCommand rsub =
						new PooledReaderCommand(Connection, out MySqlDataReader rsubres, out MySqlCommand rsubcom,
						ResourceStrings.LookupString(122155) + cond + ResourceStrings.LookupString(122077), mper, mlev, mcour, msec, myear)) {
					while (rsubres.Read()) {
						uint prog = rsubres.GetUInt32(0);
						if (progs.Contains(prog)) {
							uint subj = rsubres.GetUInt32(1);
							SubCacheRec srec
								= subc.GetOrAdd(rsubcom, subj);
							// The byte column is scaled by 100 to match the unit scale, since
							// units are later divided by 100.0. For example, 24 becomes 2400. A 0
							// becomes ushort.MaxValue, meaning no cap, and 255 × 100 still fits in
							// a ushort.
							ushort maxu = (ushort)(rsubres.GetByte(5) * 100);
							sublist.Add(new SubCurrYearInfo {
								Sub = subj, Curr = rsubres.GetUInt16(2), Year = TConvert.ToByte(rsubres[3]),
								Code = srec.Code.TrimEnd(Array.Empty<char>()),
								Name = srec.Name.TrimEnd(Array.Empty<char>()),
								Course = rsubres.GetString(4).TrimEnd(Array.Empty<char>()),
								MaxUnits = maxu == 0 ? ushort.MaxValue : maxu
							});
						}
					}
				}
				List<FinalAverageGradesRec> ret = new List<FinalAverageGradesRec>();
				ConcurrentDictionary<ushort, List<ushort>> equiv = Program.GetEquiv(Connection);
				Dictionary<ushort, bool> curr = new Dictionary<ushort, bool>();
				const int remarkEval = 50;
				const int evalResult = 7;
				ushort ccurr = 0;
				// Internal grades are gathered only for Level 7 or above and only when no TermNo
				// is given.
				bool calcInternal = req.Level >= 7 && req.TermNo.Length == 0;
				// termNo keeps only digits and commas before it is formatted into the query text.
				// For example, "1, 2;3" becomes "1,23".
				string termNo = new string(req.TermNo.Where(ch => (ch >= '0' && ch <= '9') || ch == ',').ToArray());
				using (PooledCommand cmd = new PooledCommand(Connection, out MySqlCommand mc))
					foreach (SubCurrYearInfo subInfo in sublist) {
						Dictionary<ushort, ushort> useCredits = new Dictionary<ushort, ushort>();
						ushort maxUnit = subInfo.MaxUnits;
						Dictionary<uint, ushort> credits = Enroll.GetSubjectCredited(mc, subInfo.Sub);
						// Curriculum data is reloaded only when Curr changes between consecutive
						// subjects, so the benefit depends on the order of sublist.
						if (subInfo.Curr != ccurr) {
							curr = Enroll.GetCurr(mc, subInfo.Curr);
							ccurr = subInfo.Curr;
						}
						List<GradeFinalAverageRec> grades = new List<GradeFinalAverageRec>();
						HashSet<ushort> instProgs = new HashSet<ushort>();
						// countRemarks is indexed by the raw remark byte, and countRemarksEval by
						// the EvalResult value. The array sizes bound those values.
						int[] countRemarks = new int[remarkEval];
						int[] countRemarksEval = new int[evalResult];
						string cnd1 = ResourceStrings.LookupString(122058);
						// The extra condition is added to both grade queries only when GWA is 0.
						AddCond(ref cnd1, ResourceStrings.LookupString(121892), req.GWA == 0);
						mpro.Value = subInfo.Sub;
						if (calcInternal)
							using (MySqlDataReader rint = NewReader(mc, ResourceStrings.LookupString(121870) + cnd1 + ResourceStrings.LookupString(122675), mpro, mlev,
								mper)) {
								while (rint.Read()) {
									ushort per = rint.GetUInt16(0), schl = rint.GetUInt16(1);
									uint prog = rint.GetUInt32(2);
									ushort subj = rint.GetUInt16(3), credit = rint.GetUInt16(4);
									byte rgrad = rint.GetByte(5), grsys = rint.GetByte(6);
									int start = rint.GetInt32(7);
									instProgs.Add(schl);
									EvalResult evalRes = Enroll.EvaluateExternal(credits, curr, equiv, prog,
											(GradeRemark)rgrad, ignoreCurr, out ushort origSubj);
									countRemarks[rgrad]++;
									if (evalRes != 0) {
										countRemarksEval[(int)evalRes]++;
										if (!useCredits.ContainsKey(per))
											useCredits.Add(per, 0);
										// useCredits caps the units summed per period at maxUnit.
										// For example, with maxUnit 2400 and 2100 already used, a
										// 300-unit row fits exactly, but the next 300-unit row
										// would reach 2700 and is dropped. Dropped rows still
										// count in both remark tallies.
										if (useCredits[per] + credit <= maxUnit) {
											useCredits[per] += credit;
											grades.Add(new GradeFinalAverageRec {
												Start = start, Period = per, School = schl, Subject = 0,
												OrigGrade = subj, Units = credit, Remark = rgrad, GradingSystem = grsys,
												EvalResult = (byte)evalRes
											});
										}
									}
								}
							}
						// neva gathers the internal rows that pass. grades, which holds the rows
						// from the other query marked with Subject 0, is handed to
						// AddImportedFinal with it.
						List<GradeFinalAverageRec> neva = new List<GradeFinalAverageRec>();
						using (MySqlDataReader mra = NewReader(mc, string.Format(ResourceStrings.LookupString(122651), termNo) + ResourceStrings.LookupString(122690) + cnd1 + ResourceStrings.LookupString(122403), mpro, mlev, mper)) {
							ushort curPer1 = 0;
							while (mra.Read()) {
								ushort per = mra.GetUInt16(0), subj = mra.GetUInt16(1);
								ushort osubj = mra.GetUInt16(2), credit1 = mra.GetUInt16(3);
								byte rgrad = mra.GetByte(4), grsys = mra.GetByte(5);
								int runroll = mra.GetInt32(6);
								// Since curPer1 starts at 0, the first row also triggers the call
								// unless its period is 0. Each call passes the start value of that
								// period's first row.
								if (per != curPer1) {
									Program.AddImportedFinal(neva, grades, runroll);
									curPer1 = per;
								}
								EvalResult arem
									= Enroll.EvaluateInternal(credits, curr, equiv, subj, (GradeRemark)rgrad,
											ignoreCurr, out ushort origSubj);
								countRemarks[rgrad]++;
								if (arem != 0) {
									countRemarksEval[(byte)arem]++;
									if (!useCredits.ContainsKey(per))
										useCredits.Add(per, 0);
									if (useCredits[per] + credit1 <= maxUnit) {
										useCredits[per] += credit1;
										neva.Add(new GradeFinalAverageRec {
											Start = runroll, Period = per, School = 0, Subject = subj,
											OrigGrade = osubj, Units = credit1, Remark = rgrad, GradingSystem = grsys,
											EvalResult = (byte)arem
										});
									}
								}
							}
						}
						// The last call passes int.MaxValue, a bound that no start value exceeds.
						Program.AddImportedFinal(neva, grades, int.MaxValue);
						GradeConversionRec gradeCon = Grade.GetGradeConversion(req.Level);
						double sumRated = 0.0, sumUnits = 0.0;
						// noRound is read from setup once for each subject, inside the loop.
						bool noRound = GetBoolean(mc, Lookup.Table_Setup, Lookup.Field_NoRoundGrade, 1u);
						foreach (GradeFinalAverageRec rat in neva)
							if (rat.OrigGrade != 0 && rat.EvalResult != 0) {
								byte sysForm9 = rat.Subject == 0 ? (byte)0 : substud.GetOrAdd(mc, rat.Subject).Form9;
								ushort convRate = Grade.GradeConvert(gradeCon, rat.School, sysForm9, rat.OrigGrade,
										rat.GradingSystem, rat.Period, noRound);
								// Units and converted grades are both scaled by 100. For example,
								// 8500 over 300 units and 9000 over 200 units give (85×3 + 90×2) /
								// 5 = 87.
								double creditg = rat.Units / 100.0;
								sumRated += convRate / 100.0 * creditg;
								sumUnits += creditg;
							}
						// Counts at remark 6 and 7 are folded into 5, and counts at 8 and 9 into
						// 10, with the source slots zeroed.
						countRemarks[5] += countRemarks[6] + countRemarks[7];
						countRemarks[6] = countRemarks[7] = 0;
						countRemarks[10] += countRemarks[8] + countRemarks[9];
						countRemarks[8] = countRemarks[9] = 0;
						// Average is 0 when no units were summed. SumEval is sent only when
						// ShowMatch is nonzero.
						ret.Add(new FinalAverageGradesRec {
							Code = subInfo.Code, Name = subInfo.Name,
							Course = subInfo.Course, Year = subInfo.Year,
							Average = sumUnits == 0 ? 0 : sumRated / sumUnits,
							Remarks = countRemarks,
							SumEval = req.ShowMatch == 0 ? null : countRemarksEval
						});
					}
				// The list is serialized with Jil, and the resulting string is returned as the OK
				// content.
				return Ok(JSON.Serialize(ret));
			} catch (Exception e) {
				return new ErrorResult(e);
			}
		}
	}
}
