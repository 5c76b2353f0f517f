using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using MySqlConnector;
using ValtaRia;
using TWebApi;
using static ValtaRia.TGlobal;
using static ValtaRia.TConnection;
using static ValtaRia.TConvert;
using static ValtaRia.TDateTime;
using static TWebApi.TLookup;
using static TWebApi.TWebUtil;
using static System.DateTime;
using static Jil.JSON;

namespace ValtaRia.Controllers
{
    public partial class AccountController : ApiController {
        #region copyAssDet
        [Route("api/account/copy-assdet")]
        public async Task<IHttpActionResult> PostCopyAssDet() {
            // The statements run one by one with no enclosing transaction in this method. An
            // exception partway leaves the earlier deletes and copies in place and returns
            // ErrorResult.
            try {
                var fromToPeriod = await RequestJson<RequestCopyAssDet>(this.Request);
                var toPeriodParam = Parameter("?toPeriod", MySqlDbType.UInt16, fromToPeriod.toPeriod);
                // Both parameters are reused by every statement below. The assfee copy uses INSERT
                // IGNORE, so rows that would break a unique key are skipped rather than failing
                // the request.
                var fromPeriodParam = Parameter("?fromPeriod", MySqlDbType.UInt16, fromToPeriod.fromPeriod);

                // parents
                connection.ExecNonQuery(
                    "DELETE FROM assparent WHERE period=?toPeriod;",
                    toPeriodParam
                );

                // fees
                connection.ExecNonQuery(
                    "DELETE FROM assfee WHERE period=?toPeriod;",
                    toPeriodParam
                );


                // copy
                connection.ExecNonQuery(
                    "INSERT IGNORE INTO assfee (period, fee, amount, permanent, ordinal) SELECT ?toPeriod, fee, amount, permanent, ordinal FROM assfee WHERE period=?fromPeriod;",
                    toPeriodParam, fromPeriodParam
                );

                // ass
                connection.ExecNonQuery(
                    "DELETE FROM ass WHERE period=?toPeriod;",
                    toPeriodParam
                );

                // Called after the ass rows for toPeriod are deleted. It receives the target
                // period, not the source.
                DeleteObject(Lookup.Object_Ass, fromToPeriod.toPeriod);

                // downdetail
                connection.ExecNonQuery(
                    "DELETE FROM assdowndetail WHERE period=?toPeriod;",
                    toPeriodParam
                );

				// Runs after the target period's assdowndetail rows are deleted, so the copy does
				// not stack onto earlier rows for toPeriod.
				connection.ExecNonQuery(
	                "INSERT INTO assdowndetail (period, downdue, reservation) SELECT ?toPeriod, downdue, reservation FROM assdowndetail WHERE period=?fromPeriod;",
	                toPeriodParam, fromPeriodParam
                );

				// down
                connection.ExecNonQuery(
                    "DELETE FROM assdown WHERE period=?toPeriod;",
                    toPeriodParam
                );

                DeleteObject(Lookup.Object_AssDown, fromToPeriod.toPeriod);
                return Ok<object>(null);
            }
            catch (Exception ex) {
                return new ErrorResult(ex);
            }
        }

