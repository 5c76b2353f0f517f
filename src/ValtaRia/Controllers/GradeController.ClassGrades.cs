using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
    public partial class GradeController : ApiController
    {
        /// <summary>
        /// Lists classes of a period filtered by institution, sections, subject and department,
        /// ordered by subject rank then class code. Several rows of one class collapse into a
        /// single entry.
        /// </summary>
        public async System.Threading.Tasks.Task<IHttpActionResult> PostRetrieveClasses()
        {
            try
            {
                RequestRetrieveClassesRec req = await Request.RequestJson<RequestRetrieveClassesRec>();

                string secids = string.Empty;
                ushort section = 0;
                // No sections means no section filter. One section is bound through @Section.
                // Several become an IN list, and `section` stays 0 so the single-section condition
                // is left out.
                switch (req.Sections.Length)
                {
                    case 0: break;
                    case 1:
                        section = req.Sections[0];
                        break;
                    default:
                        foreach (ushort id in req.Sections)
                            secids += $",{id}";
                        // Drops the leading comma: sections 3 and 5 build ",3,5", which becomes
                        // "3,5". There are always at least two ids here, so the string is never
                        // empty.
                        secids = secids.Substring(1);
                        break;
                }

                MySqlParameter
                    pin = TConnection.Parameter("@Inst", MySqlDbType.UInt16, req.Inst),
                    ppe = TConnection.Parameter("@Period", MySqlDbType.UInt16, req.Period),
                    psc = TConnection.Parameter("@Section", MySqlDbType.UInt16, section),
                    psu = TConnection.Parameter("@Subject", MySqlDbType.UInt16, req.Subject),
                    pde = TConnection.Parameter("@Dept", MySqlDbType.UByte, req.Dept),
                    pst = TConnection.Parameter("@Status", MySqlDbType.UInt16, 0);

                // Inst 0 matches the period on the default-term field, any other value on the
                // active-term field. The Inst filter itself is added only when it is nonzero.
                string sqlcond = string.Format("WHERE `{0}` = @Period\n", req.Inst == 0 ? Field_DefaultTerm : Field_ActiveTerm);

                TString.AddAnd(ref sqlcond, "Inst = @Inst", req.Inst != 0);
                TString.AddAnd(ref sqlcond, "Section = @Section", section != 0);
                TString.AddAnd(ref sqlcond, $"Section IN ({secids})", secids.Length > 0);
                TString.AddAnd(ref sqlcond, "Subject = @Subject", req.Subject != 0);
                TString.AddAnd(ref sqlcond, "Dept = @Dept", req.Dept != 0);

                List<RetrieveClassesRec> resp = new List<RetrieveClassesRec>();

                bool mapeh_det = req.MapehDet == 1;
                CacheUIntKey<SubjectCacheRec> subCache = Lookup.SubjectCache;
                using (PooledReaderCommand r = new PooledReaderCommand(Connection, out MySqlDataReader rdr, out MySqlCommand cmd,
                    $"SELECT `Id`,`Subject`,`Section`,`Code`,`Units`,`MergeIn`,`Schedule`,`Room` FROM `{Table_Class}`\n{sqlcond}" +
                    $"ORDER BY (SELECT `{Field_Rank}` FROM `{Table_Subject}` WHERE Id = `{Table_Class}`.`Subject`),`Code`;",
                    pin, ppe, psc, psu, pde))
                {
                    uint last = 0;
                    while (rdr.Read())
                    {
                        uint id = rdr.GetUInt32(0);
                        ushort scid = rdr.GetUInt16(6);
                        // Schedule and room are resolved before the duplicate check, because each
                        // extra row of a class adds its own schedule-room pair. A zero id gives an
                        // empty string without a lookup.
                        string schedule = scid == 0 ? string.Empty : TLookup.GetString(cmd, Lookup.Table_Sched, Lookup.Field_Name, scid);
                        ushort room = rdr.GetUInt16(7);
                        string rm = room == 0 ? string.Empty : TLookup.GetString(cmd, Lookup.Table_Room, Lookup.Field_Code, room);

                        // This only compares with the previous kept row, so all rows of one class
                        // must arrive one after another for their schedules to merge into one
                        // entry.
                        if (id == last)
                        {
                            string sched = resp[resp.Count - 1].schedule;

                            // Merges another row of the same class into its schedule. If the room
                            // repeats, the earlier trailing "-room" is dropped so the room appears
                            // once. For example, "MWF-R1" plus "TTh" in R1 gives "MWF,TTh-R1",
                            // while a row in R2 gives "MWF-R1,TTh-R2".
                            if (TString.Right(sched, rm.Length + 1) == "-" + rm)
                                sched = sched.Substring(0, sched.Length - (rm.Length + 1));

                            resp[resp.Count - 1].schedule = sched + "," + schedule + "-" + rm;

                            continue;
                        }

                        ushort
                            subject = rdr.GetUInt16(1),
                            sec = rdr.GetUInt16(2);

                        string code = rdr.GetString(3);

                        SubjectCacheRec sub = subCache.GetOrAdd(cmd, subject);

                        byte
                            parent = sub.IsParent,
                            form9 = sub.Form9;

                        Form9Type f9t = (Form9Type)TLookup.GetByte(cmd, Lookup.Table_Form9, Lookup.Field_Type, form9);

                        // For merged subjects only the parent class is listed, and for averaged
                        // subjects only the child classes are listed. A skipped row leaves `last`
                        // unchanged, so repeated rows of a skipped class are each tested and
                        // skipped again.
                        if (f9t == Form9Type.MergedSubjects && parent == 0 || f9t == Form9Type.AveragedSubjects && parent == 1)
                            continue;

                        // `last` is set only after the skip test, so a schedule is only ever
                        // merged into an entry that was actually added.
                        last = id;

                        string sect = TLookup.GetString(cmd, Lookup.Table_Section, Lookup.Field_Code, sec);

                        ushort ut = rdr.GetUInt16(4);
                        uint mi = rdr.GetUInt32(5);

                        resp.Add(new RetrieveClassesRec
                        {
                            classId = id,
                            subjectId = subject,
                            sectionId = sec,
                            classCode = code,
                            sectionCode = sect,
                            subjectCode = sub.Code,
                            subjectName = sub.Name,
                            units = ut,
                            mergeIn = mi == 0 ? string.Empty : mi.ToString(),
                            level = sub.Level,
                            schedule = schedule + "-" + rm
                        });
                        
                        // include mapeh child subjects
                        if (mapeh_det && f9t == Form9Type.MergedSubjects)
                        {
                            // Child ids are cached per subject as a comma-joined string, and an
                            // empty result is cached as well.
                            string children = TLookup.ObjectCache.GetOrAdd(cmd, new LookupObject { Id = subject, ObjectIndex = Lookup.Object_SubjectChildren }, (lookupCmd, dbo) => string.Join(",", TLookup.GetValues(lookupCmd, Table_Subject, Field_Id, $"Parent = {dbo.Id}")));

                            // A merged parent with no children ends the whole request with an info
                            // result. No partial list is returned.
                            if (children.Length == 0)
                                return new InfoResult($"{sub.Code} does not have a child…");

                            // @Section is rebound to this row's section, so children are looked up
                            // in the parent's section and period.
                            psc.Value = sec;

                            using MySqlDataReader rdr2 = TConnection.NewReader(cmd, $"SELECT `Id`,`Subject`,`Code`,`Units` FROM `{Table_Class}` WHERE `{Field_Class_Period}` = @Period AND `Section` = @Section AND " + TString.EqualIn("Subject", children), ppe, psc);
                            // Child classes are added straight after their parent, with no
                            // schedule, no mergeIn and no Form9 filtering.
                            while (rdr2.Read())
                            {
                                uint nid = rdr2.GetUInt32(0);
                                ushort nsu = rdr2.GetUInt16(1);
                                string ncd = rdr2.GetString(2);
                                ushort nut = rdr2.GetUInt16(3);

                                SubjectCacheRec s = Lookup.SubjectCache.GetOrAdd(cmd, nsu);

                                resp.Add(new RetrieveClassesRec
                                {
                                    classId = nid,
                                    subjectId = nsu,
                                    sectionId = sec,
                                    classCode = ncd,
                                    sectionCode = sect,
                                    subjectCode = s.Code,
                                    subjectName = s.Name,
                                    units = nut,
                                    mergeIn = string.Empty,
                                    level = s.Level,
                                    schedule = string.Empty
                                });
                            }

                        }
                    }
                }

                return resp.OkJson();
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
        
        /// <summary>
        /// Returns the students of a class (with any merged class), their grade rows keyed by Sub,
        /// and the Sub-to-class map of the pre-class when pClassId is set.
        /// </summary>
        public async System.Threading.Tasks.Task<IHttpActionResult> PostGetClassGrades()
        {
            try
            {
                RequestClassGrades req = await Request.RequestJson<RequestClassGrades>();

                Enroll.ClassMergeCond(req.classId, req.mergeIn, out string cond, out MySqlParameter mergeIn, $"{Field_Class_Id} = @MergeIn");
                
                List<StudentRec> students = Enroll.RetrieveClassStudents(Connection, cond, mergeIn);

                // students without final grade data on this class are retrieved from their other active class
                // if they happen to have one with the same subject
                int fixptr = 0;
                Dictionary<uint, GradeRec> grades;
                Dictionary<uint, uint> preClasses;
                bool retry;
                // The loop body runs at most twice. The repair block runs only while fixptr is 0,
                // and the first UPDATE sets it to 1 and forces one reload. The second pass never
                // repairs or retries.
                do
                {
                    retry = false;
                    grades = new Dictionary<uint, GradeRec>();
                    int cnt = req.count;
                    // Column layout is the 8 fixed columns, then `count` grade columns, then
                    // `count` remark columns. With count = 4, grades are read from 8–11 and
                    // remarks from 12–15, so req.fields must list 2 × count columns in that order.
                    int datap = req.count + 8;

                    using (ValtaRia.PooledReader r = new ValtaRia.PooledReader(Connection, out MySqlDataReader rdr, $"SELECT `Sub`,`Det`,`Date`,`PreGrade`,`PreRem`,`Percent`,`Grade`,`Remark`,{req.fields} FROM `{Table_ClassGrade}` WHERE {cond}", mergeIn))
                        while (rdr.Read())
                        {
                            ushort[] fl = new ushort[cnt];
                            byte[] rm = new byte[cnt];

                            for (int i = 0; i < cnt; i++)
                            {
                                fl[i] = (ushort)(rdr.GetUInt16(8 + i));
                                rm[i] = rdr.GetByte(datap + i);
                            }

                            // Keyed by Sub. If a Sub has several rows, the last one read wins.
                            grades[rdr.GetUInt32(0)] = new GradeRec
                            {
                                detId = rdr.GetUInt32(1),
                                date = rdr.GetInt32(2),
                                preGrade = rdr.GetUInt16(3),
                                preRem = rdr.GetByte(4),
                                finalPercent = rdr.GetUInt16(5),
                                finalGrade = rdr.GetUInt16(6),
                                finalRemark = rdr.GetByte(7),
                                grades = fl,
                                remarks = rm
                            };
                        }

                    preClasses = new Dictionary<uint, uint>();
                    // pClassId 0 leaves preClasses empty.
                    if (req.pClassId != 0)
                    {
                        using ValtaRia.PooledReader _0 = new ValtaRia.PooledReader(Connection, out MySqlDataReader rdr1, $"SELECT `Sub`,`Class` FROM `{Table_PreClass}` WHERE `Class` = @PClssId;", TConnection.Parameter("@PClssId", MySqlDbType.UInt32, req.pClassId));
                        while (rdr1.Read())
                            preClasses[rdr1.GetUInt32(0)] = rdr1.GetUInt32(1);
                    }

                    // This compares counts, not individual students. Repair is attempted only on
                    // the first pass, and only when some students have no grade row here.
                    if(fixptr == 0 && grades.Count < students.Count)
                    {
                        ClassCacheRec cls = Lookup.ClassCache.GetOrAddX(req.classId);

                        MySqlParameter
                            psb = TConnection.Parameter("@Sub", MySqlDbType.UInt32, 0),
                            ppe = TConnection.Parameter("@Period", MySqlDbType.UInt16, 0),
                            psu = TConnection.Parameter("@Subj", MySqlDbType.UInt16, 0);

                        using ValtaRia.PooledCommand p = new ValtaRia.PooledCommand(Connection, out MySqlCommand cmd);

                        foreach (StudentRec stud in students)
                        {
                            if (grades.ContainsKey(stud.sub))
                                continue;

                            psb.Value = stud.sub;
                            ppe.Value = cls.Period;
                            psu.Value = cls.Subject;

                            cmd.CommandText = $"SELECT `{Field_Id}` FROM `{Table_Class}` WHERE `Sub` = @Sub AND `{Field_Class_Period}` = @Period AND `{Field_Class_Subject}` = @Subj LIMIT 1;";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddRange(new[] { psb, ppe, psu });

                            // With no matching row, ExecuteScalar returns null and
                            // Convert.ToUInt32 maps that to 0, which the next check skips.
                            uint classId = Convert.ToUInt32(cmd.ExecuteScalar());
                            // Skipped when no other class exists or when the lookup finds this
                            // same class.
                            if (classId == 0 || classId == req.classId)
                                continue;

                            // The list holds every student's Sub, not just the current one. The
                            // UPDATE therefore moves all of this class's students' rows out of the
                            // other class in one go, e.g. subs 11 and 12 give "11,12".
                            StringBuilder sb = new StringBuilder();
                            foreach (StudentRec st in students)
                                sb.Append(',' + st.sub.ToString());
                            sb.Remove(0, 1);

                            cmd.CommandText = $"UPDATE `{Table_ClassGrade}` SET `{Field_ClassGrade_Class}` = @New WHERE `Class` = @Old AND `{Field_ClassGrade_Sub}` IN ({sb.ToString()});";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddRange(new[] { TConnection.Parameter("@Old", MySqlDbType.UInt32, classId), TConnection.Parameter("@New", MySqlDbType.UInt32, req.classId) });

                            cmd.ExecuteNonQuery();

                            if (++fixptr < 2)
                            {
                                retry = true;
                                break;
                            }
                        }
                    }
                } while (retry);

                return new { students, grades, preClasses }.OkJson();
            }
            catch(Exception e)
            {
                return new ErrorResult(e);
            }
        }
        
        /// <summary>
        /// Returns imported grades and class grades for one level and period, with code and name
        /// maps for subs, schools, courses and subjects.
        /// </summary>
        public async System.Threading.Tasks.Task<IHttpActionResult> PostPeriodGrades()
        {
            try
            {
                RequestPeriodGrades req = await Request.RequestJson<RequestPeriodGrades>();

                MySqlParameter
                    ppe = TConnection.Parameter("@Period", MySqlDbType.UInt16, req.Period),
                    plv = TConnection.Parameter("@Level", MySqlDbType.UByte, req.Level),
                    pco = TConnection.Parameter("@Course", MySqlDbType.UInt16, req.Course);

                Dictionary<uint, CodeNameRec> codeName = new Dictionary<uint, CodeNameRec>();
                Dictionary<ushort, string> schoolNames = new Dictionary<ushort, string>();
                Dictionary<ushort, string> courseCodes = new Dictionary<ushort, string>();
                Dictionary<ushort, CodeNameNoRec> subjCodeName = new Dictionary<ushort, CodeNameNoRec>();
                HashSet<uint> retained = new HashSet<uint>();
                // Id 0 maps to an empty entry, so rows with no school, course or subject resolve
                // without a lookup, and the response always carries a 0 key.
                schoolNames[0] = string.Empty;
                courseCodes[0] = string.Empty;
                subjCodeName[0] = new CodeNameNoRec { Code = string.Empty, Name = string.Empty, No = 0 };
                CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;
                CacheUIntKey<SubjectCacheRec> subjCache = Lookup.SubjectCache;

                List<PeriodGradeImp> imported = new List<PeriodGradeImp>();
                // The course filter applies only when Course is nonzero.
                string cond = TString.AddAnd(string.Empty, "`ds`.`Course` = @Course", req.Course != 0, true);

                using (ValtaRia.PooledReaderCommand r = new ValtaRia.PooledReaderCommand(Connection, out MySqlDataReader rdr, out MySqlCommand cmd,
                    $"SELECT `Sub`,`Course`,`School`,`Code`,`Name`,`FinalGrade`,`Units`,`Remark`,`PreRem` FROM `ds` {cond}AS dsc;",
                    ppe, plv, pco))
                {
                    uint sb = 0;
                    while (rdr.Read())
                    {
                        uint subject = rdr.GetUInt32(0);
                        ushort course = rdr.GetUInt16(1);
                        ushort school = rdr.GetUInt16(2);
                        string code = rdr.GetString(3);
                        string name = rdr.GetString(4);
                        ushort grade = rdr.GetUInt16(5);
                        ushort unit = rdr.GetUInt16(6);
                        byte remark = rdr.GetByte(7);
                        byte preRem = rdr.GetByte(8);

                        // The sub lookup runs only when Sub changes from the previous row. A Sub
                        // that returns later is looked up again and overwrites the same entry.
                        if (subject != sb)
                        {
                            SubCacheRec sbc = subCache.GetOrAdd(cmd, subject);
                            codeName[subject] = new CodeNameRec { Code = sbc.Code, Name = sbc.Name };
                            sb = subject;
                        }

                        if (!schoolNames.ContainsKey(school))
                            schoolNames.Add(school, TLookup.GetString(cmd, Lookup.Table_School, Lookup.Field_Name, school));

                        if (!courseCodes.ContainsKey(course))
                            courseCodes.Add(course, TLookup.GetString(cmd, Lookup.Table_Course, Lookup.Field_Code, course));

                        imported.Add(new PeriodGradeImp
                        {
                            Sub = subject,
                            Course = course,
                            School = school,
                            SubjCode = code,
                            SubjName = name,
                            Grade = grade,
                            Units = unit,
                            Remark = remark,
                            PreRem = preRem
                        });
                    }
                }

                List<PeriodGradeRec> grades = new List<PeriodGradeRec>();

                using (ValtaRia.PooledReaderCommand r = new ValtaRia.PooledReaderCommand(Connection, out MySqlDataReader rdr, out MySqlCommand cmd,
                    $"SELECT {Field_ClassGrade_Subject}.`{Field_Subject_Sub}`,{Table_ClassGrade}.`Course`,SUBSTRING({Field_Class_Period},3),`Subject`,`Grade1`,`Grade2`,`Grade3`,`Grade4`," +
                    $"`Remark1`,`Remark2`,`Remark3`,`Remark4`,`Grade`,`Remark`,`PreRem`,{Field_Form137_Units},f9.Type FROM `{Table_ClassGrade}` LEFT JOIN `{Table_Form137}` ON {Field_ClassGrade_Subject}.`{Field_Subject_Sub}` = {Table_ClassGrade}.`Sub` " +
                    $"LEFT JOIN `{Table_Class}` ON `{Table_Form137}`.`{Field_Form137_Class}` = {Table_Class}.`{Field_Id}` " +
                    $"INNER JOIN `{Table_Subject}` ON {Field_ClassGrade_Subject}.`{Field_Subject_Id}` = `{Table_Form137}`.`{Field_Form137_Subject}` " +
                    $"LEFT JOIN `{Table_Form9}` ON `{Table_Form9}`.Id = `{Table_Subject}`.`{Field_Form9Id}` " +
                    $"LEFT JOIN `{Table_Period}` ON `{Table_Class}`.Period = `{Table_Period}`.`{Field_Id}` " +
                    $"WHERE {Field_ClassGrade_Subject}.`{Field_Level}` = @Level AND {Field_ClassGrade_Subject}.`{Field_Period}` = @Period {req.Cond}ORDER BY {Field_ClassGrade_Subject}.`{Field_Sequence}`,{Table_ClassGrade}.`Course`;",
                    ppe, plv, pco))
                {
                    uint sb = 0;
                    while (rdr.Read())
                    {
                        uint subject = rdr.GetUInt32(0);
                        ushort course = rdr.GetUInt16(1);
                        // The year is taken from the period value starting at its third character.
                        byte year = TConvert.ToByte(rdr[2]);
                        ushort subj = rdr.GetUInt16(3);
                        ushort grade1 = rdr.GetUInt16(4);
                        ushort grade2 = rdr.GetUInt16(5);
                        ushort grade3 = rdr.GetUInt16(6);
                        ushort grade4 = rdr.GetUInt16(7);
                        byte remark1 = rdr.GetByte(8);
                        byte remark2 = rdr.GetByte(9);
                        byte remark3 = rdr.GetByte(10);
                        byte remark4 = rdr.GetByte(11);
                        ushort grade = rdr.GetUInt16(12);
                        byte remark = rdr.GetByte(13);
                        byte preRem = rdr.GetByte(14);
                        ushort units = rdr.GetUInt16(15);
                        // Without a Form9 match the joined Type is NULL, which is stored as 0.
                        int f9t = rdr[16] == DBNull.Value ? 0 : rdr.GetInt32(16);

                        if (subject != sb)
                        {
                            SubCacheRec sbc = subCache.GetOrAdd(cmd, subject);
                            codeName[subject] = new CodeNameRec { Code = sbc.Code, Name = sbc.Name };
                            // `retained` collects every Sub that has class grades. It later
                            // decides which imported rows survive when an extra condition is
                            // given.
                            retained.Add(subject);
                            sb = subject;
                        }

                        if (!courseCodes.ContainsKey(course))
                            courseCodes.Add(course, TLookup.GetString(cmd, Lookup.Table_Course, Lookup.Field_Code, course));

                        if (!subjCodeName.ContainsKey(subj))
                        {
                            SubjectCacheRec s = subjCache.GetOrAdd(cmd, subj);
                            // A subject the cache cannot resolve gets no map entry and is tried
                            // again on its next row.
                            if (s != null)
                                subjCodeName.Add(subj, new CodeNameNoRec { Code = s.Code, Name = s.Name, No = s.OrderNo });
                        }

                        grades.Add(new PeriodGradeRec
                        {
                            Sub = subject,
                            Course = course,
                            Year = year,
                            Subject = subj,
                            Grade1 = grade1,
                            Grade2 = grade2,
                            Grade3 = grade3,
                            Grade4 = grade4,
                            Remark1 = remark1,
                            Remark2 = remark2,
                            Remark3 = remark3,
                            Remark4 = remark4,
                            Grade = grade,
                            Units = units,
                            Remark = remark,
                            PreRem = preRem,
                            Form9Type = (byte)f9t
                        });
                    }
                }

                // With an extra condition, imported rows are cut down to the Subs that also have
                // class grades (collected in `retained`).
                if (req.Cond.Length > 0)
                {
                    uint sb = 0;
                    // Walking backwards lets RemoveAt run without shifting rows not yet visited.
                    // `sb` remembers the last kept Sub so its following rows skip the set lookup.
                    // A removal resets it to 0.
                    for(int i = imported.Count-1; i > -1; i--)
                    {
                        uint x = imported[i].Sub;
                        if (x == sb || retained.Contains(x))
                            sb = x;
                        else
                        {
                            sb = 0;
                            imported.RemoveAt(i);
                        }
                    }
                }
                    
                ShowGradeCacheRec showDates = Grade.ShowGradeDates(req.Period, req.Level);

                return new
                {
                    codeName,
                    schoolCodes = schoolNames,
                    courseCodes,
                    subjCodeName,
                    imported,
                    grades,
                    showDates = showDates.Terms
                }.OkJson();
            }
            catch(Exception e)
            {
                return new ErrorResult(e);
            }
        }
        
        /// <summary>
        /// Returns the imported grades of one institution for a period, with sub and school name
        /// maps.
        /// </summary>
        public async System.Threading.Tasks.Task<IHttpActionResult> PostInstPeriodGrades()
        {
            try
            {
                RequestInstPeriodGrades req = await Request.RequestJson<RequestInstPeriodGrades>();

                MySqlParameter
                    ppe = TConnection.Parameter("@Period", MySqlDbType.UInt16, req.Period),
                    pin = TConnection.Parameter("@Inst", MySqlDbType.UInt16, req.Inst);
                    
                Dictionary<uint, CodeNameRec> codeNames = new Dictionary<uint, CodeNameRec>();
                Dictionary<ushort, string> schoolNames = new Dictionary<ushort, string>();
                
                List<PeriodInstGradeImp> imported = new List<PeriodInstGradeImp>();
                string cond = $"WHERE `ds`.`Inst` = {req.Inst} ";

                CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;
                using (ValtaRia.PooledReaderCommand r = new ValtaRia.PooledReaderCommand(Connection, out MySqlDataReader rdr, out MySqlCommand cmd,
                    $"SELECT `Sub`,`Course`,`Subject`,`Code`,`Name`,`School`,`Schedule`,`IsImported`,`Units`,`Remark`,`RemarkWhat`,(SELECT `Type` FROM `{Table_Form9}` WHERE `Id` = " +
                    $"(SELECT `{Field_Form9Id}` FROM `{Table_Subject}` WHERE `{Table_Subject}`.`Id`=`ds`.`Subject`)) AS `Form9Type` FROM `ds` {cond}AS dsc;",
                    ppe, pin))
                {
                    uint sb_id = 0;
                    while (rdr.Read())
                    {
                        uint sub = rdr.GetUInt32(0);
                        ushort course = rdr.GetUInt16(1);
                        ushort subj = rdr.GetUInt16(2);
                        string code = rdr.GetString(3);
                        string name = rdr.GetString(4);
                        ushort school = rdr.GetUInt16(5);
                        string schedule = rdr.GetString(6);
                        byte isImport = rdr.GetByte(7);
                        ushort unit = rdr.GetUInt16(8);
                        byte remark = rdr.GetByte(9);
                        byte remarkWhat = rdr.GetByte(10);

                        // As above, the sub lookup runs only when Sub differs from the previous
                        // row.
                        if (sub != sb_id)
                        {
                            SubCacheRec sbc = subCache.GetOrAdd(cmd, sub);
                            codeNames[sub] = new CodeNameRec { Code = sbc.Code, Name = sbc.Name };
                            sb_id = sub;
                        }
                        
                        if (!schoolNames.ContainsKey(school))
                            schoolNames.Add(school, TLookup.GetString(cmd, Lookup.Table_School, Lookup.Field_Name, school));

                        
                        imported.Add(new PeriodInstGradeImp
                        {
                            Sub = sub,
                            Course = course,
                            Subject = subj,
                            SubjCode = code,
                            SubjName = name,
                            School = school,
                            Schedule = schedule,
                            IsImported = isImport,
                            Units = unit,
                            Remark = remark,
                            RemarkWhat = remarkWhat
                        });
                    }
                }

                return new
                {
                    codeNames,
                    schoolCodes = schoolNames,
                    imported
                            
                }.OkJson();
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
    }
}
