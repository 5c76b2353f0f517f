using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

using MySqlConnector;
using Jil;

using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
    public partial class EnrollController: ApiController
    {
        /// <summary>
        /// Get Enrollment Periods.
        /// </summary>
        public async Task<IHttpActionResult> PostEnrollPeriods()
        {
            try
            {
                // Today's date in TConvert date-int form, compared against each schedule's Start
                // and End.
                RequestEnrollPeriod dat = await TWebUtil.RequestJson<RequestEnrollPeriod>(Request);
                int date = TConvert.ToDateInt(DateTime.Now);

                List<EnrollPeriodRec> res = new List<EnrollPeriodRec>();

                // The schedule list comes from the object cache under id 1, so it is loaded once
                // and then reused across requests.
                List<Enroll.EnrollSchedRec> list = TLookup.ObjectCache.GetOrAddX<List<Enroll.EnrollSchedRec>>
                    (new LookupObject { Id = 1, ObjectIndex = Lookup.Object_EnrollSched }, (c, l) => Enroll.GetEnrollSched(c));

                // Column positions for the period table, used to pick fields out of the row p
                // returned below.
                int[] idx = TLookup.Indexes[Lookup.Table_Period];

                using (PooledCommand pb = new PooledCommand(Connection, out MySqlCommand cmd))
                {
                    foreach (Enroll.EnrollSchedRec r in list)
                    {
                        // Level must match exactly. A schedule Course of 0 applies to every
                        // course. The window is inclusive, so a schedule whose Start or End equals
                        // today still passes.
                        if (r.Level != dat.Level || 
                            (r.Course != dat.Course && r.Course != 0) || 
                            r.Start > date || r.End < date)
                        {
                            continue;
                        }

                        string[] p = TLookup.GetRow(cmd, Lookup.Table_Period, r.Period);

                        res.Add(new EnrollPeriodRec
                        {
                            Period      = r.Period,
                            PeriodName  = TLookup.GetString(p, idx, Lookup.Field_Name),
                            PeriodTerm  = TLookup.GetByte(p, idx, Lookup.Field_Term),
                            PeriodStart = TLookup.GetInt(p, idx, Lookup.Field_NStart),
                            Start       = r.Start,
                            End         = r.End,
                            Type        = r.Type,
                            Year        = r.Year,
                            DisableStud = r.DisableStud
                        });
                    }
                }

                return TWebUtil.OkJson(res);
            }
            catch(Exception e)
            {
                return new ErrorResult(e);
            }
        }

        /// <summary>
        /// Post Enrolled Classes.
        /// </summary>
        public async Task<IHttpActionResult> PostEnrolled()
        {
            try
            {
                RequestPostEnrolled dat = await TWebUtil.RequestJson<RequestPostEnrolled>(Request);
                ushort period = dat.Period;
                MySqlParameter P_per = TConnection.Parameter("@Period", MySqlDbType.UInt16, period);
                MySqlParameter P_level = TConnection.Parameter("@Level", MySqlDbType.UByte, dat.Level);
                MySqlParameter P_gr_sys = TConnection.Parameter("@GrSys", MySqlDbType.UByte, dat.GrSys);

                MySqlParameter P_ctrl_no = TConnection.Parameter("@CtrlNo", MySqlDbType.UInt32, 0);
                MySqlParameter P_det_id = TConnection.Parameter("@DetId", MySqlDbType.UInt32, 0);
                MySqlParameter P_sub_level = TConnection.Parameter("@SubLevel", MySqlDbType.UInt16, 0);
                MySqlParameter P_class_id = TConnection.Parameter("@ClassId", MySqlDbType.UInt32, 0);
                MySqlParameter P_instructor = TConnection.Parameter("@Instructor", MySqlDbType.UInt16, 0);
                MySqlParameter P_instid = TConnection.Parameter("@InstId", MySqlDbType.UInt16, 0);

                Dictionary<ulong, DetIdWithGrade> dic = new Dictionary<ulong, DetIdWithGrade>();

                List<uint> dups = new List<uint>();

                // load existing classes
                using (PooledReaderCommand pr = new PooledReaderCommand(Connection, out MySqlDataReader r, out MySqlCommand cmd,
                    @"SELECT d.CtrlNo,d.DetId,d.ClassId,d.SubLevel,w.Instructor,(g.DetId IS NOT NULL AND g.GradeStatus>0) AS Grade
FROM sias_sub_enrolled AS d INNER JOIN (sias_class AS c INNER JOIN sias_sub_enroll AS e
USING(Period,ClassId)) USING(DetId) LEFT JOIN
(SELECT GIndex,Instructor FROM sias_class_instructor WHERE GIndex!=0) AS w ON(c.GIndex=w.GIndex) LEFT JOIN
(SELECT DetId,GradeStatus FROM sias_sub_enroll_grade WHERE GradeCol=0 AND GradeStatus>0) AS g USING(DetId) WHERE e.Period=@Period AND d.Level=@Level",
                    P_per, P_level))
                {
                    while (r.Read())
                    {
                        uint no = r.GetUInt32(0), det_id = r.GetUInt32(1), cid = r.GetUInt32(2);
                        ushort grno = r.GetUInt16(3), instid = r.IsDBNull(4) ? (ushort)0 : r.GetUInt16(4);
                        bool grade = r.GetInt32(5) != 0; // grade status greater than zero

                        // Packs CtrlNo and SubLevel into one key. SubLevel is a ushort (at most
                        // 65535), so it never reaches 100000 and keys stay unique. For example,
                        // CtrlNo 12 with SubLevel 3 gives 1200003.
                        ulong ident = (ulong)no * 100000 + grno;

                        // The first row per key is kept, and later rows with the same key are
                        // queued and deleted after the read loop.
                        if (dic.ContainsKey(ident))
                        {
                            dups.Add(det_id);
                        }
                        else
                        {
                            dic.Add(ident, new DetIdWithGrade
                            {
                                DetId = det_id,
                                ClassId = cid,
                                Inst = instid,
                                WithGrade = grade
                            });
                        }
                    }

                    foreach (uint det_id in dups) // delete duplicates
                    {
                        P_det_id.Value = det_id;

                        TConnection.NewNonQuery(cmd, @"DELETE FROM sias_sub_enrolled WHERE DetId=@DetId", P_det_id);
                    }
                }

                int updated = 0, removed = 0;
                // The plan query is ordered by CtrlNo, SubLevel and GroupNo, so rows with the same
                // key are adjacent. Only the first one, the lowest GroupNo, is used.
                ulong last_ident = 0;
                
                // update enrolled classes from the subject plan
                using (PooledReaderCommand pr = new PooledReaderCommand(Connection, out MySqlDataReader r, out MySqlCommand cmd,
                    @"SELECT p.CtrlNo,p.SubLevel,p.GroupNo,p.ClassId,p.SubType,i.Instructor,p.FormCode
FROM sias_sub_plan AS p JOIN sias_sub_enroll AS e
USING(Period) JOIN sias_stud_level AS l USING(SNo) LEFT JOIN
(SELECT GIndex,Instructor FROM sias_class_instructor WHERE GIndex!=0) AS i USING(GIndex)
WHERE e.Period=@Period AND l.Level=@Level ORDER BY p.CtrlNo,p.SubLevel,p.GroupNo", P_per, P_level))
                {
                    MyReader mr = new MyReader(r);

                    while(r.Read())
                    {
                        uint no = r.GetUInt32(0);
                        ushort grno = r.GetUInt16(1), subno = r.GetUInt16(2), subcode = r.GetUInt16(4);
                        uint cid = r.GetUInt32(3);

                        ulong ident = (ulong)no * 100000 + grno;

                        if (ident == last_ident)
                            continue; // duplicate

                        last_ident = ident;

                        // A matched key is taken out of dic, so the cleanup loop below never
                        // deletes a class that is still in the plan.
                        if (dic.TryGetValue(ident, out DetIdWithGrade prev))
                        {
                            ushort inst = mr.GetUInt16(5);
                            P_instructor.Value = inst;

                            // When the class changed, ClassId and Instructor are rewritten. InstId
                            // is reset to 0 only when the plan names a nonzero instructor.
                            if (prev.ClassId != cid)
                            {
                                P_class_id.Value = cid;
                                P_det_id.Value = prev.DetId;
                                string instid = inst == 0 ? string.Empty : ",InstId=0";
                                TConnection.NewNonQuery(cmd, "UPDATE sias_sub_enrolled SET Instructor=@Instructor" + instid + ",ClassId=@ClassId WHERE DetId=@DetId", P_class_id, P_instructor, P_det_id);
                            }
                            else if (inst != 0 && prev.Inst != inst)
                            {
                                P_det_id.Value = prev.DetId;

                                TConnection.NewNonQuery(cmd, "UPDATE sias_sub_enrolled SET Instructor=@Instructor WHERE DetId=@DetId", P_instructor, P_det_id);
                            }

                            dic.Remove(ident);
                        }
                        else if(r[5] != DBNull.Value)
                        {
                            ushort sub_level = r.GetUInt16(4), convno = r.GetUInt16(6);
                            P_ctrl_no.Value = Program.GradeCtrlNo(cmd, no, period, subno, subcode, 0, false);
                            P_sub_level.Value = grno;
                            P_class_id.Value = cid;
                            P_instructor.Value = sub_level;
                            P_instid.Value = convno;

                            ++updated;

                            TConnection.NewNonQuery(cmd, "INSERT sias_stud_grade_ctrl_plan SET CtrlNo=@CtrlNo,SubLevel=@SubLevel,ClassId=@ClassId,SubType=@Instructor,FormCode=@InstId", P_ctrl_no, P_sub_level, P_class_id, P_instructor, P_instid, P_gr_sys);
                        }
                    }

                    // delete all remaining unlisted classes without grade
                    foreach (var kv in dic.Values)
                    {
                        if (kv.WithGrade)
                            continue; // safety measure

                        P_det_id.Value = kv.DetId;

                        ++removed;

                        TConnection.NewNonQuery(cmd, "DELETE FROM sias_sub_enrolled WHERE DetId=@DetId", P_det_id);
                    }
                }

                // Returned as the pair (updated, removed).
                return Ok(JSON.Serialize(new AddedDeletedPair<int, int>(updated, removed), null));
            }
            catch(Exception e)
            {
                return new ErrorResult(e);
            }
        }

        /// <summary>
        /// Save Enrolled Data.
        /// </summary>
        public async Task<IHttpActionResult> PostEnrollData()
        {
            try
            {
                RequestSaveEnrollData dat = await TWebUtil.RequestJson<RequestSaveEnrollData>(Request);

                MySqlParameter P_net_id = TConnection.Parameter("@NetId", MySqlDbType.UInt32, dat.Sub);
                MySqlParameter P_period = TConnection.Parameter("@Period", MySqlDbType.UInt16, dat.Period);
                MySqlParameter P_enroll_term = TConnection.Parameter("@EnrollTerm", MySqlDbType.UByte, dat.Term);
                MySqlParameter P_enroll_sex = TConnection.Parameter("@EnrollSex", MySqlDbType.UByte, dat.Sex);
                MySqlParameter P_ctrl_no = TConnection.Parameter("@CtrlNo", MySqlDbType.UInt16, dat.Course);
                MySqlParameter P_campus = TConnection.Parameter("@Campus", MySqlDbType.UByte, dat.Campus);
                MySqlParameter P_dept = TConnection.Parameter("@Dept", MySqlDbType.UByte, dat.Dept);
                MySqlParameter P_level = TConnection.Parameter("@Level", MySqlDbType.UByte, dat.Level);
                MySqlParameter P_curr = TConnection.Parameter("@Curr", MySqlDbType.UInt16, dat.Curr);
                MySqlParameter P_section = TConnection.Parameter("@Section", MySqlDbType.UInt16, dat.Section);
                MySqlParameter P_section_no = TConnection.Parameter("@SectionNo", MySqlDbType.UByte, dat.SectionNo);
                MySqlParameter P_year = TConnection.Parameter("@Year", MySqlDbType.UByte, dat.Year);
                MySqlParameter P_tf_level = TConnection.Parameter("@TfLevel", MySqlDbType.UByte, dat.TfLevel);
                MySqlParameter P_new = TConnection.Parameter("@New", MySqlDbType.UByte, dat.New);
                MySqlParameter P_freshman = TConnection.Parameter("@Freshman", MySqlDbType.UByte, dat.Freshman);
                MySqlParameter P_transferee = TConnection.Parameter("@Transferee", MySqlDbType.UByte, dat.Transferee);
                MySqlParameter P_regular = TConnection.Parameter("@Regular", MySqlDbType.UByte, dat.Regular);
                MySqlParameter P_returning = TConnection.Parameter("@Returning", MySqlDbType.UByte, dat.Returnee);
                MySqlParameter P_shifter = TConnection.Parameter("@Shifter", MySqlDbType.UByte, dat.Shifter);
                MySqlParameter P_cross_enr = TConnection.Parameter("@CrossEnr", MySqlDbType.UByte, dat.CrossEnr);
                MySqlParameter P_foreigner = TConnection.Parameter("@Foreigner", MySqlDbType.UByte, dat.Foreigner);
                MySqlParameter P_transnat = TConnection.Parameter("@Transnat", MySqlDbType.UByte, dat.Transnat);
                MySqlParameter P_ass_down = TConnection.Parameter("@AssDown", MySqlDbType.UByte, dat.AssDown);
                MySqlParameter P_graduating = TConnection.Parameter("@Graduating", MySqlDbType.UByte, dat.Graduating);
                MySqlParameter P_spec_ass = TConnection.Parameter("@SpecAss", MySqlDbType.UByte, dat.SpecAss);
                MySqlParameter P_extension = TConnection.Parameter("@Extension", MySqlDbType.UByte, dat.Extension);
                MySqlParameter P_add_drop = TConnection.Parameter("@AddDrop", MySqlDbType.UByte, dat.AddDrop);
                MySqlParameter P_late_enr = TConnection.Parameter("@LateEnroll", MySqlDbType.UByte, dat.LateEnr);

                // Taken once so EnrollDate and EnrollDatetime describe the same moment.
                DateTime dt = DateTime.Now;
                MySqlParameter P_enroll_date = TConnection.Parameter("@EnrollDate", MySqlDbType.Int32, TConvert.ToDateInt(dt));
                MySqlParameter P_enroll_datetime = TConnection.Parameter("@EnrollDatetime", MySqlDbType.Int32, TConvert.ToDateMin(dt));

                MySqlParameter P_enroll_no = TConnection.Parameter("@EnrollNo", MySqlDbType.UInt32, 0);

                List<ushort> levels = new List<ushort>();

                using (PooledCommand pc = new PooledCommand(Connection, out MySqlCommand cmd))
                {
                    // With Curr 0 no level computation runs and levels stays empty.
                    if (dat.Curr != 0)
                    {
                        // For regular students, levels is the set of distinct curriculums in the
                        // plan for this period and year, taken from loads whose Term is 3 or the
                        // enroll term.
                        if(dat.Regular == 1)
                        {
                            using (MySqlDataReader r = TConnection.NewReader(cmd, @"SELECT DISTINCT(s.Curr) FROM sias_sub_plan AS p
JOIN sias_sub_load AS s USING(LoadId) WHERE p.Period=@Period AND p.SubYear=@Year AND (s.Term=3 OR s.Term=@EnrollTerm)",
                                P_period, P_year, P_enroll_term))
                            {
                                while (r.Read())
                                    levels.Add(r.GetUInt16(0));
                            }
                        }
                        else
                        {
                            Dictionary<uint, byte> dic_units = new Dictionary<uint, byte>(); // max units
                            Dictionary<uint, byte> dic_lates = new Dictionary<uint, byte>(); // late enrollment

                            Dictionary<ushort, List<Enroll.SubjectTermUnits>[]> preload_curr = new Dictionary<ushort, List<Enroll.SubjectTermUnits>[]>();
                            ConcurrentDictionary<ushort, List<ushort>> equiv = Program.GetEquiv(cmd);

                            // CurrYear fills levels, and its first bool argument is true only when
                            // ChangedYear is 0. The two dictionaries start empty for this single
                            // student.
                            Enroll.CurrYear(cmd, dat.Term, dat.Sub, dat.Curr, dat.Year, true, preload_curr, equiv, dic_units, dic_lates,
                                dat.Regular, dat.MaxUnits, dat.ChangedYear == 0, levels, out bool regular, out bool err_ss);

                            if (err_ss)
                                return new InfoResult("499: Server has not been properly configured for limited unit(s) functionality!");

                            // When CurrYear reports this flag, Graduating is sent as 1 in both the
                            // insert and the update below. Otherwise it keeps the request value.
                            if (regular)
                                P_graduating.Value = 1;
                        }
                    }

                    bool hide_nosched = TLookup.GetByte(cmd, Lookup.Table_Setup, Lookup.Field_EnrollHideNoSched, 1) == 1;

                    // 0 means the student has no enrollment row for this period yet.
                    uint enroll_no = Enroll.GetEnrollNo(cmd, dat.Sub, dat.Period);
                    bool with_classes;

                    if (enroll_no == 0)
                    {
                        // new enrollment record
                        TConnection.NewNonQuery(cmd, @"INSERT INTO sias_stud_enroll
(NetId,Period,EnrollTerm,EnrollSex,CtrlNo,Campus,Dept,Level,Curr,Section,SectionNo,Year,TfLevel,New,Freshman,Transferee,Regular,Returning,Shifter,CrossEnr,Foreigner,Transnat,AssDown,Graduating,SpecAss,Extension,AddDrop,LateEnroll,EnrollDate) 
VALUES (@NetId,@Period,@EnrollTerm,@EnrollSex,@CtrlNo,@Campus,@Dept,@Level,@Curr,@Section,@SectionNo,@Year,@TfLevel,@New,@Freshman,@Transferee,@Regular,@Returning,@Shifter,@CrossEnr,@Foreigner,@Transnat,@AssDown,@Graduating,@SpecAss,@Extension,@AddDrop,@LateEnroll,@EnrollDate)",
                            out long id, out _, P_net_id, P_period, P_enroll_term, P_enroll_sex, P_ctrl_no, P_campus, P_dept, P_level, P_curr, P_section, P_section_no, P_year, P_tf_level, P_new, P_freshman, P_transferee, P_regular, P_returning, P_shifter, P_cross_enr, P_foreigner, P_transnat, P_ass_down, P_graduating, P_spec_ass, P_extension, P_add_drop, P_late_enr, P_enroll_date);

                        enroll_no = (uint)id;

                        P_enroll_no.Value = enroll_no;

                        with_classes = false;

                        // Clears the cached (Sub, Period) lookup, so later GetEnrollNo calls see
                        // the new number instead of 0.
                        Lookup.GetEnrollNoCache.Delete(new SubPeriodRec { Sub = dat.Sub, Period = dat.Period });
                        // refresh sub. period no cache
                    }
                    else
                    {
                        P_enroll_no.Value = enroll_no;

                        // enrolled data that has already some classes under it
                        with_classes = Convert.ToInt32(TConnection.NewScalar(cmd, "SELECT COUNT(*) FROM sias_sub_enrolled WHERE EnrollNo=@EnrollNo", P_enroll_no)) > 0;
                    }

                    // delete enrollment history regardless
                    TConnection.NewNonQuery(cmd, "DELETE FROM sias_stud_enroll_history WHERE EnrollNo=@EnrollNo", P_enroll_no);

                    // update student master file
                    TConnection.NewNonQuery(cmd, @"UPDATE sias_std_master SET EnrollTerm=@EnrollTerm,CtrlNo=@CtrlNo,Curr=@Curr,Level=@Level,Year=@Year,TfLevel=@TfLevel,LastEnroll=@Period,New=@New,Freshman=@Freshman,Transferee=@Transferee WHERE NetId=@NetId",
                        P_enroll_term, P_ctrl_no, P_curr, P_level, P_year, P_tf_level, P_period, P_new, P_freshman, P_transferee, P_net_id);

                    // The master file changed above, so the cached student record is dropped and
                    // reloaded on next use.
                    Lookup.SubCache.Delete(dat.Sub);

                    // update/refresh enrolled data
                    string refres_part = dat.ChangedYear == 0 ? string.Empty : ",Section=@Section,SectionNo=@SectionNo";

                    TConnection.NewNonQuery(cmd, @"UPDATE sias_stud_enroll SET CtrlNo=@CtrlNo,Campus=@Campus,Dept=@Dept,Level=@Level
,Curr=@Curr,Year=@Year,TfLevel=@TfLevel" + refres_part + @",New=@New,Freshman=@Freshman,Transferee=@Transferee,Regular=@Regular,Returning=@Returning,Shifter=@Shifter,CrossEnr=@CrossEnr,Foreigner=@Foreigner,Transnat=@Transnat,AssDown=@AssDown,Graduating=@Graduating,SpecAss=@SpecAss,Extension=@Extension,AddDrop=@AddDrop,LateEnroll=@LateEnroll WHERE EnrollNo=@EnrollNo"
                        , P_ctrl_no, P_campus, P_dept, P_level, P_curr, P_year, P_tf_level, P_section, P_section_no, P_new, P_freshman, P_transferee, P_regular, P_returning, P_shifter, P_cross_enr, P_foreigner, P_transnat, P_ass_down, P_graduating, P_spec_ass, P_extension, P_add_drop, P_late_enr, P_enroll_no);

                    Lookup.EnrollNoCache.Delete(enroll_no);

                    // log
                    if (dat.ActInfo.Length > 0)
                    {
                        TSql.UserAct(Connection, dat.UserId, dat.UserType, dat.ActForm, 2, dat.Sub, dat.ActInfo);
                    }

                    // do not allow update of enrolled data that has already some classes under it
                    if (with_classes)
                    {
                        // The master file, the enroll row and the history delete have already gone
                        // through by now. Only class loading is skipped.
                        return TWebUtil.OkJson(-2);
                    }

                    List<string[]> subjects = null;

                    // Order of precedence: class codes first, then section, then curriculum. The
                    // request is matched with LIKE, so it may carry % or _ wildcards.
                    if (dat.ClassCodes.Length > 0)
                    {
                        // The student's current classes are removed before matching. If nothing
                        // below ends up enrolled, they stay removed.
                        Enroll.DeleteEnrolledClasses(cmd, enroll_no);

                        // load from class codes
                        List<uint> detids = new List<uint>();
                        MySqlParameter P_class_codes = TConnection.Parameter("@ClassCodes", MySqlDbType.VarChar, dat.ClassCodes);
                        using (MySqlDataReader r = TConnection.NewReader(cmd,
                            @"SELECT d.DetId FROM sias_sub_enroll_detail AS d JOIN sias_class AS c USING(Period,ClassId)
WHERE d.Period=@Period AND CodeClass IN (SELECT CodeClass FROM sias_data WHERE CodeClass!='' AND CodeClass LIKE @ClassCodes)", P_period, P_class_codes))
                        {
                            while (r.Read())
                            {
                                detids.Add(r.GetUInt32(0));
                            }
                        }

                        // -1 tells the caller that no class matched the codes.
                        if (detids.Count > 0)
                        {
                            // Only the open subset is enrolled. A positive err is returned after
                            // those classes are saved, and with none open err is returned and
                            // nothing is enrolled.
                            List<uint> opens = Enroll.OpenClasses(cmd, detids, dat.EnrCount == 1, out int err);

                            if (opens.Count > 0)
                            {
                                Enroll.EnrollClasses(cmd, enroll_no, opens, hide_nosched, out ushort count);

                                if (TLookup.GetBoolean(cmd, Lookup.Table_Setup, Lookup.Field_AutoRegular, 1))
                                {
                                    Enroll.SetEnrolledRegular(cmd, opens, enroll_no, dat.Period, dat.Curr, dat.Year);
                                }

                                // Section is overwritten with the count reported by EnrollClasses,
                                // and the cached enroll row is then cleared again.
                                P_section.Value = count;

                                TConnection.NewNonQuery(cmd, "UPDATE sias_stud_enroll SET Section=@Section WHERE EnrollNo=@EnrollNo", P_section, P_enroll_no);
                                Lookup.EnrollNoCache.Delete(enroll_no);

                                if (err > 0)
                                {
                                    return TWebUtil.OkJson(err);
                                }
                            }
                            else
                            {
                                return TWebUtil.OkJson(err);
                            }
                        }
                        else
                        {
                            return TWebUtil.OkJson(-1);
                        }
                    }
                    else if (dat.Section != 0)
                    {
                        // Same flow as the class-code path, but classes are taken from the chosen
                        // section of this period.
                        Enroll.DeleteEnrolledClasses(cmd, enroll_no);

                        // get classes of the section
                        List<uint> detids = new List<uint>();
                        using (MySqlDataReader r = TConnection.NewReader(cmd,
@"SELECT DetId FROM sias_sub_enroll_detail WHERE Period=@Period AND Section=@Section", P_period, P_section))
                        {
                            while (r.Read())
                                detids.Add(r.GetUInt32(0));
                        }

                        if (detids.Count > 0)
                        {
                            // check open classes
                            List<uint> opens = Enroll.OpenClasses(cmd, detids, dat.EnrCount == 1, out int err);

                            if (opens.Count > 0)
                            {
                                Enroll.EnrollClasses(cmd, enroll_no, opens, hide_nosched, out ushort count);

                                if (TLookup.GetBoolean(cmd, Lookup.Table_Setup, Lookup.Field_AutoRegular, 1))
                                {
                                    Enroll.SetEnrolledRegular(cmd, opens, enroll_no, dat.Period, dat.Curr, dat.Year);
                                }

                                P_section.Value = count;

                                TConnection.NewNonQuery(cmd, "UPDATE sias_stud_enroll SET Section=@Section WHERE EnrollNo=@EnrollNo", P_section, P_enroll_no);

                                Lookup.EnrollNoCache.Delete(enroll_no);

                                if (err > 0)
                                {
                                    return TWebUtil.OkJson(err);
                                }
                            }
                            else
                            {
                                return TWebUtil.OkJson(err);
                            }
                        }
                        else
                        {
                            // -1 tells the caller that the section has no classes in this period.
                            return TWebUtil.OkJson(-1);
                        }
                    }
                    else if(dat.Curr != 0)
                    {
                        // Subjects for the computed levels are applied with the enrollment
                        // datetime. CheckPrereq 1 turns the prerequisite check on.
                        ApplyEnrollment(P_net_id, P_period, P_curr, P_year, P_graduating, P_enroll_datetime, dat.CheckPrereq == 1, false, levels);

                        // When ReloadAll is nonzero, subjects stays null and the caller gets null
                        // back.
                        if (dat.ReloadAll == 0)
                        {
                            subjects = Enroll.PreEnlistedSubjects(Connection, dat.Sub, dat.Period, dat.Curr, dat.CheckPrereq == 1);
                        }
                    }

                    return TWebUtil.OkJson(subjects);
                }
            }
            catch(Exception e)
            {
                return new ErrorResult(e);
            }
        }
    }
}