		#endregion
        #region AssessPeriod
        [Route("api/account/assess-period")]
        public async Task<IHttpActionResult> PostAssessPeriod() {
            try {
                var level = await RequestJson<RequestAssessPeriod>(this.Request);
                // Integer form of the current server-local date, compared against the period's
                // date columns.
                var date = TConvert.ToDateInt(Now);
                var levelParam = Parameter("?level", MySqlDbType.UByte, level.Level);
                var classParam = Parameter("?class", MySqlDbType.UInt16, level.Course);
                var dateParam = Parameter("?date", MySqlDbType.Int32, date);

                // The enrolment window (opendate to closedate, both inclusive) is checked first,
                // so a date inside both windows reports State 1. Only the first matching row is
                // used.
                using(new PooledReader(connection, out var reader,
                        "select p.period, p.periodname from ass_period p where p.levelid=?level and p.classid=?class and p.opendate <= ?date and p.closedate >= ?date;",
                        levelParam, classParam, dateParam)
                ) {
                    // PeriodName loses trailing whitespace before it is sent.
                    if(reader.Read()) {
                        return Ok(Serialize(
                            new AssessPeriodRec {
                                Period = reader.GetUInt16(0),
                                PeriodName = reader.GetString(1).TrimEnd(),
                                State = 1
                            }
                        ));
                    }
                }

                // Reached only when no enrolment window is open. A date from downopen to downclose
                // gives State 2, and a date in neither window returns a null body.
                using(new PooledReader(connection, out var reader2,
                        "select p.period, p.periodname from ass_period p where p.levelid=?level and p.classid=?class and p.downopen <= ?date and p.downclose >= ?date;",
                        levelParam, classParam, dateParam)
                ) {
                    if(reader2.Read()) {
                        return Ok(Serialize(
                            new AssessPeriodRec {
                                Period = reader2.GetUInt16(0),
                                PeriodName = reader2.GetString(1).TrimEnd(),
                                State = 2
                            }
                        ));
                    }
                }
                return Ok<object>(null);
            }
            catch(Exception ex) {
                return new ErrorResult(ex);
            }
        }
		#endregion

