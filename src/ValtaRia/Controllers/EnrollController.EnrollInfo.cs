/*
 * Three enrollment endpoints of a partial API controller each read a JSON request body and then
 * query MySQL through Connection and the Lookup caches. Each one returns JSON, or an ErrorResult
 * when an exception is raised inside its try block. InitialData gathers the data needed to start
 * an enrollment: an access gate, evaluation exclusions, the previous balance and promissory flag,
 * an existing or derived enrollment record, subjects, down-payment plans and failed-subject
 * counts. Along the way it can write to the database. EnrollInfo returns the cached enrollment
 * record for a subject and period, with department, course and address text added. EnrollStatus
 * returns the enrolled subjects, either as full records or as ids, together with the validation
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using MySqlConnector;

using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers {
	public partial class EnrollController:ApiController {

		/// <summary>
		/// Fills a scratch EnrollInfoRec step by step and copies it into a fresh record at the end.
		/// It may update two tables: it clears a pending record when a promissory note is applied,
		/// and it sets freshman and regular flags for a subject with no prior row.
		/// </summary>
		public async Task<IHttpActionResult> InitialData() {
			// The request is parsed before the try block, so a malformed body is not turned into
			// an ErrorResult here.
			var data = await TWebUtil.RequestJson<RequestEnrollData>(Request);
			var info = new EnrollInfoRec();
			try {
				// paramSub and paramPeriod are reused by several queries further down.
				MySqlParameter paramSub = TConnection.Parameter(ResourceStrings.LookupString(103684),MySqlDbType.UInt32,data.Sub);
				MySqlParameter paramPeriod = TConnection.Parameter(ResourceStrings.LookupString(103680),MySqlDbType.UInt16,data.Period);
				string[] setup = TLookup.GetRowX(Lookup.Table_Setup,1);
				// When the setup's allow-enroll field matches the configured value, the scalar
				// query must find a row for this subject and period. Without one, the request ends
				// with an InfoResult message and no data.
				if (TLookup.GetNumericString(setup,Lookup.Table_Setup,Lookup.Field_AllowEnroll) == ResourceStrings.LookupString(103803)) {
					if (Connection.ExecScalar(ResourceStrings.LookupString(103801),paramSub,paramPeriod) == null) return new InfoResult(ResourceStrings.LookupString(103610));
				}

				bool evalNoEnroll = TLookup.GetNumericString(setup,Lookup.Table_Setup,Lookup.Field_NoEvalNoEnroll) == ResourceStrings.LookupString(103803);
				info.TeachEval = string.Empty;

				if (evalNoEnroll) {
					// A result of 0 means no earlier enrollment; only an earlier period that
					// differs from the requested one is checked for evaluations.
					ushort period = Enroll.LastEnrollPeriod(Connection,data.Sub);
					if (period != 0 && period != data.Period) {
						Grade.InstEvalTaken(data.Sub,period,data.Level,data.Course,out _,out List<ushort> exclude);
						if (exclude != null && exclude.Count > 0) {
							Connection.ExecAction(delegate (MySqlCommand cmd){ /* lookup subjects */
								foreach (ushort subj in exclude) {
									// Each excluded subject id is resolved through the subject
									// cache, and its code is appended after a separator.
									SubjectCacheRec subjCache = Lookup.SubjectCache.GetOrAdd(cmd,subj);
									info.TeachEval += ResourceStrings.LookupString(103689) + subjCache.Code;
								}
								// The separator is added before every code, so the first two
								// characters are cut off the joined string.
								info.TeachEval = info.TeachEval.Substring(2);
							});
						}
					}
				}


				/* Check for Balance & automatically promisory if not cleared */
				decimal prevBal = Account.StudPrevBal(Connection,data.Sub,data.PeriodStart,false);
				// decimal.Parse throws when the setup value is not numeric; the catch below
				// returns that as an ErrorResult.
				decimal enrBal = decimal.Parse(TLookup.GetNumericString(setup,Lookup.Table_Setup,Lookup.Field_EnrollMinBal));
				byte promisory = 0;
				// Example: with prevBal 1500, enrBal 1000 and EnrollMinBal 0, the branch runs. Any
				// nonzero EnrollMinBal skips it whatever the balance.
				if (prevBal > enrBal && data.EnrollMinBal == 0) {
					MySqlParameter paramCleared = TConnection.Parameter(ResourceStrings.LookupString(103579),MySqlDbType.UByte,(byte)0);
					// The query runs with cleared set to 0, looking for a pending row. Its scalar
					// result becomes the uint key for the update.
					object objNoEnrolling = Connection.ExecScalar(ResourceStrings.LookupString(103572),paramSub,paramPeriod,paramCleared);
					if (objNoEnrolling != null) {
						promisory = 1;
						// The same parameter object is reused with value 1, so the update marks
						// that row cleared and promisory is reported as 1.
						paramCleared.Value = (byte)1;
						Connection.ExecNonQuery(ResourceStrings.LookupString(103626),TConnection.Parameter(ResourceStrings.LookupString(103438),MySqlDbType.UInt32,Convert.ToUInt32(objNoEnrolling)),paramCleared);
					}
				}
				info.PrevBal = prevBal;
				info.Promisory = promisory;
				info.Cleared = Enroll.StudCleared(Connection,data.Sub) ? (byte)1 : (byte)0;
				// A result of 0 means no enrollment exists for this period; the fallback branch
				// below then builds the record.
				uint enrollno = Enroll.GetEnrollNo(Connection,data.Sub,data.Period);
				info.EnrollData = null;
				if (enrollno != 0) {
					using PooledReaderCommand pool1 = new PooledReaderCommand(Connection,out MySqlDataReader r1,out MySqlCommand cmd,ResourceStrings.LookupString(103426),TConnection.Parameter(ResourceStrings.LookupString(103437),MySqlDbType.UInt32,enrollno));
					if (r1.Read()) {
						// A user number of 0 gives an empty UserName; otherwise the name is looked
						// up through the reader's own command.
						ushort userno = r1.GetUInt16(28);
						info.EnrollData = new RequestSaveEnrollData() {
							Sub = data.Sub,Period = data.Period,Term = data.PeriodTerm,Course = r1.GetUInt16(0),Curr = r1.GetUInt16(1),
							Dept = r1.GetByte(2),Level = r1.GetByte(3),Year = r1.GetByte(4),
							SectionNo = r1.GetByte(5),Section = r1.GetUInt16(6),
							TfLevel = r1.GetByte(7),New = r1.GetByte(8),Freshman = r1.GetByte(9),Transferee = r1.GetByte(10),
							Regular = r1.GetByte(11),Returnee = r1.GetByte(12),
							Shifter = r1.GetByte(13),CrossEnr = r1.GetByte(14),Foreigner = r1.GetByte(15),Transnat = r1.GetByte(16),
							AssDown = r1.GetUInt16(17),SpecAss = r1.GetByte(18),Extension = r1.GetByte(19),Graduating = r1.GetByte(20),
							AddDrop = r1.GetByte(21),LateEnr = r1.GetByte(22),Validated = r1.GetByte(23),
							Sex = r1.GetByte(24),
							CourseCode = r1[25].ToString(),CourseName = r1[26].ToString(),CurrName = r1[27].ToString(),
							UserName = userno == 0 ? string.Empty : TLookup.GetString(cmd,Lookup.Table_Users,Lookup.Field_Code,(uint)userno),
							ClassCodes = string.Empty,EnrCount = 1
						};
						// When the enrollment row carries no curriculum, column 29 supplies one.
						if (info.EnrollData.Curr == 0) info.EnrollData.Curr = TConvert.ToUShort(r1[29]);
					}
				}

				// This runs when there is no enrollment number or its query returned no row.
				if (info.EnrollData == null) {
					ushort course = 0;
					byte dept = 0;
					byte level = 0;
					byte year = 0;
					ushort curr = 0;
					byte addon = 0;
					byte regular = 0;
					byte freshman = 0;
					byte tfLevel = 0;
					byte sex = 0;
					string courseCode = string.Empty;
					string courseName = string.Empty;
					string currName = string.Empty;

					// first stays true when the subject query returns nothing.
					bool first = true;
					using (PooledReader pool = new PooledReader(Connection,out MySqlDataReader r,ResourceStrings.LookupString(103999),paramSub)) {
						if (r.Read()) {
							first = false;
							course = r.GetUInt16(0);
							dept = r.GetByte(1);
							level = r.GetByte(2);
							curr = r.GetUInt16(3);
							addon = r.GetByte(4);
							r.GetByte(5);
							tfLevel = r.GetByte(6);
							freshman = r.GetByte(7);
							regular = r.GetByte(8);
							sex = r.GetByte(9);
							year = r.GetByte(10);
							courseCode = r[11].ToString();
							courseName = r[12].ToString();
							currName = r[13].ToString();
						}
					}
					// With no row found, the subject is saved as freshman and regular, and its
					// cache entry is deleted so that later reads load the new flags.
					if (first) {
						freshman = 1;
						regular = 1;
						MySqlParameter paramFr = TConnection.Parameter(ResourceStrings.LookupString(125400),MySqlDbType.UByte,freshman);
						MySqlParameter paramRe = TConnection.Parameter(ResourceStrings.LookupString(125396),MySqlDbType.UByte,regular);
						Connection.ExecNonQuery(ResourceStrings.LookupString(125388),paramSub,paramFr,paramRe);
						Lookup.SubCache.Delete(data.Sub,true);
					}
					// A zero year becomes 1. Section and most status flags start at 0.
					info.EnrollData = new RequestSaveEnrollData() {
						Sub = data.Sub,Period = data.Period,Term = data.PeriodTerm,Course = course,Curr = curr,
						Dept = dept,Level = level,Year = year == 0 ? (byte)1 : year,
						SectionNo = 0,Section = 0,TfLevel = 0,New = freshman,Freshman = tfLevel,Transferee = addon,Regular = regular,Returnee = 0,
						Shifter = 0,CrossEnr = 0,Foreigner = 0,Transnat = 0,AssDown = 0,Graduating = 0,SpecAss = 0,Extension = 0,AddDrop = 0,LateEnr = 0,Validated = 0,
						Sex = sex,CourseCode = courseCode,CourseName = courseName,CurrName = currName,UserName = string.Empty,
						ClassCodes = string.Empty,EnrCount = 1
					};
				}

				List<string[]> preEnlisted = Enroll.PreEnlistedSubjects(Connection,data.Sub,data.Period,info.EnrollData.Curr,data.AutoEval == 1);
				// With enrollno 0, this asks for the subjects of enrollment number 0.
				List<Enroll.EnrolledSubjectRec> subjects = Enroll.EnrolledSubjects(Connection,enrollno);
				// finishedAll stays false when there is no curriculum, because CurrYear never
				// runs.
				bool finishedAll = false;
				if (info.EnrollData.Curr != 0) {
					Connection.ExecAction(delegate (MySqlCommand cmd){
						Enroll.CurrYear(cmd,data.Sub,data.Level,info.EnrollData.Curr,data.PeriodTerm,data.AutoEval,info.EnrollData.Regular,byte.MaxValue,false,out _,out finishedAll);
					});
				}
				List<IdCodeRec> assDownArr = new List<IdCodeRec>();
				// In each plan field, 0 (or New false) acts as a wildcard. For example, a plan
				// with Level 0 and Dept 3 matches any level in department 3.
				if (TLookup.GetByte(setup,Lookup.Table_Setup,Lookup.Field_AssDownPlan) == 1) {
					foreach (DownRec down in Account.RetrieveDown(Connection,data.Period).Down) {
						if (down.Level == 0 || down.Level == info.EnrollData.Level)
							if (down.Dept == 0 || down.Dept == info.EnrollData.Dept)
								if (down.Course == 0 || down.Course == info.EnrollData.Course)
									if (down.Year == 0 || down.Year == info.EnrollData.Year)
										if (down.New == false || info.EnrollData.New == 1)
											assDownArr.Add(new IdCodeRec() { Id = down.Id,Code = down.Code });
					}
				}

				(ushort periodNo,int subjCount) = TLookup.GetByte(setup,Lookup.Table_Setup,Lookup.Field_PayFailedSubj) == 0 ? ((ushort)0,0) : Grade.FailedSubjCount(Connection,data.Sub,data.Period);
				// The scratch record's fields are copied into a new response record. FailedPeriod
				// looks up period 0 when the failed-subject check is disabled.
				return TWebUtil.OkJson(new EnrollInfoRec() {
					EnrollData = info.EnrollData,
					PreEnlisted = preEnlisted,
					Subjects = subjects,
					AssDownArr = assDownArr,
					FinishedAll = finishedAll ? (byte)1 : (byte)0,
					PrevBal = info.PrevBal,Promisory = info.Promisory,TeachEval = info.TeachEval,Cleared = info.Cleared,
					FailedPeriod = TLookup.GetStringX(Lookup.Table_Period,Lookup.Field_Name,periodNo),
					FailedCount = subjCount
				});
			} catch (Exception ex) {
				return new ErrorResult(ex);
			}
		}

		
		/// <summary>
		/// When data.Enroll is set, the cached record is returned as is, even if it is null.
		/// Otherwise a null record gives OkNull.
		/// </summary>
		public async Task<IHttpActionResult> EnrollInfo() {
			var data = await TWebUtil.RequestJson<RequestEnrollData2>(Request);
			try {
				uint enrollNo = Enroll.GetEnrollNo(Connection,data.Sub,data.Period);
				EnrollNoCacheRec enrollRec = Lookup.EnrollNoCache.GetOrAddX(enrollNo);
				if (data.Enroll) return TWebUtil.OkJson(enrollRec);
				if (enrollRec == null) return TWebUtil.OkNull();
				string dept = string.Empty;
				string course = string.Empty;
				string addr = string.Empty;
				Connection.ExecAction(delegate (MySqlCommand cmd) {
					dept = TLookup.GetNumericString(cmd,Lookup.Table_Dept,Lookup.Field_Code,enrollRec.Dept);
					course = TLookup.GetNumericString(cmd,Lookup.Table_Course,Lookup.Field_Code,enrollRec.Course);
					var subRec = Lookup.SubCache.GetOrAdd(cmd,data.Sub);
					string str = TLookup.GetString(cmd,Lookup.Table_Street,Lookup.Field_Name,subRec.HomeStreet);
					string place = TLookup.GetString(cmd,Lookup.Table_Places,Lookup.Field_Name,subRec.HomeAddress);
					// The address is street and place joined by a separator; if one is empty, the
					// other is used alone, and if both are empty, the result is empty.
					addr = str.Length == 0 ? place : place.Length == 0 ? str : str + ResourceStrings.LookupString(125194) + place;
				});
				return TWebUtil.OkJson(new EnrollNoCacheBundle<EnrollNoCacheRec,string,string,string>(enrollRec,dept,course,addr));
			} catch (Exception ex) {
				return new ErrorResult(ex);
			}
		}


		/// <summary>
		/// Returns the enrollment number and validation flag along with the subject data.
		/// </summary>
		public async Task<IHttpActionResult> EnrollStatus() {
			var data = await TWebUtil.RequestJson<RequestEnrolledSubj>(Request);
			try {
				Enroll.GetEnrollNoEtc(Connection,data.Sub,data.Period,out uint enrollNo,out byte validated);
				// A JustIds value of 0 asks for full subject records; any other value asks for a
				// single id string.
				if (data.JustIds == 0) {
					var subjects = Connection.ExecFunc((MySqlCommand cmd) => Enroll.EnrolledSubjects(Connection,enrollNo));
					return TWebUtil.OkJson(new Enroll.EnrolledSubjectList { EnrollNo = enrollNo,Validated = validated,Subjects = subjects });
				} else {
					string subjects = Enroll.GetEnrolledSubjectIds(Connection,enrollNo);
					return TWebUtil.OkJson(new Enroll.EnrolledSubjectIds { EnrollNo = enrollNo,Validated = validated,Subjects = subjects });
				}
			} catch (Exception ex) {
				return new ErrorResult(ex);
			}
		}


	}
}
