using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
	public partial class EnrollController : ApiController
	{
		/// <summary>
		/// The setup row decides which class builder runs. Only the exact value "R" selects regular
		/// classes, and any other value, including an empty one, builds irregular classes.
		/// </summary>
		public async Task<IHttpActionResult> PostCreateClasses()
		{
			try {
				var rq = await TWebUtil.RequestJson<RequestCreateClasses>(Request);
				if (TLookup.GetNumericString(TLookup.GetRowX(Lookup.Table_Setup, 1), Lookup.Table_Setup, Lookup.Field_CreateRegularClasses) == "R")
					return Enroll.CreateRegularClasses(Connection, rq);
				else
					return Enroll.CreateIrregularClasses(Connection, rq);
			}
			catch (Exception e) {
				return new ErrorResult(e);
			}
		}

		public static partial class Enroll2 {
		public static IHttpActionResult DelClasses(RequestDeleteClasses rq)
		{
			try {
				var parPeriod = TConnection.Parameter("iPeriod", MySqlDbType.UInt16, rq.Period);
				// Both checks reuse parPeriod. If any enrolled class or any class list exists for
				// the period, nothing is deleted and the reason comes back as info.
				var enrolled = Connection.ExecScalar("select 1 from tblEnrollClass where Period = @iPeriod", parPeriod);
				var cannotDelete = "Classes cannot be deleted.";
				if (enrolled != null)
					return new InfoResult(cannotDelete + " Some classes have already been enrolled.");
				else if (Connection.ExecScalar("select 1 from tblClassStudList where Period = @iPeriod", parPeriod) != null)
					return new InfoResult(cannotDelete + " Some classes have a class list already.");
				else {
					// Schedules and offerings go before tblClass because their subqueries find
					// classes through tblClass. Deleting tblClass first would leave these rows
					// unmatched.
					Connection.ExecNonQuery("delete from tblClassSched where Class in (select Class from tblClass where Period = @iPeriod)", parPeriod);
					Connection.ExecNonQuery("delete from tblClassOffering where Class in (select Class from tblClass where Period = @iPeriod)", parPeriod);
					Connection.ExecNonQuery("delete from tblClass where Period = @iPeriod", parPeriod);
					// The whole class cache is cleared after the deletes so later lookups cannot
					// return removed classes.
					Lookup.ClassCache.Clear(true);
					// The activity log is written only when all three deletes succeed. Any
					// exception skips it and returns an ErrorResult.
					TSql.UserAct(Connection, rq.UserId, rq.UserType, 90, 3, 0, $"Delete all classes for period {rq.Period:n0}");
					return TWebUtil.OkNull();
				}
			}
			catch (Exception e) {
				return new ErrorResult(e);
			}
		}

		public static IHttpActionResult CopySched(RequestCopySched rq)
		{
			try {
				var parPeriodFrom = TConnection.Parameter("iPeriodFrom", MySqlDbType.UInt16, rq.PeriodFrom);
				var parPeriodTo = TConnection.Parameter("iPeriodTo", MySqlDbType.UInt16, rq.PeriodTo);
				using (var r = new PooledReader(Connection, out var dr,
							"select 1 from tblClass where Period = @iPeriodTo", parPeriodTo)) {
					// Any class already in the target period stops the copy before anything is
					// deleted or locked.
					if (dr.Read())
						return new InfoResult("Existing classes found for the target period " + Convert.ToString(dr.GetValue(0)));
				}
				// delete existing classes
				Connection.ExecNonQuery("delete from tblClassSched where Class in (select Class from tblClass where Period=@iPeriodTo)", parPeriodFrom, parPeriodTo);
				Connection.ExecNonQuery("delete from tblClassOffering where Class in (select Class from tblClass where Period=@iPeriodTo)", parPeriodFrom, parPeriodTo);
				Connection.ExecNonQuery("delete from tblClass where Period=@iPeriodTo", parPeriodTo);
				// The lock row for the target period is replaced rather than added, so repeated
				// copies leave one 'sys' lock for that period.
				Connection.ExecNonQuery("delete from tblClassSchedLock where Period=@iPeriodTo", parPeriodFrom, parPeriodTo);
				Connection.ExecNonQuery("insert into tblClassSchedLock(Period,Createdby,Created) values(@iPeriodTo,'sys',now())", parPeriodTo);
				var pairs = new List<Tuple<uint,uint>>();
				// Each class in the target period (ClassM) is paired with a class in the same
				// period and term whose Subject equals ClassM.SubjectTo and whose Section matches
				// ClassM.SectionFrom.
				using (var r = new PooledReader(Connection, out var dr,
						@"select ClassM.Class,ClassS.Class
						from tblClass as ClassM join tblClass as ClassS
						on ClassM.Period=@iPeriodTo and ClassM.Period=ClassS.Period and ClassM.Term=ClassS.Term and ClassM.SubjectTo=ClassS.Subject
						 and CONVERT(ClassM.SectionFrom USING latin1) COLLATE latin1_general_ci = ClassS.Section", parPeriodTo)) {
					while (dr.Read())
						pairs.Add(new Tuple<uint, uint>(dr.GetUInt32(0), dr.GetUInt32(1)));
				}
				// These parameters are created once and reassigned for every pair, so the pooled
				// command can reuse them.
				var parClassM = TConnection.Parameter("iClass", MySqlDbType.UInt32, 0);
				var parClassS = TConnection.Parameter("iClassSub", MySqlDbType.UInt32, 0);
				var parClassFrom = TConnection.Parameter("iClassFrom", MySqlDbType.UInt32, 0);
				using (var c = new PooledCommand(Connection, out var cmd)) {
					foreach (var t in pairs) {
						parClassM.Value = t.Item1;
						parClassFrom.Value = t.Item2;
						var scalar = cmd.NewScalar("select Class from tblClass where Period=@iPeriodTo and ClassFrom=@iClassFrom", parPeriodTo, parClassFrom);
						// When no target class has ClassFrom equal to the paired class, the
						// offering is still inserted with ClassSub 0.
						parClassS.Value = scalar == null ? 0u : Convert.ToUInt32(scalar);
						cmd.NewNonQuery("insert into tblClassOffering(Class,ClassSub) values(@iClass,@iClassSub)", parClassS, parClassM);
						// Cache entries for the main class are dropped so its offerings and count
						// reload on the next read.
						Lookup.ClassCache.Delete(t.Item1, true);
						Lookup.ClassCountCache.Delete(t.Item1, true);
					}
				}
				TSql.UserAct(Connection, rq.UserId, rq.UserType, 89, 1, 0, $"Copy schedule from period {rq.PeriodFrom:n0} to period {rq.PeriodTo:n0}");
				return TWebUtil.OkNull();
			}
			catch (Exception e) {
				return new ErrorResult(e);
			}
		}

		public static IHttpActionResult EnrollClass(RequestEnrollClass rq)
		{
			try {
				// NewEnrollNo returns either a new or an existing enrollment number. The lock,
				// duplicate and grade checks below only run for an existing one.
				var enrollNoCreated = Enroll.NewEnrollNo(Connection, rq.Sub, rq.Period, rq.Course, rq.Curr, rq.Dept, rq.Level, rq.Year, rq.Section, rq.Graduating, rq.User);
				var enrollNo = enrollNoCreated.EnrollNo;
				var parEnrollNo = TConnection.Parameter("iEnrollNo", MySqlDbType.UInt32, enrollNo);
				if (!enrollNoCreated.Created) {
					var assessLocked = Account.AssessLockedValidated(Connection, enrollNo, rq.EditOffEnr);
					// A non-zero lock code is returned to the caller as the result instead of
					// enrolling.
					if (assessLocked != 0)
						return TWebUtil.OkJson(assessLocked);
					// already enrolled?
					var parSubject = TConnection.Parameter("iSubject", MySqlDbType.UInt16, rq.Subject);
					if (Connection.ExecScalar("select 1 from tblEnrollClass where EnrollNo=@iEnrollNo and Subject=@iSubject", parEnrollNo, parSubject) != null)
						return TWebUtil.OkJson($"{Lookup.SubjectCache.GetOrAddX(rq.Subject).Name} is already enrolled.");
					// check if retake or pass
					if (rq.Level <= 7) {
						// This check applies only at levels up to 7. rq.Cond supplies the
						// comparison that follows the Grade column, and any matching row blocks
						// enrollment.
						if (Connection.ExecScalar($"select 1 from tblEnroll where EnrollNo=@iEnrollNo and Grade{rq.Cond}", parEnrollNo) != null)
							return TWebUtil.OkJson($"Cannot enroll {Lookup.SubjectCache.GetOrAddX(rq.Subject).Name}. The student has already passed this requirement or there's a grade on this requirement.");
					}
				}
				var parClassId = TConnection.Parameter("iClass", MySqlDbType.UInt32, rq.ClassId);
				// A non-zero Override skips the capacity check. Otherwise the class is full once
				// the count reaches Maximum: with Maximum 40 and a count of 40, the request is
				// rejected.
				if (rq.Override == 0) {
					var classCache = Lookup.ClassCache.GetOrAddX(rq.ClassId);
					var countCache = Lookup.ClassCountCache.GetOrAddX(rq.ClassId);
					if (countCache >= classCache.Maximum)
						return TWebUtil.OkJson("Maximum number of students enrolled for class " + rq.ClassId + " has reached. The class cannot accept anymore students.");
				}
				var added = Connection.ExecFunc((MySqlCommand cmd) => {
					// Schedule, rooms and instructors are copied from tblClass as they are at
					// enrollment time. A ClassId with no tblClass row inserts nothing.
					TConnection.NewNonQuery(cmd, "insert into tblEnrollClass(EnrollNo,Class,Subject,Day1,Time1,Day2,Time2,Day3,Time3,Room1,Room2,Room3,Instructor1,Instructor2,Instructor3) SELECT @iEnrollNo,Class,Subject,Day1,Time1,Day2,Time2,Day3,Time3,Room1,Room2,Room3,Instructor1,Instructor2,Instructor3 FROM tblClass WHERE Class=@iClass", out long lastInsertedId, out int recordsAffected, parEnrollNo, parClassId);
					cmd.NewNonQuery("update tblClassStudList set Added=now() where Class=@iClass and EnrollNo=@iEnrollNo", parEnrollNo, parClassId);
					if (TLookup.GetBoolean(cmd, Lookup.Table_Setup, Lookup.Field_AutoRegular, 1)) {
						var lstSubjectsEnrolled = Enroll.EnrolledSubjects(Connection, rq.Sub, rq.Period);
						Enroll.SetEnrolledRegular(cmd, lstSubjectsEnrolled, enrollNo, rq.Period, rq.Curr, rq.Year);
					}
					// The id of the new tblEnrollClass row becomes the response.
					return lastInsertedId;
				});
				// These caches are dropped only after the writes succeed. The count cache is keyed
				// by class, the other two by enrollment number.
				Lookup.ClassCountCache.Delete(rq.ClassId, true);
				TLookup.DeleteObject(Lookup.Object_EnrolledClasses, enrollNo);
				Lookup.EnrolledUnitsCache.Delete(enrollNo, true);
				return TWebUtil.OkJson(added);
			}
			catch (Exception e) {
				return new ErrorResult(e);
			}
		}

		public static IHttpActionResult AutoEnroll(RequestAutoEnroll rq)
		{
			try {
				var period = rq.Period;
				// Section 0 is passed here, because the section is found by the search below.
				var AutoEnroll = Enroll.NewEnrollNo(Connection, rq.Sub, period, rq.Course, rq.Curr, rq.Dept, rq.Level, rq.Year, 0, rq.Graduating, rq.User);
				var enrollNo = AutoEnroll.EnrollNo;
				var parEnrollNo = TConnection.Parameter("iEnrollNo", MySqlDbType.UInt32, enrollNo);
				if (!AutoEnroll.Created) {
					// An existing enrollment number that already has tblEnroll rows ends the
					// request without enrolling anything.
					if (Connection.ExecScalar("select 1 from tblEnroll where EnrollNo=@iEnrollNo limit 1", parEnrollNo) != null)
						return new InfoResult("This student has already enrolled and some of the classes (if any) were not enrolled.");
				}
				int numSubjects = 0;
				var subjectsToSectionize = string.Empty;
				var subjectsToEnroll = new List<ushort>();
				using (var c = new PooledCommand(Connection, out var cmdSubject))
					foreach (var _s in rq.Subjects.Split(',')) {
						// ushort.Parse throws on an empty or non-numeric entry, which includes an
						// empty rq.Subjects, and the request then returns an ErrorResult.
						var s = ushort.Parse(_s);
						// The key packs period and subject into one number: period 3 and subject
						// 12 give 3*65000+12 = 195012.
						var hasEnrolledClass = EnrollNoGuard.GetOrAdd(period * 65000u + s, key => {
							return cmdSubject.NewScalar($"select 1 from tblEnroll where Period={period} and Subject='{s}' LIMIT 1") != null;
						});
						// Only subjects that already have a tblEnroll row in this period are kept.
						// numSubjects counts them, and the other requested subjects are dropped.
						if (hasEnrolledClass) {
							numSubjects++;
							subjectsToSectionize = subjectsToSectionize + "," + _s;
							subjectsToEnroll.Add(s);
						}
					}
				// The leading comma is stripped (",5,9" becomes "5,9"). An empty list becomes '0'
				// so the value passed on is never empty.
				subjectsToSectionize = subjectsToSectionize.Length == 0 ? "'0'" : subjectsToSectionize.Substring(1);
				var ssMv = string.Empty;
				var ssMvCnt = 0;
				var sfMv = string.Empty;
				var sfMvCnt = 0;
				if (rq.MajorMinor) {
					using (var cmd = new PooledCommand(Connection, out var cmd1))
						foreach (var s in subjectsToEnroll) {
							// This uses the same packing with the curriculum: curriculum 2 and
							// subject 12 give 130012. Marked subjects go to the major list, all
							// others to the minor list.
							var marked = ClassIdGuard.GetOrAdd(rq.Curr * 65000u + s, key => {
								return TConvert.ToByte(cmd1.NewScalar($"select 1 from tblCurriculumMajorMinor where Curriculum={rq.Curr} and Subject={s}")) == 1;
							});
							if (marked) {
								ssMv = ssMv + "," + s;
								ssMvCnt++;
							}
							else {
								sfMv = sfMv + "," + s;
								sfMvCnt++;
							}
						}
					if (ssMv.Length > 0)
						ssMv = ssMv.Substring(1);
					if (sfMv.Length > 0)
						sfMv = sfMv.Substring(1);
				}
				byte campus = rq.Campus;
				var hideSchedNoSection = false;
				ushort dept = 0;
				List<Enroll.EnrolledSubjectRec> oSubject;
				using (var _ = new PooledCommand(Connection, out var cmdShare)) {
					hideSchedNoSection = TLookup.GetByte(cmdShare, Lookup.Table_Setup, Lookup.Field_EnrollHideNoSched, 1) == 1;
					// Pass 0 tries the requested section, then passes 1 to 49 try sections 1 to
					// 49. The first section that yields all subjects wins.
					for (byte pass = 0; pass < 50; pass++) {
						byte curSection = pass == 0 ? rq.SectionNo : pass;
						List<ClassCount> rows;
						bool sectionExists;
						if (ssMvCnt > 0) {
							rows = Enroll.RetrieveClassCount(Connection, cmdShare, period, campus, rq.Course, rq.Curr, rq.Year,
									MajorMinorSubjects.MajorSubjects, curSection, rq.Regular, ssMv, out dept, out sectionExists);
							// check if there's no more section on the next section no
							if (!sectionExists && curSection != 0)
								break;
							// Minor subjects are searched only when every major subject found a
							// class. Course and curriculum are passed as 0 for that search.
							if (rows.Count == ssMvCnt && sfMv.Length > 0) {
								for (byte pass1 = 0; pass1 < 50; pass1++) {
									byte curSection1 = pass1 == 0 ? rq.SectionNo : pass1;
									var rowsMv = Enroll.RetrieveClassCount(Connection, cmdShare, period, campus, 0, 0, rq.Year, MajorMinorSubjects.MinorSubjects,
											curSection1, rq.Regular, sfMv, out var dept1, out var sectionExistsMv);
									// check if there's no more section on the next section no
									if (!sectionExistsMv && curSection1 != 0)
										break;
									// Minor classes are added only when every minor subject found
									// one.
									if (rowsMv.Count == sfMvCnt) {
										rows.AddRange(rowsMv);
										break;
									}
								}
							}
						}
						else {
							rows = Enroll.RetrieveClassCount(Connection, cmdShare, period, campus, rq.Course, rq.Curr, rq.Year,
									MajorMinorSubjects.None, curSection, rq.Regular, subjectsToSectionize, out dept, out sectionExists);
							// check if there's no more section on the next section no
							if (!sectionExists && curSection != 0)
								break;
						}
						if (dept != 0 && rows.Count > 0) {
							var classes = new List<uint>();
							foreach (var row in rows)
								classes.Add(row.Class);
							var classRows = Enroll.OpenClasses(cmdShare, classes, true, out var day);
							// A section is enrolled only when open classes cover every kept
							// subject. A partial match moves on to the next section.
							if (classRows.Count == numSubjects) {
								// enroll to classes
								Enroll.EnrollClasses(cmdShare, enrollNo, classRows, hideSchedNoSection, out var lastInserted);
								if (TLookup.GetBoolean(cmdShare, Lookup.Table_Setup, Lookup.Field_AutoRegular, 1)) {
									Enroll.SetEnrolledRegular(cmdShare, classRows, enrollNo, period, rq.Curr, rq.Year);
								}
								break;
							}
						}
					}
					// update dept
					if (dept != 0) {
						// dept holds the value from the last class-count lookup, whether or not a
						// section was enrolled.
						cmdShare.NewNonQuery("update tblEnrollNo set Dept=@iDept where Period=@iPeriod and EnrollNo=@iEnrollNo",
								TConnection.Parameter("iPeriod", MySqlDbType.UInt16, period),
								TConnection.Parameter("iDept", MySqlDbType.UInt16, dept),
								parEnrollNo);
						Lookup.EnrollNoCache.Delete(enrollNo, true);
					}
					oSubject = Enroll.EnrolledSubjects(Connection, enrollNo);
				}
				return TWebUtil.OkJson(oSubject);
			}
			catch (Exception e) {
				return new ErrorResult(e);
			}
		}
		}
	}
}