		#region GetSpecSubject
		[Route("api/account/get-spec-subject")]
		public async Task<IHttpActionResult> PostGetSpecSubject() {
			try {
				var courseSubject = await RequestString(this.Request);
				// The lookup key is the request text with the database name appended, e.g. "CS"
				// with a Db of "main" gives "CSmain".
				var courseSubjectParam = Parameter("?courseSubject", MySqlDbType.VarChar, courseSubject + GlobSetup.Db);
				var startSubject = connection.ExecScalar("select subject_id from grad_setup where course_subject=?courseSubject;", courseSubjectParam).ToString();
				return Ok(Serialize(startSubject));
			}
			catch (Exception ex) {
				return new ErrorResult(ex);
			}
		}
		#endregion
		#region assess
		[Route("api/account/assess-enrollment")]
        public async Task<IHttpActionResult> PostAssess() {
            try {
                var assess = await RequestJson<RequestAssess>(this.Request);
                var sub = assess.Sub;
                var period = assess.Period;
                int[] fieldsSub;
                var parentFee = assess.ParentFee == 1;

                // Option 0 asks for the stored assessment; any other value forces a recompute.
                var reassess = assess.Option;
                var plan = string.Empty;
                AssessError error;

                if(reassess == 0) {
                    var enrollNo = Enroll.GetEnrollNo(connection, sub, period);
                    // Zero means no enrolment for this sub and period, and nothing further is read
                    // or written.
                    if(enrollNo == 0) {
                        return new InfoResult("Student Not Enrolled.");
                    }

                    var en = Lookup.EnrollNoCache.GetOrAddX(enrollNo);
                    // An enrolment flagged ReAssess is recomputed even when the client asked for
                    // the stored result.
                    if(en.ReAssess == 1) {
                        reassess = 1;
                    }

                    plan = GetStringX(Lookup.Table_AssDown, Lookup.Field_Code, en.AssDown);
                }

                var setup = GetRowX(Lookup.Table_Setup, 1u);
                var fieldsSetup = Indexes[(int)Lookup.Table_Setup];
                // Setup row 1 holds the assessment switches. AssPrevBal 1 adds the previous
                // balance to the result.
                var prevBal = GetByte(setup, fieldsSetup, Lookup.Field_AssPrevBal) == 1;

                if(reassess == 0) {
                    var assessFees = new List<FeeRec>();
                    var assessParentNames = new Dictionary<ushort, string>();

                    Account.RetrieveAssess(connection, sub, period, assessFees, parentFee, assessParentNames, out bool notAssessed, out decimal _);

                    // A stored assessment is returned as is. When none exists the code falls
                    // through and computes one.
                    if(!notAssessed) {
                        Account.RetrieveDisc(connection, sub, period, assessFees, out string[] discNames);

                        var discountPrevBal = prevBal ? Account.StudPrevBal(connection, sub, period, false) : 0m;

                        var payments = Account.RetrieveDown(connection, sub, period);
                        var firstPayment = Account.StudFirstPayment(connection, sub, period);

                        var discTotMisc = GetByte(setup, fieldsSetup, Lookup.Field_AssTotMisc);
                        var discTotLab = GetByte(setup, fieldsSetup, Lookup.Field_AssTotLab);
                        var discTotDisc = GetByte(setup, fieldsSetup, Lookup.Field_AssTotDisc);

                        return OkJson(
                            new AssessRec {
                                Fees = assessFees,
                                ParentFees = assessParentNames,
                                DiscNames = discNames,
                                PrevBal = discountPrevBal,
                                Payments = payments,
                                AssTotMisc = discTotMisc,
                                AssTotLab = discTotLab,
                                AssTotDisc = discTotDisc,
                                PaymentDet = firstPayment,
                                Plan = plan,
                                DateMin = TConvert.ToDateMin(Now)
                            }
                        );
                    }
                }

                // Without an enrolment record, any stored assessment and discounts for the period
                // are deleted. An empty fee list is returned with only the previous balance
                // filled.
                if(!Account.RetrieveEnroll(connection, sub, period, out var enroll)) {
                    Account.DeleteAssess(connection, sub, period);
                    Account.DeleteDisc(connection, sub, period);
                    var discountPrevBal = prevBal ? Account.StudPrevBal(connection, sub, period, false) : 0m;

                    return OkJson(
                        new AssessRec {
                            Fees = new List<FeeRec>(),
                            ParentFees = null,
                            DiscNames = null,
                            PrevBal = discountPrevBal,
                            Payments = null,
                            AssTotMisc = 0,
                            AssTotLab = 0,
                            AssTotDisc  = 0,
                            PaymentDet = null,
                            DateMin = 0
                        }
                    );
                }

                var assDict = Account.RetrieveAss(connection, period);

                var downDict = Account.RetrieveDown(connection, period);
                var assDown = Account.FindAssDown(enroll, downDict.Down);
                // Checked before AddDiscAvail and any save, so a missing plan changes nothing.
                if(assDown == null) return new InfoResult("Invalid downpayment plan.");

                Account.AddDiscAvail(connection, sub, period, assDown.Id, assDown.Discount);
                plan = GetStringX(Lookup.Table_AssDown, Lookup.Field_Code, assDown.Id);

                ushort studEntry;
                var subjEnrolled = Account.RetrieveEnrolledSubjects(connection, enroll.EnrollNo, out studEntry);

                bool discTypeDisc;
                List<DiscRec> discs;
                string[] discOptNames;

                Account.RetrieveDiscAvailed(connection, sub, period, out discTypeDisc, out discs, out discOptNames);

                var fees = new List<FeeRec>();
                var parentNames = new Dictionary<ushort, string>();
                ushort assessEntry = 0;

                // With no enrolled subjects, fees stays empty and assessEntry stays 0 for
                // ComputeDisc.
                if(subjEnrolled.Count > 0) {
                    Account.ComputeAssess(connection, enroll, subjEnrolled, discs, assDict, fees, ref assessEntry);
                }

                var feeNotDisc = 0m;
                var feeDept = 0m;
                var feeMisc = 0m;
                var feeOth = 0m;
                var feeLab = 0m;
                var feeTui = 0m;
                var feeSupp = 0m;

                fieldsSub = Indexes[(int)Lookup.Table_Fee];

                connection.ExecAction(Cmd=> {
                    for(var index = 0; index < fees.Count; index++) {
                        var feeRec = fees[index];
                        var amount = feeRec.Amount;
                        var fee = feeRec.Fee;
                        var subject = GetRow(Cmd, Lookup.Table_Fee, fee);

                        feeRec.Net = amount;
                        feeRec.FeeName = GetString(subject, fieldsSub, Lookup.Field_Name);

                        if(parentFee) {
                            var parent = GetUShort(subject, fieldsSub, Lookup.Field_Parent);
                            if(parent != 0U) {
                                feeRec.Parent = parent;
                                // Fees sharing a parent write the same key, so each parent name is
                                // stored once.
                                parentNames[parent] = GetString(Cmd, Lookup.Table_Fee, Lookup.Field_Name, parent);
                            }
                        }

                        // feeNotDisc sums every fee. Departmental fees go only to feeDept, and a
                        // type outside the five cases below adds to no type total. E.g. a
                        // departmental tuition fee of 500 raises feeNotDisc and feeDept by 500 but
                        // leaves feeTui unchanged.
                        feeNotDisc += amount;

                        if(feeRec.Departmental == 1) {
                            feeDept += amount;
                        }
                        else {
                            switch((FeeType)feeRec.Type) {
                                case FeeType.Miscellaneous:
                                    feeMisc += amount;
                                    break;
                                case FeeType.Other:
                                    feeOth += amount;
                                    break;
                                case FeeType.Laboratory:
                                    feeLab += amount;
                                    break;
                                case FeeType.Tuition:
                                    feeTui += amount;
                                    break;
                                case FeeType.Supplementary:
                                    feeSupp += amount;
                                    break;
                            }
                        }
                    }
                });

                // Runs after the totals, so it only changes order. List.Sort is not stable, so
                // fees with equal TypeOrder may swap places.
                fees.Sort((a, b)=> a.TypeOrder - b.TypeOrder);

                var tuitionFee = feeNotDisc;

                var discTotal = 0m;
                if(discs.Count > 0) {
                    Account.ComputeDisc(connection, enroll.EnrollNo, feeNotDisc, studEntry, assessEntry, discs, fees);
                    discTotal = Account.DiscTotal(fees);

                    // tuitionFee is the gross less discounts, e.g. 12000 in fees with 1500 of
                    // discounts gives 10500. With no discounts it stays the gross.
                    tuitionFee = tuitionFee - discTotal;
                }

                // On this path the previous balance is taken for the period in the period row's
                // NStart field, whereas the two early returns use period itself.
                var prevPeriodParam = GetIntX(Lookup.Table_Period, Lookup.Field_NStart, period);
                var discPrevBal = prevBal ? Account.StudPrevBal(connection, sub, prevPeriodParam, false) : 0m;

                var firstPay = 0m;
                // Down payments are looked up only when the enrolment's AssDownFirstPay is 1;
                // otherwise firstPay stays 0.
                if(enroll.AssDownFirstPay == 1) {
                    var firstDate = assDown == null ? enroll.Date : Account.DownDueDate(downDict, assDown);
                    firstPay = Account.StudDownPayment(connection, sub, period, firstDate);
                }

                var firstPaymentDet = Account.StudFirstPayment(connection, sub, period);

                PaymentRec[] paymentRec = null;
                Account.ComputeDown(connection, enroll, downDict, assDown, fees,
                    tuitionFee,
                    discs.Count,
                    discPrevBal,
                    firstPay,
                    feeTui,
                    feeMisc,
                    feeLab,
                    feeOth,
                    feeSupp,
                    feeDept,
                    out List<DownDetRec> downDet,
                    out paymentRec,
                    out error
                );

                // Thrown before SaveAssess, SaveDisc and SaveDown, so a failed down computation
                // writes no assessment. The rows added by AddDiscAvail above remain.
                if(error != AssessError.None) {
                    throw new Exception(Account.assessErrorDesc[(int)error]);
                }

                Account.SaveAssess(connection, enroll, fees);
                Account.SaveDisc(connection, enroll, discTypeDisc, discs, fees);
                Account.SaveDown(connection, enroll.EnrollNo, paymentRec);

                connection.ExecNonQuery(
                    "replace into enroll_no_update(enroll_no) values(?enrollNo);",
                    Parameter("?enrollNo", MySqlDbType.UInt32, enroll.EnrollNo)
               );
               // Dropped only after all three saves, so the next lookup of this enrolment number
               // is not served from the entry held before assessment.
               Lookup.EnrollNoCache.Delete(enroll.EnrollNo, true);

                return OkJson(
                    new AssessRec {
                        Fees = fees,
                        ParentFees = parentNames,
                        DiscNames = discOptNames,
                        PrevBal = discPrevBal,
                        Payments = paymentRec,
                        AssTotMisc = enroll.AssTotMisc,
                        AssTotLab = enroll.AssTotLab,
                        AssTotDisc = enroll.AssTotDisc,
                        PaymentDet = firstPaymentDet,
                        Plan = plan,
                        DateMin = TConvert.ToDateMin(Now)
                    }
                );
            }
            catch(Exception ex) {
                return new ErrorResult(ex);
            }
        }
		#endregion

