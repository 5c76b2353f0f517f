/*
 * Serves HTTP POST endpoints for saving exam answers, listing instructors open for evaluation, and
 * reporting entrance exam slots and dates. Each action reads its JSON body into a nested request
 * class, then either delegates to Program or Admission or runs its own query, and returns JSON;
 * any exception becomes an ErrorResult. All actions share one static TConnection and take pooled
 * commands or readers from it inside using blocks. The instructor evaluation and entrance exam
 * schedules are loaded through TLookup.ObjectCache and filtered in memory against today's integer
 * date. Only the three save endpoints carry BasicAuthenticationFilter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using System.Data.Common;
using Jil;

using MySqlConnector;

using TWebApi;
using ValtaRia;

namespace ValtaRia.Controllers
{
	public class ExamController : ApiController
	{
		/// <summary>
		/// One connection object is shared by every request and controller instance, so all
		/// database work here goes through it.
		/// </summary>
		private static readonly TConnection _connection = new TConnection();

		public class RequestSaveObsVal
		{
			public uint EnrollNo;
			public byte TermNo;
			public ushort Question;
			public byte Answer;
			public uint DetId;
		}

		[BasicAuthenticationFilter, HttpPost, Route("saveobsval")]
		public async Task<IHttpActionResult> SaveObsVal()
		{
			try
			{
				RequestSaveObsVal q = await TWebUtil.RequestJson<RequestSaveObsVal>(Request);
				// The returned uint comes from Program.SaveObsVal and is passed back to the client
				// unchanged, serialized as JSON.
				uint retVal = Program.SaveObsVal(_connection, q);
				return Ok(JSON.Serialize<uint>(retVal));
			}
			catch (Exception ex) { return new ErrorResult(ex); }

		}

		public class RequestSaveAnswerComments
		{
			public uint Class;
			public ushort Exam;
			public uint Sub;
			public ushort Period;
			public ushort Question;
			public string Comments;
			public uint DetId;
		}

		[BasicAuthenticationFilter, HttpPost, Route("saveanscom")]
		public async Task<IHttpActionResult> SaveAnswerComments()
		{
			try
			{
				RequestSaveAnswerComments q = await TWebUtil.RequestJson<RequestSaveAnswerComments>(Request);
				uint retVal = Program.SaveAnswerComments(_connection, q);
				return Ok(JSON.Serialize<uint>(retVal));
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		public class RequestSaveAnswerMultipleChoice
		{
			public uint Class;
			public ushort Exam;
			public uint Sub;
			public ushort Period;
			public ushort Question;
			public byte Answer;
			public byte Score;
			public uint DetId;
		}

		[BasicAuthenticationFilter, HttpPost, Route("saveansdet")]
		public async Task<IHttpActionResult> SaveAnswerMultipleChoice()
		{
			try
			{
				RequestSaveAnswerMultipleChoice q = await TWebUtil.RequestJson<RequestSaveAnswerMultipleChoice>(Request);
				uint retVal = Program.SaveAnswerMultipleChoice(_connection, q);
				return Ok(JSON.Serialize<uint>(retVal));
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		public class RequestInstEval
		{
			public byte Level;
			public ushort Course;
			public uint Sub;
		}

		[HttpPost, Route("insteval")]
		public async Task<IHttpActionResult> InstEval()
		{
			try
			{
				RequestInstEval q = await TWebUtil.RequestJson<RequestInstEval>(Request);
				int date = TConvert.ToDateInt(DateTime.Now);

				// The schedule list is looked up in the object cache under Id 1 and
				// Object_InstEvalSched, with Grade.GetInstEvalSched as the loader for that key.
				List<Grade.InstEvalSchedRec> insteval = TLookup.ObjectCache.GetOrAddX<List<Grade.InstEvalSchedRec>>(
					new LookupObject() { Id = 1, ObjectIndex = Lookup.Object_InstEvalSched },
					(c, pa) => Grade.GetInstEvalSched(c)
					);
				ushort p = 0;
				string ps = string.Empty;
				ushort e = 0;
				string es = string.Empty;
				MySqlCommand cmd;
				using (new PooledCommand(_connection, out cmd))
				{
					foreach (Grade.InstEvalSchedRec x in insteval)
					{
						// A record matches when either the level or the course equals the
						// request's value, so a match on one field is enough.
						if (x.Level == q.Level || x.Course == q.Course)
						{
							// The window is inclusive at both ends, and the break keeps only the
							// first matching record in list order.
							if (x.Start <= date && x.End >= date)
							{
								p = x.Period;
								ps = TLookup.GetString(cmd, Lookup.Table_Period, Lookup.Field_Name, x.Period);
								e = x.Exam;
								es = TLookup.GetString(cmd, Lookup.Table_Exam, Lookup.Field_Code, x.Exam);

								break;
							}
						}
					}

				}
				// A period of 0 marks that no record matched, and the result is an informational
				// message, not an error.
				if (p == 0) return new InfoResult("No Available Instructors' Evaluation");

				CacheUIntKey<SubjectCacheRec> subCache = Lookup.SubjectCache;
				CacheUIntKey<ClassCacheRec> clsCache = Lookup.ClassCache;

				List<string[]> insts = new List<string[]>();
				MySqlDataReader dr;
				using (new PooledReaderCommand(_connection, out dr, out cmd, Grade.SqlInstEval,
					TConnection.Parameter("@sub", MySqlDbType.UInt32, q.Sub),
					TConnection.Parameter("@period", MySqlDbType.UInt16, p)))
				{
					// Rows are skipped only when their id equals the previous row's, so duplicates
					// must be adjacent. For example, ids 5,5,7 yield 5,7, but 5,7,5 yield all
					// three rows.
					uint prevId = 0;
					while (dr.Read())
					{
						uint id = dr.GetUInt32(0);
						if (id == prevId) continue;
						prevId = id;
						ushort i = TConvert.ToUShort(dr[1]);
						ClassCacheRec clsRec = clsCache.GetOrAdd(cmd, id);
						SubjectCacheRec subRec = subCache.GetOrAdd(cmd, clsRec.Subject);
						string instructor = TLookup.GetString(cmd, Lookup.Table_Inst, Lookup.Field_Name, i);
						// Each entry is ordered as class code, subject code, instructor name, then
						// class id as text.
						insts.Add(new string[] { clsRec.Code, subRec.Code, instructor, id.ToString() });
					}
				}

				// The response carries the period id and name, the exam id and code, and the
				// instructor rows.
				return TWebUtil.OkJson<PeriodExamBundle<ushort, string, ushort, string, List<string[]>>>(new PeriodExamBundle<ushort, string, ushort, string, List<string[]>>(p, ps, e, es, insts));
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		public class RequestEntExamTime
		{
			public byte Level;
			public ushort Course;
			public int Date;
		}

		public struct EntExamTimeRec
		{
			public ushort Id;
			public ushort Slots;
			public byte RequireType;
			public string Time;
		}

		[HttpPost, Route("entexamtime")]
		public async Task<IHttpActionResult> EntExamTime()
		{
			try
			{
				RequestEntExamTime q = await TWebUtil.RequestJson<RequestEntExamTime>(Request);
				MySqlParameter plvl = TConnection.Parameter("@lvl", MySqlDbType.UByte, q.Level);
				MySqlParameter pc = TConnection.Parameter("@course", MySqlDbType.UInt16, q.Course);
				MySqlParameter pdt = TConnection.Parameter("@date", MySqlDbType.Int32, q.Date);
				List<EntExamTimeRec> recs = new List<EntExamTimeRec>();
				MySqlDataReader dr;
				using (new PooledReader(_connection, out dr, Admission.SqlEntExamTime, plvl, pc, pdt))
				{
					while (dr.Read())
					{
						// Columns are read by position: 0 is the id, 1 the slots, 2 the require
						// type and 3 the time text.
						recs.Add(new EntExamTimeRec()
						{
							Id = dr.GetUInt16(0),
							Slots = dr.GetUInt16(1),
							RequireType = dr.GetByte(2),
							Time = dr.GetString(3)
						});
					}
				}

				return TWebUtil.OkJson(recs);
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		public struct EntExamSchedRec
		{
			public ushort Id;
			public string Sched;
		}

		public class RequestEntExamDates
		{
			public byte Level;
			public ushort Course;
		}

		[HttpPost, Route("entexamdates")]
		public async Task<IHttpActionResult> EntExamDates()
		{
			try
			{
				RequestEntExamDates q = await TWebUtil.RequestJson<RequestEntExamDates>(Request);
				MySqlParameter plvl = TConnection.Parameter("@lvl", MySqlDbType.UByte, q.Level);
				MySqlParameter pc = TConnection.Parameter("@course", MySqlDbType.UInt16, q.Course);

				// Every piece is appended with a leading ", ", and the first one is stripped
				// before the response is built.
				string sched = string.Empty;
				// Counts the pieces appended to sched. Once it passes 14, the loops stop adding
				// more.
				int prevmon = 0;
				// Starts at 0, which matches no real month, so the first day appended always
				// carries its month name.
				int month = 0;
				bool hasSched = false;
				// Today's date is an int, compared directly with the cached ApplyStart, ApplyEnd,
				// Start and End values.
				int date = TDateTime.NowInt();
				List<Admission.EntExamSchedRec> scheds = TLookup.ObjectCache.GetOrAddX<List<Admission.EntExamSchedRec>>(
					new LookupObject() { Id = 1, ObjectIndex = Lookup.Object_EntExamSched },
					(cmd, pa) => {
						List<Admission.EntExamSchedRec> recs = new List<Admission.EntExamSchedRec>();
						using (MySqlDataReader dr = TConnection.NewReader(cmd, Admission.SqlEntExamDates))
						{
							while (dr.Read())
							{
								recs.Add(new Admission.EntExamSchedRec()
								{
									Id = dr.GetUInt16(0),
									Level = dr.GetByte(1),
									Course = dr.GetUInt16(2),
									ApplyStart = dr.GetInt32(3),
									ApplyEnd = dr.GetInt32(4),
									RequireType = dr.GetByte(5),
									Start = dr.GetInt32(6),
									End = dr.GetInt32(7)
								});
							}
						}
						return recs;
					}
				);

				byte lvl = q.Level;
				ushort crs = q.Course;
				ushort schedid = 0;
				foreach (Admission.EntExamSchedRec x in scheds)
				{
					if (x.Level == lvl)
					{
						// A record whose Course is 0 matches every course of the requested level.
						if (x.Course == crs || x.Course == 0)
						{
							if (x.ApplyStart <= date && x.ApplyEnd >= date)
							{
								hasSched = true;
								// With require type 0 the record's id is returned and any text
								// built so far is discarded. No later records are examined.
								if (x.RequireType == 0)
								{
									schedid = x.Id;
									sched = string.Empty;
									break; // just exit
								}

								int daystart = x.Start;
								int dayend = x.End;
								// A one-day schedule is skipped entirely if that day is already
								// past.
								if (daystart == dayend)
								{
									if (daystart < date) continue; /* cannot access past sched */
									DateTime dtm = TConvert.ToDateTime(daystart);
									string el = ", " + dtm.Day.ToString();
									// A new month adds its name before the day. For example, days
									// 3 and 4 of one month give "MonthName, 3, 4" after the strip.
									if (dtm.Month != month)
									{
										++prevmon;
										sched += ", " + TDateTime.MonthName(dtm) + el;
										month = dtm.Month;
									}
									else if (TString.Right(sched, el.Length) != el)
									{
										++prevmon;
										sched += el;
									}
								}
								else
								{
									// Steps the integer date by one and skips days before today.
									for (int i = daystart; i <= dayend; ++i)
									{
										if (i >= date) /* cannot access past sched */
										{
											DateTime dtm = TConvert.ToDateTime(i);
											string el = ", " + dtm.Day.ToString();
											if (dtm.Month != month)
											{
												++prevmon;
												sched += ", " + TDateTime.MonthName(dtm) + el;
												month = dtm.Month;
											}
											else if (TString.Right(sched, el.Length) != el)
											{
												++prevmon;
												sched += el;
											}
											// This break leaves only the day loop, so the check
											// after it is needed to leave the record loop as well.
											if (prevmon > 14) break;
										}
									}
								}

								if (prevmon > 14) break;
							}
						}
					}
				}

				// hasSched is true when any matching record's application window contains today,
				// even if no dates were added. schedid stays 0 unless a require type 0 record was
				// found.
				return TWebUtil.OkJson<ExamSchedTuple<bool, int, string>>(new ExamSchedTuple<bool, int, string>(hasSched, schedid, sched.Length == 0 ? string.Empty : sched.Substring(2)));
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		public class RequestCountEntExam
		{
			public int ExamDate;
			public uint ExamSched;
			public uint AppId;
		}

		[HttpPost, Route("countentexam")]
		public async Task<IHttpActionResult> CountEntExam()
		{
			try
			{
				RequestCountEntExam q = await TWebUtil.RequestJson<RequestCountEntExam>(Request);
				// The count and its meaning are decided by Admission.CountEntExam. The value is
				// returned unchanged as JSON.
				return TWebUtil.OkJson<int>(Admission.CountEntExam(_connection, q.ExamDate, q.ExamSched, q.AppId));
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		public class RequestEntExamSched
		{
			public byte Level;
			public int Start;
			public int End;
		}

		[HttpPost, Route("entexamsched")]
		public async Task<IHttpActionResult> EntExamSched()
		{
			try
			{
				RequestEntExamSched q = await TWebUtil.RequestJson<RequestEntExamSched>(Request);
				MySqlParameter plvl = TConnection.Parameter("@lvl", MySqlDbType.UByte, q.Level);
				MySqlParameter pstart = TConnection.Parameter("@start", MySqlDbType.Int32, q.Start);
				MySqlParameter pend = TConnection.Parameter("@end", MySqlDbType.Int32, q.End);
				List<EntExamSchedRec> recs = new List<EntExamSchedRec>();
				
				MySqlDataReader dr;
				MySqlCommand cmd;
				// The level and the start and end values bound the query. Each row gives an id in
				// column 0 and schedule text in column 1.
				using (new PooledReaderCommand(_connection, out dr, out cmd, Admission.SqlEntExamSched, plvl, pstart, pend))
				{
					while (dr.Read())
					{
						recs.Add(new EntExamSchedRec()
						{
							Id = dr.GetUInt16(0),
							Sched = dr.GetString(1)
						});
					}
				}

				return TWebUtil.OkJson(recs);
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

	}
}
