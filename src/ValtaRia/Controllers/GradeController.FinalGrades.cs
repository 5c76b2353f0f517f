/*
 * Builds a student's final-grade and term-grade reports, plus a weighted average, for ASP.NET Web
 * API calls that carry a JSON request body. Each report method makes two passes over the database.
 * The first reader gathers imported grade rows into a holding list marked External. The second
 * reader walks internal grade rows, drops adjacent repeats of a subject, and merges the held
 * imported records in through AddImported* calls at each period change and once more at the end.
 * Both passes evaluate every grade against the credited-subject map, curriculum and equivalence
 * table loaded up front, and convert it with one GradeConversionRec chosen by level.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Results;
using Jil;
using MySqlConnector;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers {
	using static ResourceStrings;
	using static Program;

public partial class GradeController : ApiController {
	/// <summary>
	/// Returns one JSON object holding the merged final-grade list and the lookup maps a report
	/// needs. Every exception, including a malformed request body, becomes an ErrorResult instead
	/// of propagating.
	/// </summary>
	public async Task<IHttpActionResult> GetFinalGrades() {
		try {
			RequestIndividualGrades inp = await TWebUtil.RequestJson<RequestIndividualGrades>(Request);
			Program.LoadSetup(Connection);
			// The course, year, term and curriculum values found here feed only the two header
			// strings in the response and the curriculum map loaded below.
			Enroll.GetCrsYrCurr(Connection, inp.Sub, inp.Period, out ushort crs, out string yr, out string tr, out byte gradeSystem, out ushort curr, out string currNm);

			bool ignoreCurr = inp.IgnoreCurr;

			// The same three parameter objects are handed to both readers, so both queries filter
			// on the same student, level and period.
			MySqlParameter a = ValtaRia.TConnection.Parameter(LookupString(122471), MySqlDbType.UInt32, inp.Sub), b = ValtaRia.TConnection.Parameter(LookupString(122467), MySqlDbType.UByte, inp.Level), c = ValtaRia.TConnection.Parameter(LookupString(122461), MySqlDbType.UInt16, inp.Period);

			Dictionary<ushort, string> dicPers = new Dictionary<ushort, string>();
			Dictionary<ushort, string> dicSchs = new Dictionary<ushort, string>();
			List<GradeFinalRec> lst = new List<GradeFinalRec>();

			string sq = LookupString(122452);
			// The period condition is appended only when Period is nonzero, so a zero Period
			// selects all periods; sq forms the middle of both queries.
			TString.AddCond(ref sq, LookupString(119214), inp.Period != 0);

			ushort pr = 0, sc = 0;
			Dictionary<ushort, string> dicEQsh = new Dictionary<ushort, string>();
			var dcSsh = Lookup.SubjectCache;
			// One conversion record per level is used for every row of both passes.
			GradeConversionRec gradeConv = Grade.GetGradeConversion(inp.Level);

			Dictionary<uint, ushort> dicSC;
			Dictionary<ushort, bool> dicCurr;
			ConcurrentDictionary<ushort, List<ushort>> dicEquivSubj;
			using (ValtaRia.PooledCommand scm = new ValtaRia.PooledCommand(Connection, out MySqlCommand cmd)) {
				// These maps are loaded once, before either reader opens, and are shared by the
				// external and internal evaluation calls.
				dicSC = Enroll.GetSubjectCredited(cmd, inp.Sub);
				dicCurr = Enroll.GetCurr(cmd, curr);
				dicEquivSubj = GetEquiv(cmd);
				bool rndGrd = TLookup.GetBoolean(cmd, Lookup.Table_Setup, Lookup.Field_NoRoundGrade, 1);

				// First pass: imported rows, which carry a school id and the subject id of the
				// source record.
				using (ValtaRia.PooledReader scr = new ValtaRia.PooledReader(Connection, out MySqlDataReader rdr, LookupString(119192)+ sq+ LookupString(118838), a, b, c)) {
					while (rdr.Read()) {
						ushort n1 = rdr.GetUInt16(0), n2 = rdr.GetUInt16(1);
						uint no = rdr.GetUInt32(2);
						string cd = rdr.GetString(3).TrimEnd();
						string nm = rdr.GetString(4).TrimEnd();
						uint origSubj = rdr.GetUInt32(5);
						ushort orge = rdr.GetUInt16(6), preg = rdr.GetUInt16(7), unt = rdr.GetUInt16(8);
						byte rk = rdr.GetByte(9), pr2 = rdr.GetByte(10);
						byte gsys = rdr.GetByte(11);
						int start = rdr.GetInt32(12);

						// An id is written only when it differs from the previous row's, and the
						// indexer makes repeats harmless. For example, periods 3, 3, 5, 3 write
						// keys 3, 5 and 3 again, which leaves {3, 5}. Values stay empty until
						// GetDictField runs.
						if (n1 != pr) {
							dicPers[n1] = string.Empty;
							pr = n1;
						}
						if (n2 != sc) {
							dicSchs[n2] = string.Empty;
							sc = n2;
						}

						// A nonzero currSubj is the curriculum subject the record was matched to;
						// its code is cached in dicEQsh so the report can show it.
						EvalResult evalResult = Enroll.EvaluateExternal(dicSC, dicCurr, dicEquivSubj, origSubj, (GradeRemark) rk, ignoreCurr, out ushort currSubj);
						if (currSubj != 0)
							dicEQsh[currSubj] = dcSsh.GetOrAdd(cmd, currSubj).Code;

						// Imported grades are converted with their own school id and a Form9 level
						// of 0, while internal grades use school 0 and the subject's Form9 level.
						ushort g2 = Grade.GradeConvert(gradeConv, n2, 0, orge, gsys, n1, rndGrd);
						// Imported records get zero hours and are never excluded from the average;
						// they wait in lst until AddImportedFinal merges them.
						lst.Add(new GradeFinalRec {
							Start = start,
							Period = n1,
							School = n2,
							ControlNo = no,
							Subject = origSubj,
							SubjCode = cd,
							SubjName = nm,
							OrigGrade = orge,
							Grade = g2,
							PreGrade = preg,
							Units = unt,
							Hours = 0,
							Remark = rk,
							PreRem = pr2,
							GradingSystem = gsys,
							EvalResult = (byte) evalResult,
							CurrSubj = currSubj,
							ExcludeFromAverage = 0,
							External = true
						});
					}
				}
			}

			ushort prev = 0;
			uint prevNo = 0;
			// pr is reset so that the first internal row always triggers the period-change block.
			pr = 0;
			List<uint> dupl = new List<uint>();

			List<GradeFinalRec> newLst = new List<GradeFinalRec>();
			Dictionary<ushort, ShowGradeCacheRec> dicShowGrDates = new Dictionary<ushort, ShowGradeCacheRec>();
			Dictionary<ushort, List<ushort>> dicEvalTkn = new Dictionary<ushort, List<ushort>>();
			// The requested period is preloaded, so its grade dates and evaluations are present
			// even when no internal row belongs to it.
			if (inp.Period != 0) {
				dicShowGrDates.Add(inp.Period, Grade.ShowGradeDates(inp.Period, inp.Level));
				// Only the institution evaluation list is kept; finaleval is discarded.
				Grade.InstEvalTaken(inp.Sub, inp.Period, inp.Level, inp.Course, out List<ushort> inseval, out List<ushort> finaleval);
				dicEvalTkn.Add(inp.Period, inseval);
			}
			// Caches each institution id's call name so each distinct id is looked up only once.
			var dicInst9L = new Dictionary<ushort, string>();

			// Second pass: internal grades. cmd2 serves the subject-cache and name lookups while
			// gr is open.
			using (ValtaRia.PooledReaderCommand rc = new ValtaRia.PooledReaderCommand(Connection, out MySqlDataReader gr, out MySqlCommand cmd2, LookupString(118814)+ sq+ LookupString(119480), a, b, c)) {
				bool rndGrd2 = TLookup.GetBoolean(cmd2, Lookup.Table_Setup, Lookup.Field_NoRoundGrade, 1);
				while (gr.Read()) {
					ushort n1 = gr.GetUInt16(0);
					uint no = gr.GetUInt32(1);
					ushort subj = gr.GetUInt16(2);
					var sres = dcSsh.GetOrAdd(cmd2, subj);
					string cd = sres.CourseNo.TrimEnd(), nm = sres.Name.TrimEnd();
					ushort orge = gr.GetUInt16(3), g = gr.GetUInt16(4), unt = gr.GetUInt16(5);
					byte rk = gr.GetByte(6), pr2 = gr.GetByte(7), grsys = gr.GetByte(8);
					ushort inst = gr.GetUInt16(9);
					// The Form9 column is read as an object and converted with TConvert.ToInt
					// instead of a typed getter.
					int start = gr.GetInt32(10), form9 = TConvert.ToInt(gr[11]);
					byte anon = gr.GetByte(12);

					//Упишан истиот предмет два пати во различни квартали. Тоа се дупликати
					if (subj == prev) {
						// A repeat is dropped only when the current row's form9 is 0; otherwise
						// both records stay. Only adjacent rows are compared, so this relies on
						// the query's ordering. Example: subject 12 with id 40, then subject 12
						// with id 41 and form9 0, queues id 40 for deletion and keeps 41.
						if (form9 == 0) {
							dupl.Add(prevNo);
							// This removes the previous internal record, the last item of newLst,
							// when the same subject repeats.
							newLst.RemoveAt(newLst.Count - 1);
						}
					}
					prev = subj;
					// prevNo is updated after the comparison, so dupl receives the earlier row's
					// id, not the current one.
					prevNo = gr.GetUInt32(13);

					// On each new period, the dates and evaluations are fetched once per period,
					// and held imported records are merged against this row's start value before
					// its internal rows are added.
					if (n1 != pr) {
						if (!dicShowGrDates.ContainsKey(n1)) {
							dicShowGrDates.Add(n1, Grade.ShowGradeDates(n1, inp.Level));
							Grade.InstEvalTaken(inp.Sub, n1, inp.Level, inp.Course, out List<ushort> inseval, out List<ushort> finaleval);
							dicEvalTkn.Add(n1, inseval);
						}

						//Сите кои се само увезени
						AddImportedFinal(newLst, lst, start);

						// Periods that have only internal rows are recorded here so they also get
						// names.
						dicPers[n1] = string.Empty;
						pr = n1;
					}

					EvalResult evalResult = Enroll.EvaluateInternal(dicSC, dicCurr, dicEquivSubj, subj, (GradeRemark) rk, ignoreCurr, out ushort currSubj);
					if (currSubj != 0)
						dicEQsh[currSubj] = dcSsh.GetOrAdd(cmd2, currSubj).Code;

					byte k9Lev = dcSsh.GetOrAdd(cmd2, subj).Form9;
					// Internal grades pass school 0 and the subject's Form9 level into the
					// conversion.
					ushort grade2 = Grade.GradeConvert(gradeConv, 0, k9Lev, orge, grsys, n1, rndGrd2);
					if (!dicInst9L.ContainsKey(inst))
						dicInst9L.Add(inst, TLookup.GetString(cmd2, Lookup.Table_Inst, Lookup.Field_CallName, inst));
					newLst.Add(new GradeFinalRec {
						Start = start,
						Period = n1,
						ControlNo = no,
						Subject = subj,
						SubjCode = cd,
						SubjName = nm,
						OrigGrade = orge,
						Grade = grade2,
						PreGrade = g,
						Units = unt,
						Hours = sres.TotHours,
						Remark = rk,
						PreRem = pr2,
						GradingSystem = grsys,
						Inst = inst,
						Form9Type = (byte) form9,
						EvalResult = (byte) evalResult,
						CurrSubj = currSubj,
						ExcludeFromAverage = anon,
						External = false
					});
				}
			}
			// Runs after the reader is disposed and writes to the database, so this read endpoint
			// also deletes the ids queued above.
			Grade.DeleteDuplicateIds(Connection, dupl);
			//Сите кои се само увезени
			AddImportedFinal(newLst, lst, int.MaxValue);

			// Fills the empty values gathered for period and school ids.
			Program.GetDictField(LookupString(122461), LookupString(119548), dicPers);
			Program.GetDictField(LookupString(119545), LookupString(119548), dicSchs);

			// Slot order matters to the client: institution names come fourth and
			// equivalent-subject codes fifth. This is the reverse of GetTermGrades.
			return TWebUtil.OkJson(new ReportCriteria<Dictionary<ushort, string>, Dictionary<ushort, string>, List<GradeFinalRec>, Dictionary<ushort, string>, Dictionary<ushort, string>, Dictionary<ushort, List<ushort>>, Dictionary<ushort, ShowGradeCacheRec>, ushort, int, string, string, byte>(
				dicPers,
				dicSchs,
				newLst,
				dicInst9L,
				dicEQsh,
				dicEvalTkn,
				dicShowGrDates,
				inp.Period,
				TConvert.ToDateInt(DateTime.Now),
				crs + LookupString(119536) + yr + LookupString(119536) + tr,
				curr + LookupString(119536) + currNm,
				gradeSystem
			));
		} catch (Exception xc) {
			return new ErrorResult(xc);
		}
	}

	/// <summary>
	/// Same two-pass flow as GetFinalGrades, but the records carry four term grades. Internal
	/// records also carry per-term remarks and GradeP, get School 0, and have no ControlNo set.
	/// </summary>
	public async Task<IHttpActionResult> GetTermGrades() {
		try {
			RequestIndividualGrades inp = await TWebUtil.RequestJson<RequestIndividualGrades>(Request);
			Program.LoadSetup(Connection);
			Enroll.GetCrsYrCurr(Connection, inp.Sub, inp.Period, out ushort crs, out string yr, out string tr, out byte gradeSystem, out ushort curr, out string currNm);

			bool ignoreCurr = inp.IgnoreCurr;

			MySqlParameter a = ValtaRia.TConnection.Parameter(LookupString(119534), MySqlDbType.UInt32, inp.Sub), b = ValtaRia.TConnection.Parameter(LookupString(119530), MySqlDbType.UByte, inp.Level), c = ValtaRia.TConnection.Parameter(LookupString(119524), MySqlDbType.UInt16, inp.Period);

			Dictionary<ushort, string> dicPers = new Dictionary<ushort, string>();
			Dictionary<ushort, string> dicSchs = new Dictionary<ushort, string>();
			Dictionary<ushort, string> dicEQsh = new Dictionary<ushort, string>();
			var dcSsh = Lookup.SubjectCache;
			List<GradeTermRec> lst = new List<GradeTermRec>();

			string sq = LookupString(119519);
			TString.AddCond(ref sq, LookupString(119353), inp.Period != 0);

			ushort pr = 0, sc = 0;
			GradeConversionRec gradeConv = Grade.GetGradeConversion(inp.Level);

			Dictionary<uint, ushort> dicSC;
			Dictionary<ushort, bool> dicCurr;
			ConcurrentDictionary<ushort, List<ushort>> dicEquivSubj;
			using (ValtaRia.PooledCommand scm = new ValtaRia.PooledCommand(Connection, out MySqlCommand cmd)) {
				dicSC = Enroll.GetSubjectCredited(cmd, inp.Sub);
				dicCurr = Enroll.GetCurr(cmd, curr);
				dicEquivSubj = GetEquiv(cmd);
				bool rndGrd = TLookup.GetBoolean(cmd, Lookup.Table_Setup, Lookup.Field_NoRoundGrade, 1);

				using (ValtaRia.PooledReader scr = new ValtaRia.PooledReader(Connection, out MySqlDataReader rdr, LookupString(119331)+ sq+ LookupString(119977), a, b, c)) {
					while (rdr.Read()) {
						ushort n1 = rdr.GetUInt16(0), n2 = rdr.GetUInt16(1);
						string cd = rdr.GetString(2).TrimEnd(), nm = rdr.GetString(3).TrimEnd();
						uint origSubj = rdr.GetUInt32(4);
						// The four term grades are copied as stored; only the overall grade is
						// converted.
						ushort gr1 = rdr.GetUInt16(5), gr2 = rdr.GetUInt16(6), gr3 = rdr.GetUInt16(7), gr4 = rdr.GetUInt16(8);
						ushort orge = rdr.GetUInt16(9), preg = rdr.GetUInt16(10), unt = rdr.GetUInt16(11);
						byte rk = rdr.GetByte(12), pr2 = rdr.GetByte(13);
						byte gsys = rdr.GetByte(14);
						int start = rdr.GetInt32(15);

						if (n1 != pr) {
							dicPers[n1] = string.Empty;
							pr = n1;
						}
						if (n2 != sc) {
							dicSchs[n2] = string.Empty;
							sc = n2;
						}

						// Imported term rows are evaluated by their source subject id, exactly
						// like final grades.
						EvalResult evalResult = Enroll.EvaluateExternal(dicSC, dicCurr, dicEquivSubj, origSubj, (GradeRemark) rk, ignoreCurr, out ushort currSubj);
						if (currSubj != 0)
							dicEQsh[currSubj] = dcSsh.GetOrAdd(cmd, currSubj).Code;

						ushort g2 = Grade.GradeConvert(gradeConv, n2, 0, orge, gsys, n1, rndGrd);
						lst.Add(new GradeTermRec {
							Start = start,
							Period = n1,
							School = n2,
							Subject = origSubj,
							SubjCode = cd,
							SubjName = nm,
							Grade1 = gr1,
							Grade2 = gr2,
							Grade3 = gr3,
							Grade4 = gr4,
							OrigGrade = orge,
							Grade = g2,
							PreGrade = preg,
							Units = unt,
							Hours = 0,
							Remark = rk,
							PreRem = pr2,
							GradingSystem = gsys,
							EvalResult = (byte) evalResult,
							CurrSubj = currSubj,
							ExcludeFromAverage = 0,
							External = true
						});
					}
				}
			}

			ushort prev = 0;
			uint prevNo = 0;
			pr = 0;
			List<uint> dupl = new List<uint>();

			List<GradeTermRec> newLst = new List<GradeTermRec>();
			Dictionary<ushort, ShowGradeCacheRec> dicShowGrDates = new Dictionary<ushort, ShowGradeCacheRec>();
			Dictionary<ushort, List<ushort>> dicEvalTkn = new Dictionary<ushort, List<ushort>>();
			if (inp.Period != 0) {
				dicShowGrDates.Add(inp.Period, Grade.ShowGradeDates(inp.Period, inp.Level));
				Grade.InstEvalTaken(inp.Sub, inp.Period, inp.Level, inp.Course, out List<ushort> inseval, out List<ushort> finaleval);
				dicEvalTkn.Add(inp.Period, inseval);
			}
			var dicInst9L = new Dictionary<ushort, string>();

			using (ValtaRia.PooledReaderCommand rc = new ValtaRia.PooledReaderCommand(Connection, out MySqlDataReader gr, out MySqlCommand cmd2, LookupString(119953)+ sq+ LookupString(120672), a, b, c)) {
				bool rndGrd2 = TLookup.GetBoolean(cmd2, Lookup.Table_Setup, Lookup.Field_NoRoundGrade, 1);
				while (gr.Read()) {
					ushort n1 = gr.GetUInt16(0), subj = gr.GetUInt16(1);
					var scr = dcSsh.GetOrAdd(cmd2, subj);
					string cd = scr.CourseNo.TrimEnd(), nm = scr.Name.TrimEnd();
					// The column layout differs from the final-grade query: the id used for
					// duplicate tracking is column 21 here, not 13.
					ushort gr1 = gr.GetUInt16(2), gr2 = gr.GetUInt16(3), gr3 = gr.GetUInt16(4), gr4 = gr.GetUInt16(5), grp = gr.GetUInt16(6), orge = gr.GetUInt16(7), pg = gr.GetUInt16(8);
					byte rk1 = gr.GetByte(9), rk2 = gr.GetByte(10), rk3 = gr.GetByte(11), rk4 = gr.GetByte(12), rk = gr.GetByte(13), pr2 = gr.GetByte(14);
					ushort unt = gr.GetUInt16(15);
					byte grsys = gr.GetByte(16);
					ushort inst = gr.GetUInt16(17);
					int start = gr.GetInt32(18), form9 = TConvert.ToInt(gr[19]);
					byte anon = gr.GetByte(20);

					//Упишан истиот предмет два пати во различни квартали. Тоа се дупликати
					if (subj == prev) {
						// Same adjacent-repeat rule as final grades: the earlier record is dropped
						// and its id queued only when this row's form9 is 0.
						if (form9 == 0) {
							dupl.Add(prevNo);
							newLst.RemoveAt(newLst.Count - 1);
						}
					}
					prev = subj;
					prevNo = gr.GetUInt32(21);

					if (n1 != pr) {
						if (!dicShowGrDates.ContainsKey(n1)) {
							dicShowGrDates.Add(n1, Grade.ShowGradeDates(n1, inp.Level));
							Grade.InstEvalTaken(inp.Sub, n1, inp.Level, inp.Course, out List<ushort> inseval, out List<ushort> finaleval);
							dicEvalTkn.Add(n1, inseval);
						}

						//Сите кои се само увезени
						AddImportedTerm(newLst, lst, start);

						dicPers[n1] = string.Empty;
						pr = n1;
					}

					EvalResult evalResult = Enroll.EvaluateInternal(dicSC, dicCurr, dicEquivSubj, subj, (GradeRemark) rk, ignoreCurr, out ushort currSubj);
					if (currSubj != 0)
						dicEQsh[currSubj] = dcSsh.GetOrAdd(cmd2, currSubj).Code;

					byte k9Lev = dcSsh.GetOrAdd(cmd2, subj).Form9;
					ushort grade2 = Grade.GradeConvert(gradeConv, 0, k9Lev, orge, grsys, n1, rndGrd2);
					if (!dicInst9L.ContainsKey(inst))
						dicInst9L.Add(inst, TLookup.GetString(cmd2, Lookup.Table_Inst, Lookup.Field_CallName, inst));

					// Hours come from the subject cache, while imported records keep 0.
					newLst.Add(new GradeTermRec {
						Start = start,
						Period = n1,
						School = 0,
						Subject = subj,
						SubjCode = cd,
						SubjName = nm,
						Grade1 = gr1,
						Grade2 = gr2,
						Grade3 = gr3,
						Grade4 = gr4,
						GradeP = grp,
						Remark1 = rk1,
						Remark2 = rk2,
						Remark3 = rk3,
						Remark4 = rk4,
						OrigGrade = orge,
						Grade = grade2,
						PreGrade = pg,
						Units = unt,
						Hours = scr.TotHours,
						Remark = rk,
						PreRem = pr2,
						GradingSystem = grsys,
						Inst = inst,
						Form9Type = (byte) form9,
						EvalResult = (byte) evalResult,
						CurrSubj = currSubj,
						ExcludeFromAverage = anon,
						External = false
					});
				}
			}
			// Deletes the queued duplicate ids once the reader has closed.
			Grade.DeleteDuplicateIds(Connection, dupl);
			//Сите кои се само увезени
			AddImportedTerm(newLst, lst, int.MaxValue);

			Program.GetDictField(LookupString(119524), LookupString(120484), dicPers);
			Program.GetDictField(LookupString(120481), LookupString(120484), dicSchs);

			// Unlike GetFinalGrades, this wrapper receives the equivalent-subject codes fourth and
			// the institution names fifth.
			return TWebUtil.OkJson(new ReportCriteriaVariant<Dictionary<ushort, string>, Dictionary<ushort, string>, List<GradeTermRec>, Dictionary<ushort, string>, Dictionary<ushort, string>, Dictionary<ushort, List<ushort>>, Dictionary<ushort, ShowGradeCacheRec>, ushort, int, string, string, byte>(
				dicPers,
				dicSchs,
				newLst,
				dicEQsh,
				dicInst9L,
				dicEvalTkn,
				dicShowGrDates,
				inp.Period,
				TConvert.ToDateInt(DateTime.Now),
				crs+ LookupString(120472)+ yr+ LookupString(120472)+ tr,
				curr+ LookupString(120472)+ currNm,
				gradeSystem
			));
		} catch (Exception xc) {
			return new ErrorResult(xc);
		}
	}

	/// <summary>
	/// Returns only the weighted average computed by Grade.GetWAvg for the request; failures become
	/// an ErrorResult.
	/// </summary>
	public async Task<IHttpActionResult> GetWAvg() {
		try {
			RequestIndividualGrades inp = await TWebUtil.RequestJson<RequestIndividualGrades>(Request);
			double avg = Grade.GetWAvg(Connection, inp);
			// The double is serialized with Jil, and the resulting text is passed to Ok rather
			// than through TWebUtil.OkJson.
			return Ok(JSON.Serialize(avg));
		} catch (Exception xc) {
			return new ErrorResult(xc);
		}
	}

	public struct DayTypeRec {
		public byte Day;
		public byte Type;
	}

	public struct CodeNameNoRec {
		public string Code;
		public string Name;
		public byte No;
	}

	public struct GradeRemarkRec {
		public ushort Grade;
		public byte Remark;
		public string PerCode;
	}

	/// <summary>
	/// Remarks and SumEval are array references, so they are null in a default value, and a copy of
	/// the struct shares the same arrays.
	/// </summary>
	public struct FinalAverageGradesRec {
		public string Code;
		public string Name;
		public string Course;
		public byte Year;
		public double Average;
		public int[] Remarks;
		public int[] SumEval;
	}
}

}