		[Route("api/account/increment-grant")]
        public async Task<IHttpActionResult> PostRequestGrantEnrolled() {
            try {
                var reqGrant = await RequestJson<RequestGrantEnrolled>(this.Request);

                var periodParam = Parameter("?period", MySqlDbType.UInt16, reqGrant.Period);
                var discountParam = Parameter("?discount", MySqlDbType.UInt16, reqGrant.Discount);
                var levelParam = Parameter("?level", MySqlDbType.UByte, reqGrant.Level);
                var yearParam = Parameter("?year", MySqlDbType.UByte, reqGrant.Year);
                var rowOrderParam = Parameter("?rowOrder", MySqlDbType.UByte, reqGrant.RowOrder);
                var userParam = Parameter("?user", MySqlDbType.UInt16, reqGrant.User);

                var eligStudents = new HashSet<uint>();

                // Year 0 means every year. The filter is appended only for a nonzero year, and
                // yearParam is then passed but unreferenced.
                var whereYear = reqGrant.Year == 0 ? string.Empty : " and c.year=?year";

                // Enrolments whose enroll_info row is not regular come back as 0, so the set can
                // hold 0. The HashSet keeps each number once.
                using(new PooledReader(connection, out var eligReader,
                            "select if(i.regular=1,c.enroll_no,0) as enrollno " +
                                "from current_ob c inner join enroll_info i on i.levelid=c.levelid and i.course_id=c.classid and i.course_year=c.year and i.scholarship=c.scholar " +
                                "where c.period=?period and c.sidediscount=?discount" + whereYear,
                            periodParam, discountParam, yearParam
                        )
                ) {
                    while(eligReader.Read()) {
                        eligStudents.Add(eligReader.GetUInt32(0));
                    }
                }

                var existingStudents = new HashSet<uint>();
                // course_id is the discount integer-divided by 10000, e.g. 30512 gives 3. The
                // insert and delete below use the same expression, so they touch the same rows.
                using(new PooledReader(connection, out var existingReader,
                            "select i.enroll_no from enroll_info i where i.course_id=(?discount div 10000) and i.period=?period;",
                            discountParam, periodParam
                        )
                ) {
                    while(existingReader.Read()) {
                        existingStudents.Add(existingReader.GetUInt32(0));
                    }
                }

                // One parameter object is reused for each statement, and its value is reset before
                // every use.
                var enrollNoParam = Parameter("?enrollNo", MySqlDbType.UInt32, 0);

                var dateTodayParam = Parameter("?dateToday", MySqlDbType.Int32, reqGrant.Date);

                // dayAdd counts deletions and rowChanged counts insert-or-update statements. They
                // become Deleted and Added in the reply.
                var dayAdd = 0;
                var rowChanged = 0;
                var validate = reqGrant.Validate == 1;

                var validateOnly = new List<uint>();

                using(new PooledReaderCommand(connection,
                        out var reader,
                        out var command,
                        "select c.enroll_no, c.validated, c.forloc, c.year from current_ob c where c.period=?period and " +
                            "c.levelid=?level and c.side_discount_ratio=?discount" + whereYear,
                    periodParam, levelParam, yearParam, discountParam
                )
                ) {
                    while(reader.Read()) {
                        var enrollNo = reader.GetUInt32(0);
                        var validated = reader.GetByte(1);
                        var forLoc = reader.GetByte(2);
                        var year = reader.GetByte(3);

                        // Rows that already hold enroll_info for this course_id and period are
                        // skipped entirely, even for validation.
                        if(!existingStudents.Contains(enrollNo)) {
                            // Only unvalidated first-year rows are queued, and only when the
                            // request asks for validation.
                            if(validate && validated == 0 && year == 1) {
                                validateOnly.Add(enrollNo);
                            }

                            // A row that is unvalidated with year 0 is left alone. Otherwise an
                            // eligible row is struck from eligStudents and kept, and any other row
                            // gets its enroll_info row inserted or updated.
                            if(validated != 0 || year != 0) {
                                if(eligStudents.Contains(enrollNo)) {
                                    eligStudents.Remove(enrollNo);
                                }
                                else {
                                    enrollNoParam.Value = enrollNo;

                                    // ON DUPLICATE KEY UPDATE leaves regular, scholarship and
                                    // section of a colliding row unchanged. Each statement counts
                                    // once in rowChanged whether it inserted or updated.
                                    TConnection.NewNonQuery(command,
                                        "INSERT INTO enroll_info (enroll_no, period, course_id, level_id, regular, scholarship, section, `rowOrder`, `user`) VALUES " +
                                            "(?enrollNo, ?period, (?discount div 10000), ?level, 1, 1, 'RD', ?rowOrder, ?user) " +
                                            "ON DUPLICATE KEY UPDATE period=?period, course_id=(?discount div 10000), level_id=?level, `rowOrder`=?rowOrder, `user`=?user;",
                                        enrollNoParam, periodParam, discountParam, dateTodayParam, rowOrderParam, userParam, levelParam
                                    );

                                    rowChanged++;
                                }
                            }
                        }
                    }

                    // The numbers still left are those the loop did not strike out, including any
                    // found in existingStudents. Each loses at most one enroll_info row for this
                    // course_id and period.
                    foreach(var enrollNo in eligStudents) {
                        enrollNoParam.Value = enrollNo;

                        TConnection.NewNonQuery(command,
                            "DELETE FROM enroll_info WHERE enroll_no=?enrollNo AND course_id=(?discount div 10000) AND period=?period LIMIT 1;",
                            enrollNoParam, periodParam, discountParam
                        );

                        dayAdd++;
                    }

                    // Runs after all rows are read. Each queued enrolment is marked validated with
                    // the date at the time of the update.
                    foreach(var enrollNo in validateOnly) {
                        var discEnroll = Enroll.GetEnrollNo(command, enrollNo, reqGrant.Period);

                        enrollNoParam.Value = enrollNo;
                        // Replaces the request date held in dateTodayParam with the current date;
                        // nothing later in this method reads the old value.
                        dateTodayParam.Value = TDateTime.NowInt();
                        TConnection.NewNonQuery(command, "update current_ob s set s.validated=1, s.dateval=?dateToday where s.enroll_no=?enrollNo;", enrollNoParam, periodParam, dateTodayParam);

                        Lookup.EnrollNoCache.Delete(discEnroll, true);
                    }
                }

                return OkJson(new AddedDeletedPair<int, int>(rowChanged, dayAdd));
            }
            catch(Exception ex) {
                return new ErrorResult(ex);
            }
        }
	}
}
