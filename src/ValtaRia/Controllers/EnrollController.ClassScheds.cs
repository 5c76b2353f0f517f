using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
    public partial class EnrollController : ApiController
    {
        /// <summary>
        /// One string row per class that the query returns. When CourseNo is 1, the subject's
        /// course number goes at index 2 and every later entry shifts by one, so a row has 29
        /// entries instead of 28.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> PostClassScheds()
        {
            try
            {
                RequestClassScheds request = await Request.RequestJson<RequestClassScheds>();
                bool courseWild = request.CourseNo == 1;
                var classCache = Lookup.ClassCache;
                var subjectCache = Lookup.SubjectCache;
                var schedules = new List<string[]>();
                MySqlDataReader reader;
                MySqlCommand command;
                // The statement is two stored strings around request.Cond. All seven parameters
                // are always passed, whether or not Cond names them.
                using (new PooledReaderCommand(Connection, out reader, out command,
                    ResourceStrings.LookupString(112998) + request.Cond + ResourceStrings.LookupString(112756),
                    new MySqlParameter[]
                    {
                        TConnection.Parameter(ResourceStrings.LookupString(112717), MySqlDbType.UInt16, request.Period),
                        TConnection.Parameter(ResourceStrings.LookupString(112708), MySqlDbType.UInt16, request.Section),
                        TConnection.Parameter(ResourceStrings.LookupString(113596), MySqlDbType.UInt16, request.Inst),
                        TConnection.Parameter(ResourceStrings.LookupString(113593), MySqlDbType.UInt16, request.Course),
                        TConnection.Parameter(ResourceStrings.LookupString(113584), MySqlDbType.UInt16, request.Dept),
                        TConnection.Parameter(ResourceStrings.LookupString(113581), MySqlDbType.UInt16, request.Subject),
                        TConnection.Parameter(ResourceStrings.LookupString(113573), MySqlDbType.UInt16, request.Room)
                    }))
                {
                    while (reader.Read())
                    {
                        uint clsId = reader.GetUInt32(0);
                        object fix = reader[1];
                        uint sec = 0;
                        ushort courze = 0, dept = 0, schd = 0, room = 0, inst = 0;
                        byte choice = 0, flag = 0;
                        // A null second column leaves columns 1..8 unread, so section, course,
                        // dept, sched, room, inst, choice and flag stay 0 and the class is still
                        // listed.
                        if (!(fix is DBNull))
                        {
                            sec = Convert.ToUInt32(fix);
                            courze = reader.GetUInt16(2);
                            dept = reader.GetUInt16(3);
                            schd = reader.GetUInt16(4);
                            room = reader.GetUInt16(5);
                            inst = reader.GetUInt16(6);
                            choice = reader.GetByte(7);
                            flag = reader.GetByte(8);
                        }
                        ClassCacheRec c = classCache.GetOrAdd(command, clsId);
                        SubjectCacheRec s = subjectCache.GetOrAdd(command, c.Subject);

                        // Schedule name and room code are joined by " : ".
                        string schedstr = TLookup.GetString(command, Lookup.Table_Sched, Lookup.Field_Name, schd) + " : " +
                            TLookup.GetString(command, Lookup.Table_Room, Lookup.Field_Code, room);
                        // Merge text is built only for a class whose MergeIn is not 0; otherwise
                        // the entry is empty.
                        string choiceStr = c.MergeIn == 0 ? string.Empty : Enroll.MergeInStr(command, clsId, c.MergeIn);

                        // Indexes after the course number are offset from 1 or 2. For example,
                        // name lands at 2 or 3 and flag at 27 or 28, the last slot in either case.
                        string[] row = new string[courseWild ? 29 : 28];
                        row[0] = c.Code;
                        row[1] = s.Code;
                        if (courseWild) row[2] = s.CourseNo;
                        row[(courseWild ? 2 : 1) + 1] = s.Name;
                        row[(courseWild ? 2 : 1) + 2] = c.Units.ToString();
                        row[(courseWild ? 2 : 1) + 3] = courze.ToString();
                        row[(courseWild ? 2 : 1) + 4] = c.TfUnits.ToString();
                        row[(courseWild ? 2 : 1) + 5] = c.LecUnits.ToString();
                        row[(courseWild ? 2 : 1) + 6] = c.LabUnits.ToString();
                        row[(courseWild ? 2 : 1) + 7] = dept.ToString();
                        row[(courseWild ? 2 : 1) + 8] = schedstr;
                        row[(courseWild ? 2 : 1) + 9] = TLookup.GetString(command, Lookup.Table_Inst, Lookup.Field_CallName, inst);
                        row[(courseWild ? 2 : 1) + 10] = choiceStr;
                        row[(courseWild ? 2 : 1) + 11] = c.Minimum.ToString();
                        row[(courseWild ? 2 : 1) + 12] = c.Maximum.ToString();
                        row[(courseWild ? 2 : 1) + 13] = c.Special.ToString();
                        row[(courseWild ? 2 : 1) + 14] = c.Petitioned.ToString();
                        row[(courseWild ? 2 : 1) + 15] = choice.ToString();
                        row[(courseWild ? 2 : 1) + 16] = s.NoTuition.ToString();
                        row[(courseWild ? 2 : 1) + 17] = s.NoGrade.ToString();
                        row[(courseWild ? 2 : 1) + 18] = c.Dissolved.ToString();
                        row[(courseWild ? 2 : 1) + 19] = clsId.ToString();
                        // This entry is the cached class's section; the entry at +25 is the second
                        // column of this row.
                        row[(courseWild ? 2 : 1) + 20] = c.Section.ToString();
                        row[(courseWild ? 2 : 1) + 21] = c.Subject.ToString();
                        row[(courseWild ? 2 : 1) + 22] = c.Dept.ToString();
                        row[(courseWild ? 2 : 1) + 23] = inst.ToString();
                        row[(courseWild ? 2 : 1) + 24] = schd.ToString();
                        row[(courseWild ? 2 : 1) + 25] = sec.ToString();
                        row[(courseWild ? 2 : 1) + 26] = flag.ToString();

                        schedules.Add(row);
                    }
                }

                return TWebUtil.OkJson(schedules);

            }
            catch (Exception e)
            {

                return new ErrorResult(e);
            }
        }
        /// <summary>
        /// Class rows carry only ids. Names go in separate maps keyed by id, each filled once per
        /// distinct id, so the client resolves them from there.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> PostWeeklyScheds()
        {
            try
            {
                RequestWeeklySchedules request = await Request.RequestJson<RequestWeeklySchedules>();

                var classCache = Lookup.ClassCache;
                var subjectCache = Lookup.SubjectCache;
                var sections = new Dictionary<ushort, string>();
                var subjects = new Dictionary<ushort, (string, string)>();
                var scheds = new Dictionary<ushort, string>();
                var rooms = new Dictionary<ushort, string>();
                var instructors = new Dictionary<ushort, string>();
                var schedules = new List<string[]>();
                MySqlDataReader reader;
                MySqlCommand command;
                using (new PooledReaderCommand(Connection, out reader, out command,
                    ResourceStrings.LookupString(113564) + request.Cond + ResourceStrings.LookupString(113524),
                    new MySqlParameter[]
                    {
                        TConnection.Parameter(ResourceStrings.LookupString(113500), MySqlDbType.UInt16, request.Period),
                        TConnection.Parameter(ResourceStrings.LookupString(113495), MySqlDbType.UInt16, request.Section),
                        TConnection.Parameter(ResourceStrings.LookupString(113487), MySqlDbType.UInt16, request.Inst),
                        TConnection.Parameter(ResourceStrings.LookupString(113480), MySqlDbType.UInt16, request.Room)
                    }))
                {
                    while (reader.Read())
                    {
                        uint clsId = reader.GetUInt32(0);
                        ushort scho = reader.GetUInt16(1);
                        ushort room = reader.GetUInt16(2);
                        ushort inst = reader.GetUInt16(3);
                        byte petitd = reader.GetByte(4);
                        byte incoming = reader.GetByte(5);
                        byte dissolved = reader.GetByte(6);
                        ClassCacheRec c = classCache.GetOrAdd(command, clsId);
                        if (!sections.ContainsKey(c.Section))
                        {
                            string str = TLookup.GetString(command, Lookup.Table_Section, Lookup.Field_Code, c.Section);
                            sections.Add(c.Section, str);
                        }
                        if (!subjects.ContainsKey(c.Subject))
                        {
                            SubjectCacheRec s = subjectCache.GetOrAdd(command, c.Subject);
                            subjects.Add(c.Subject, (s.Code, s.Name));
                        }

                        if (!scheds.ContainsKey(scho))
                        {
                            string str = TLookup.GetString(command, Lookup.Table_Sched, Lookup.Field_Name, scho);
                            scheds.Add(scho, str);
                        }

                        if (!rooms.ContainsKey(room))
                        {
                            string str = TLookup.GetString(command, Lookup.Table_Room, Lookup.Field_Code, room);
                            rooms.Add(room, str);
                        }

                        if (!instructors.ContainsKey(inst))
                        {
                            string str = TLookup.GetString(command, Lookup.Table_Inst, Lookup.Field_CallName, inst);
                            instructors.Add(inst, str);
                        }
                        // Nine entries: code, section, subject, sched, room, inst, then the three
                        // flags from columns 4 to 6.
                        string[] s2 = new string[9];
                        s2[0] = c.Code;
                        s2[1] = c.Section.ToString();
                        s2[2] = c.Subject.ToString();
                        s2[3] = scho.ToString();
                        s2[4] = room.ToString();
                        s2[5] = inst.ToString();
                        s2[6] = petitd.ToString();
                        s2[7] = incoming.ToString();
                        s2[8] = dissolved.ToString();
                        schedules.Add(s2);
                    }
                }

                return TWebUtil.OkJson(new
                {
                    Schedules = schedules,
                    Sections = sections,
                    Subjects = subjects,
                    Scheds = scheds,
                    Rooms = rooms,
                    Instructors = instructors
                });
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
        /// <summary>
        /// Moves an enrolment from one class to another. It is refused when the student has no
        /// enrolment number in the period or it is already validated.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> PostChangeSubject()
        {
            try
            {
                RequestChangeSubject request = await Request.RequestJson<RequestChangeSubject>();
                Enroll.GetEnrollNoEtc(Connection, request.Sub, request.Period, out uint enrollno, out byte validated);
                if (enrollno == 0) return new InfoResult(ResourceStrings.LookupString(108122));
                if (validated == 1) return new InfoResult($@"Assessment for the period [Period] has been validated already. It cannot be changed anymore.");
                // Every @name is built from the same constant as its parameter. Renaming one
                // constant keeps the statement text and the parameter in step.
                Connection.ExecNonQuery($@"update {Schedule.Table} set {Class.Field_Class} = @{Subject.Field_Subject} where {Enroll.Field_EnrollNo} = @{Enroll.Field_EnrollNo} and {Class.Field_Class} = @{Committee.Field_FromClass}",
                    TConnection.Parameter(Enroll.Field_EnrollNo, MySqlDbType.UInt32, enrollno),
                    TConnection.Parameter(Subject.Field_Subject, MySqlDbType.UInt32, request.ToClassId),
                    TConnection.Parameter(Committee.Field_FromClass, MySqlDbType.UInt32, request.FromClassId));
                // Dropped here because the enrolment's class list has changed.
                Lookup.EnrollNoCache.Delete(enrollno, true);
                TSql.UserAct(Connection, (uint)request.UserId, request.UserType, request.ActForm, (byte)UserActType.Edit, request.Sub,
                    $"Change subject for {request.Sub} from section # {request.FromSubjId} to section # {request.ToSubjId}");
                return Ok();
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
        /// <summary>
        /// Cancelled both selects the action and is the stored value. DeleteEnrollment returns
        /// before the status is stored or logged. DeleteSubjects and any other value fall through
        /// to store the status and log it.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> PostCancelEnrollment()
        {
            try
            {
                RequestEnrollCancel request = await Request.RequestJson<RequestEnrollCancel>();
                uint enrlNo = Enroll.GetEnrollNo(Connection, request.Sub, request.Period);
                EnrollNoCacheRec enrollCache = Lookup.EnrollNoCache.GetOrAddX(enrlNo);
                MySqlParameter col1val = TConnection.Parameter(Enroll.Field_EnrollNo, MySqlDbType.UInt32, enrlNo);
                MySqlParameter callness = TConnection.Parameter(Record.Field_Cancelled, MySqlDbType.UByte, request.Cancelled);
                switch ((EnrollCancelType)request.Cancelled)
                {

                    case EnrollCancelType.DeleteEnrollment:
                        // A validated enrolment is never deleted, only reported.
                        if (enrollCache.Validated == 1) return new InfoResult($@"Due to the specific operation done, this assessment cannot be deleted.");
                        Connection.ExecAction(command =>
                        {
                            Account.DeleteTranDet(command, $@"log", ResourceStrings.LookupString(113340), Account.Field_Ref, enrlNo);
                        });
                        Lookup.EnrollNoCache.Delete(enrlNo, true);
                        // Removes the assessment transaction of the enrolment, then the student's
                        // discounts for the period.
                        Account.DeleteStudTran(Connection, $@"log", ResourceStrings.LookupString(113394), $@"tran", enrlNo, DocType.Assess);
                        Account.DeleteDisc(Connection, request.Sub, request.Period);
                        return Ok();
                    case EnrollCancelType.DeleteSubjects:
                        if (enrollCache.Validated == 1) return new InfoResult($@"Due to the specific operation done, this assessment cannot be deleted.");
                        // Only col1val is passed, so the condition may use only the enrolment
                        // number.
                        Connection.ExecNonQuery($@"delete from {Schedule.Table} where {Col1Col2}", col1val);
                        Account.ComputeAssess(Connection, request.Sub, request.Period, out AssessError _);
                        break;
                }
                // Stores the cancelled value for the enrolment number.
                Connection.ExecNonQuery(ResourceStrings.LookupString(113200), callness, col1val);
                Lookup.EnrollNoCache.Delete(enrlNo, true);
                TSql.UserAct(Connection, (uint)request.UserId, request.UserType, request.ActForm, (byte)UserActType.Edit, request.Sub, $@"Academic Period {request.Period} Status {request.Cancelled}");
                return Ok();
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }

        /// <summary>
        /// Sets validated, with its time, for one student's enrolment in the period when Sub is not
        /// 0. Otherwise it sets it for all enrolments of the period and level. Returns the number
        /// of rows changed.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> PostEditValidation()
        {
            try
            {
                RequestEnrollValidate request = await Request.RequestJson<RequestEnrollValidate>();
                MySqlParameter per = TConnection.Parameter(Enroll.Field_Period, MySqlDbType.UInt16, request.Period);
                MySqlParameter levelp = TConnection.Parameter(Enroll.Field_Level, MySqlDbType.UByte, request.Level);
                MySqlParameter validp = TConnection.Parameter(Account.Field_Validated, MySqlDbType.UByte, request.Validated);
                // Clearing validation also sets the time to 0.
                MySqlParameter timep = TConnection.Parameter(PersonDetail.Field_DetailDate, MySqlDbType.Int32,
                    request.Validated == 0 ? 0 : TDateTime.NowInt());
                if (request.Sub != 0)
                {
                    uint enrollno = Enroll.GetEnrollNo(Connection, request.Sub, request.Period);
                    Connection.ExecNonQuery(ResourceStrings.LookupString(113220),
                        out long lastId, out int affected,
                        TConnection.Parameter(Enroll.Field_EnrollNo, MySqlDbType.UInt32, enrollno), levelp, validp, timep);
                    // The cache is dropped and the change logged only when a row actually changed.
                    if (affected > 0)
                    {
                        Lookup.EnrollNoCache.Delete(enrollno, true);
                        TSql.UserAct(Connection, (uint)request.UserId, request.UserType, request.ActForm, (byte)UserActType.Edit, request.Sub, $"Academic Period {request.Period} validated status {request.Validated}");
                    }
                    return TWebUtil.OkJson(affected);
                }
                Connection.ExecNonQuery(ResourceStrings.LookupString(114121),
                    out long lastId2, out int affected2, per,
                    levelp, validp, timep);
                if (affected2 > 0)
                {
                    // A bulk change can touch many enrolments, so the whole cache is cleared
                    // rather than single entries.
                    Lookup.EnrollNoCache.Clear(true);
                    // Logged with student 0 because no single student is involved.
                    TSql.UserAct(Connection, (uint)request.UserId, request.UserType, request.ActForm, (byte)UserActType.Edit, 0,
                        $"Level {request.Level} Academic Period {request.Period} validated status {request.Validated}");
                }
                return TWebUtil.OkJson(affected2);
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
    }
}
