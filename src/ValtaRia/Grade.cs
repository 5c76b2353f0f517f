/*
 * Static helpers for grade records in MySQL: finding a subject's results in the next period,
 * approving grade-input requests, averaging term grades, reading mastery and evaluation schedules,
 * and formatting or converting encoded grades. A grade is a ushort in hundredths. The values 65001
 * and 65002 are sentinels, and values from 20000 up encode a letter grade by index; GradeStr,
 * GradeNum, GradeSystem and GradeConvert all read this same encoding. Several readers take a
 * caller's MySqlCommand and replace its command text, so its earlier text is gone after the call.
 * Lookup rows and computed records are cached in TLookup.ObjectCache or the Lookup caches, keyed
 * by an object index and an id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using MessagePack;

using TWebApi;
using static ValtaRia.TString;
using MySqlConnector;
using ValtaRia;

namespace ValtaRia
{
    public static partial class Grade
    {
        /// <summary>
        /// Returns the pk of the first allowed period that starts after period, searching only
        /// periods whose type is in the same group as period's term. It also returns how many of
        /// this subject's enrollments in that next period match the passed-remark filter with a
        /// remark code above 3 and other than 6. The result is (0, 0) when no later period exists.
        /// The count becomes -1 when that next period has a class for the subject with a nonzero
        /// parent class.
        /// </summary>
        public static (ushort, int) FailedSubjCount(TConnection conn, uint sub, ushort period)
        {
            // strTerms is a SQL fragment added to the next-period query so the search stays inside
            // one group of type codes.
            string strTerms = string.Empty;
            // Both period values are read in one ExecFunc. NStart orders periods in time and
            // becomes the exclusive lower bound below, and Term picks the group.
            var (period_nstart, term) = conn.ExecFunc(c => ((int)TLookup.GetInt(c, Lookup.Table_Period, Lookup.Field_NStart, period),
                TLookup.GetByte(c, Lookup.Table_Period, Lookup.Field_Term, period)));
            // Semester, trimester and four-term periods each match every type code of their group,
            // so a first-semester period can be followed by a second-semester one; any other term
            // matches only its own code.
            switch ((PeriodTerm)term)
            {
                case PeriodTerm.FirstSem:
                case PeriodTerm.SecondSem:
                    strTerms = string.Format(" and `type` IN ({0}, {1})", (byte)1, (byte)2);
                    break;
                case PeriodTerm.FirstTrim:
                case PeriodTerm.SecondTrim:
                case PeriodTerm.ThirdTrim:
                    strTerms = string.Format(" and `type` IN ({0}, {1}, {2})", (byte)5, (byte)6, (byte)7);
                    break;
                case PeriodTerm.FirstTerm:
                case PeriodTerm.SecondTerm:
                case PeriodTerm.ThirdTerm:
                case PeriodTerm.FourthTerm:
                    strTerms = string.Format(" and `type` IN ({0}, {1}, {2}, {3})", (byte)8, (byte)9, (byte)10, (byte)11);
                    break;
                default:
                    // For example, term 3 yields " and `type` IN (3)".
                    strTerms = string.Format(" and `type` IN ({0})", term);
                    break;
            }
            return conn.ExecFunc<(ushort, int)>(c =>
            {
                // The query keeps rows with a nonzero pk, an NStart greater than the current one,
                // the allowed status and the group filter. Ordering by NStart with limit 1 picks
                // the earliest, e.g. with NStart values 10, 20 and 30 and a current NStart of 10,
                // the period at 20.
                var periodAfter = conn.ExecScalar(
                    "select pk from " + Lookup.Table_Period + " where " + Lookup.Field_pk + " <> 0 and " + Lookup.Field_NStart + " > @start and " + Lookup.Field_Status + Lookup.AllowedFlag +
                    strTerms + " order by " + Lookup.Field_NStart + " limit 1"
                    , TConnection.Parameter("start", MySqlDbType.Int32, period_nstart));
                // With no later period both parts are zero and the enrollment count is not run.
                if (periodAfter == null) return (0, 0);
                // The pk is kept as ushort to match the UInt16 parameter bound to the period
                // column below.
                var result = Convert.ToUInt16(periodAfter);
                // subRow and perRow are shared by both queries that follow.
                var subRow = TConnection.Parameter("sub", MySqlDbType.UInt32, sub);
                var perRow = TConnection.Parameter("per", MySqlDbType.UInt16, result);
                // PassedGradeRemarks is pasted straight after the period condition, so it must be
                // a fragment that continues the where clause; the remark-code bounds are appended
                // after it.
                string where = Program.PassedGradeRemarks + string.Format(" and `" + Lookup.Field_GradeRemCode +
                    "` > {0} and `" + Lookup.Field_GradeRemCode + "` <> {1}", (byte)3, (byte)6);
                int count = ValtaRia.TConvert.ToInt(conn.ExecScalar(
                    "select count(*) from " + Lookup.Table_Enroll +
                    " where " + Lookup.Field_Subject + "=@sub and " + Lookup.Field_Period + "=@per" + where, subRow, perRow));
                // The parent-class check runs only when some enrollment matched, so a zero count
                // is never turned into -1.
                if (count > 0)
                {
                    var subsParent = conn.ExecScalar(
                        "select pk from " + Lookup.Table_Class + " where " + Lookup.Field_Subject + "=@sub and " +
                        Lookup.Field_Period + "=@per and " + Lookup.Field_ParentClass + " <> 0"
                        , subRow, perRow);
                    // Any class row for this subject and period with a nonzero parent replaces the
                    // count with -1, however large it was.
                    if (subsParent != null)
                        count = -1;
                }
                return (result, count);
            });
        }

        /// <summary>
        /// Reads one school row. The name and school id come from the row itself, while the
        /// district, division and region byte ids are each resolved to a name by a separate lookup
        /// into their own table.
        /// </summary>
        public static SchoolRec GetSchool(MySqlCommand cm, uint school)
        {
            var row = TLookup.GetTableRow(cm, Lookup.Table_School, school);
            byte bDistrict = row.GetByte(Lookup.Field_DeDistrict),
                bDivision = row.GetByte(Lookup.Field_DeDivision),
                bRegion = row.GetByte(Lookup.Field_DeRegion);
            var rec = new SchoolRec
            {
                Name = row.GetString(Lookup.Field_Name),
                SchoolId = row.GetUInt(Lookup.Field_SchoolId),
                District = TLookup.GetString(cm, Lookup.Table_DeDistrict, Lookup.Field_Name, bDistrict),
                Division = TLookup.GetString(cm, Lookup.Table_DeDivision, Lookup.Field_Name, bDivision),
                Region = TLookup.GetString(cm, Lookup.Table_DeRegion, Lookup.Field_Name, bRegion)
            };
            return rec;
        }

        /// <summary>
        /// Writes locked into the class's LkGrade column and then deletes the class from
        /// ClassCache, so later reads through the cache do not return the old lock value.
        /// </summary>
        public static void LockUnlockClass(MySqlCommand cm, uint classId, byte locked)
        {
            TConnection.NewNonQuery(cm, "update " + Lookup.Table_Class + " set " + Lookup.Field_LkGrade + "=@lk_grade where " + Lookup.Field_pk + " = @pk",
                TConnection.Parameter("lk_grade", MySqlDbType.Byte, locked),
                TConnection.Parameter("pk", MySqlDbType.UInt32, classId));
            Lookup.ClassCache.Delete(classId, true);
        }

        /// <summary>
        /// Records a decision on an authorization request: the row gets the new status, a cleared
        /// BlockApp and the user. Only status 1 goes on to write grades, by one of three paths: a
        /// class-row update when column 6 is 1, an enrollment update when column 5 is 0, or
        /// Program.SaveTermGrades otherwise. Nothing is written when no row has the id.
        /// </summary>
        public static void AuthorizeInputGrade(TConnection conn, uint id, byte status, ushort user)
        {
            var par = TConnection.Parameter("id", MySqlDbType.UInt32, id);
            var status_arg = TConnection.Parameter("status", MySqlDbType.UByte, status);
            var user_arg = TConnection.Parameter("user", MySqlDbType.UInt16, user);
            // today is taken once, as a date integer, and is only passed on to SaveTermGrades.
            int today = TConvert.ToDateInt(DateTime.Now);
            using (new PooledReaderCommand(conn, out MySqlDataReader rde, out MySqlCommand comm, "select " + Lookup.Field_Subject + ',' +
                    Lookup.Field_School + ',' + Lookup.Field_Enroll + ',' + Lookup.Field_Teacher + ',' + Lookup.Field_TeacherSecond + ',' +
                    Lookup.Field_TeacherCorres + ',' + Lookup.Field_Number + ',' + Lookup.Field_Reg_1 + ',' + Lookup.Field_MP1 + ',' + Lookup.Field_MP2 + ',' +
                    Lookup.Field_MP3 + ',' + Lookup.Field_MP4 + ',' + Lookup.Field_TermType + ',' + Lookup.Field_Form9 + ',' +
                    Lookup.Field_InpType + ',' + Lookup.Field_InpTypeSecond + ',' + Lookup.Field_InpType2 + ',' + Lookup.Field_Period + " from " + Lookup.Table_AuthorizeGrading +
                    " where " + Lookup.Field_pk + "=@id", par))
            {
                if (rde.Read())
                {
                    // Locals are filled by column position in the select list, each with the
                    // reader type chosen for it, so each holds the value at its index whatever its
                    // name.
                    uint classId = rde.GetUInt32(0),
                        mp3 = rde.GetUInt32(3),
                        reg = rde.GetUInt32(4),
                        mp4 = rde.GetUInt32(5);
                    byte gradeKind = rde.GetByte(6),
                        termType = rde.GetByte(14),
                        form9 = rde.GetByte(15),
                        mp2 = rde.GetByte(16);
                    ushort number = rde.GetUInt16(1),
                        school = rde.GetUInt16(2),
                        inptype = rde.GetUInt16(7),
                        inptypesec = rde.GetUInt16(8),
                        inptype2 = rde.GetUInt16(9),
                        teacher = rde.GetUInt16(10),
                        teacherSec = rde.GetUInt16(11),
                        teacherCor = rde.GetUInt16(12),
                        mp1 = rde.GetUInt16(13),
                        period = rde.GetUInt16(17);
                    // Loads classId into SubCache before the updates; the returned entry is not
                    // used here.
                    Lookup.SubCache.GetOrAdd(comm, classId); // prime cache
                    // The status is written before the status check, so a request that is not
                    // approved is still recorded before the early return.
                    TConnection.NewNonQuery(comm, "update " + Lookup.Table_AuthorizeGrading +
                        " set " + Lookup.Field_Status + "=@status, " + Lookup.Field_BlockApp + "=0, " + Lookup.Field_UserDate + "=@user where " + Lookup.Field_pk + "=@id",
                        status_arg, user_arg, par);
                    if (status != 1) return;
                    // firstMP is true when mp3 is 0. Only in that case does the class update also
                    // set the locked field, to 1.
                    bool firstMP = mp3 == 0;
                    // These parameters are built once and shared by the branches below; each
                    // statement binds only the names its text refers to.
                    var mp1_par = TConnection.Parameter("subj", MySqlDbType.UInt32, classId);
                    var mp1_par_school = TConnection.Parameter("mp1_par_school", MySqlDbType.UInt16, school);
                    var mp1_par_enroll = TConnection.Parameter("enroll", MySqlDbType.UInt24, mp4);
                    var mp1_par_mp1 = TConnection.Parameter("mp1_par", MySqlDbType.UInt16, mp3);
                    // In this path the class row that gets updated is the one whose pk is read
                    // from the Teacher column of class classId, not classId itself.
                    if (gradeKind == 1)
                    {
                        uint teach = TConvert.ToUInt(TConnection.NewScalar(comm, "select " + Lookup.Field_Teacher + " from " + Lookup.Table_Class +
                            " where " + Lookup.Field_pk + "=@subj", mp1_par, mp1_par_school, mp1_par_mp1));
                        // When firstMP is false the update text has no @lk placeholder, and the lk
                        // parameter passed with it is not referenced.
                        string upd = firstMP ? ',' + Lookup.Field_Locked + "=@lk" : string.Empty;
                        TConnection.NewNonQuery(comm, "update " + Lookup.Table_Class + " set " + Lookup.Field_GradeRem + "=@enroll" + upd + " where " + Lookup.Field_pk + "=@pk",
                            TConnection.Parameter("pk", MySqlDbType.UInt32, teach), mp1_par_enroll, TConnection.Parameter("lk", MySqlDbType.UByte, 1));
                        return;
                    }
                    // When mp4 is 0, number is written as GradeRem on every enrollment of classId
                    // in this period and school, and nothing else runs.
                    if (mp4 == 0)
                    {
                        TConnection.NewNonQuery(comm, "update " + Lookup.Table_Enroll + " set " + Lookup.Field_GradeRem + "=@rem where " + Lookup.Field_Subject + "=@subj and " +
                            Lookup.Field_Period + "=@per and " + Lookup.Field_School + "=@mp1_par_school",
                            TConnection.Parameter("rem", MySqlDbType.UInt16, number), TConnection.Parameter("per", MySqlDbType.UInt16, period), mp1_par, mp1_par_school);
                        return;
                    }
                    // In the remaining case every value read from the request, with 0 as the fifth
                    // argument and today, goes to SaveTermGrades.
                    Program.SaveTermGrades(comm, classId, school, number, 0, mp3, mp4, reg, inptype, inptypesec,
                        inptype2, teacher, teacherSec, teacherCor, termType, form9, mp1, mp2, today, period);
                }
            }
        }

        /// <summary>
        /// Averages up to four grade slots. Each slot's total/count, rounded to a whole hundred, is
        /// written to pars[j].Value, and the nonzero slot averages are averaged again with the same
        /// rounding. All three arrays need at least four elements. Example: totals 17550 and 16000
        /// over counts 2 and 2 give 8775 → 8800 and 8000, then (8800 + 8000) / 2 = 8400.
        /// </summary>
        public static ushort ComputeAverage(MySqlParameter[] pars, int[] total, int[] count)
        {
            ushort result = 0,
                n = 0;
            for (int j = 0; j < 4; j++)
            {
                // A slot with a zero count yields 0. Otherwise rounding is away from zero at the
                // hundreds: 8750 → 87.5 → 88 → 8800.
                ushort val = (count[j] == 0) ? (ushort)0 :
                    (ushort)(Math.Round(((double)total[j] / (double)count[j]) / 100, 0, MidpointRounding.AwayFromZero) * 100);
                // Zero slots stay out of n, so empty slots do not pull the average down; a slot
                // whose average rounds to 0 is left out as well.
                if (val != 0)
                {
                    result += val;
                    n++;
                }
                pars[j].Value = val;
            }
            // When every slot is zero the result is 0, which avoids dividing by zero.
            return (n != 0) ? (ushort)(Math.Round((double)result / (double)n / 100, 0, MidpointRounding.AwayFromZero) * 100) : (ushort)0;
        }

        /// <summary>
        /// Builds a comma-separated list of the pk values of classes whose parent class is
        /// parentSubject, e.g. "12,15", or an empty string when there are none. The command text
        /// and parameters of cm are replaced.
        /// </summary>
        public static string GetSubjectChildren(MySqlCommand cm, ushort parentSubject)
        {
            string result = string.Empty;
            cm.CommandText = "select " + Lookup.Field_pk + " from " + Lookup.Table_Class +
                " where " + Lookup.Field_ParentClass + "=@parent";
            cm.Parameters.Clear();
            cm.Parameters.Add(TConnection.Parameter("parent", MySqlDbType.UInt16, parentSubject));
            using (MySqlDataReader rdr = cm.ExecuteReader())
            {
                // Each id gets a leading comma, and Substring(1) below drops the first one.
                while (rdr.Read())
                    result += ',' + rdr.GetUInt16(0).ToString();
            }
            return result.Length == 0 ? "" : result.Substring(1);
        }

        /// <summary>
        /// MessagePack record for one mastery band; keys 0 and 1 fix the serialized field order.
        /// </summary>
        [MessagePackObject]
        public class MasteryLevelRec
        {
            [Key(0)] public byte PctFrom;
            [Key(1)] public byte Level;
        }
        /// <summary>
        /// Returns the bands stored for the form9 value level, ordered by PctFrom descending so the
        /// highest threshold comes first; the list is empty when none match.
        /// </summary>
        public static List<MasteryLevelRec> GetMasteryLevel(MySqlCommand cm, uint level)
        {
            var list = new List<MasteryLevelRec>();
            cm.CommandText = "select " + Lookup.Field_PctFrom + ',' + Lookup.Field_Level + " from " + Lookup.Table_MasteryLevel +
                " where " + Lookup.Field_Form9 + "=@form9 order by " + Lookup.Field_PctFrom + " desc";
            cm.Parameters.Clear();
            cm.Parameters.Add(TConnection.Parameter("form9", MySqlDbType.UByte, level));
            using (MySqlDataReader rdr = cm.ExecuteReader())
            {
                while (rdr.Read())
                {
                    list.Add(new MasteryLevelRec
                    {
                        PctFrom = rdr.GetByte(0),
                        Level = rdr.GetByte(1)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// MessagePack record for one row of the evaluation level table joined with one of its
        /// period rows.
        /// </summary>
        [MessagePackObject]
        public class InstEvalSchedRec
        {
            [Key(0)] public byte Level;
            [Key(1)] public ushort Course;
            /// <summary>
            /// Start and End are read as Int32 from DateBegin and DateEnd.
            /// </summary>
            [Key(2)] public int Start;
            [Key(3)] public int End;
            [Key(4)] public ushort Period;
            [Key(5)] public ushort Exam;
            [Key(6)] public byte Required;
        }

        /// <summary>
        /// Returns one record per evaluation period row joined to its level row on lvl.pk =
        /// pd.Parent, so a level with no period rows adds nothing. Only the command text of cm is
        /// set.
        /// </summary>
        public static List<InstEvalSchedRec> GetInstEvalSched(MySqlCommand cm)
        {
            var list = new List<InstEvalSchedRec>();
            cm.CommandText = "select lvl.Level,lvl.Course,lvl.DateBegin,lvl.DateEnd,pd.Period,pd.Exam,pd.Value from " +
                Lookup.Table_InstEvalLevel + " as lvl join " + Lookup.Table_InstEvalPeriod +
                " as pd on lvl.pk=pd.Parent";
            using (MySqlDataReader rdr = cm.ExecuteReader())
            {
                while (rdr.Read())
                {
                    list.Add(new InstEvalSchedRec
                    {
                        Level = rdr.GetByte(0),
                        Course = rdr.GetUInt16(1),
                        Start = rdr.GetInt32(2),
                        End = rdr.GetInt32(3),
                        Period = rdr.GetUInt16(4),
                        Exam = rdr.GetUInt16(5),
                        Required = rdr.GetByte(6)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Splits the students who took this period's evaluation exam for sub into completed and
        /// incomplete lists of subjects. Each student's correct count is compared with the exam's
        /// question count times the required fraction. Both out lists are null when no schedule row
        /// applies or its Required value is 0.
        /// </summary>
        public static void InstEvalTaken(uint sub, ushort period, byte level, ushort course, out List<ushort> listCompleted, out List<ushort> listIncomplete)
        {
            // The whole schedule is cached as a single entry with Id 1 and is loaded by
            // GetInstEvalSched on first use.
            var dt = TLookup.ObjectCache.GetOrAddX<List<InstEvalSchedRec>>(new LookupObject
            {
                Id = 1,
                ObjectIndex = Lookup.Object_InstEvalSched
            }, (cm, li) =>
            {
                return GetInstEvalSched(cm);
            });
            ushort exam = 0;
            double required = 0;
            // The first row that matches either level or course and has this period wins; the
            // break ignores any later match.
            foreach (InstEvalSchedRec rec in dt)
            {
                if (rec.Level == level || rec.Course == course)
                {
                    if (rec.Period == period)
                    {
                        exam = rec.Exam;
                        // Required is a percentage, e.g. 75 → 0.75.
                        required = rec.Required / 100.0;
                        break;
                    }
                }
            }
            if (exam == 0 || required == 0)
            {
                listCompleted = listIncomplete = null;
                return;
            }
            // The question count is cached per exam id. It counts multiple-choice questions whose
            // pk appears in the deck column of the teacher-question rows whose Parent is that
            // exam.
            int totQuest = TLookup.ObjectCache.GetOrAddX<int>(new LookupObject
            {
                Id = exam,
                ObjectIndex = Lookup.Object_ExamDet
            }, (cm, li) =>
            {
                return Convert.ToInt32(TConnection.NewScalar(cm, "select count(*) from " + Lookup.Table_MultiChoiceQuestion +
                    " where " + Lookup.Field_pk + " in (select " + Lookup.Field_deck + " from " + Lookup.Table_TeacherQuestion +
                    " where " + Lookup.Field_Parent + "=@par)",
                    TConnection.Parameter("par", MySqlDbType.UInt32, li.Id)
                ));
            });
            var crsRules = Lookup.ClassCache;
            listCompleted = new List<ushort>();
            listIncomplete = new List<ushort>();
            // Reads the students' exam rows for this exam, subject and period whose Form2 is
            // nonzero, on TApp.Conn rather than on a connection passed in.
            using (new PooledReaderCommand(TApp.Conn, out MySqlDataReader rdr, out MySqlCommand cmd, "select " + Lookup.Field_pk + ',' +
                    Lookup.Field_Enroll + " from " + Lookup.Table_ExamStd + " where " + Lookup.Field_Parent + "=@examid and " +
                    Lookup.Field_Form1 + "=@subj and " + Lookup.Field_Form5 + "=@period and " + Lookup.Field_Form2 + "<>0",
                TConnection.Parameter("subj", MySqlDbType.UInt32, sub),
                TConnection.Parameter("period", MySqlDbType.UInt16, period),
                TConnection.Parameter("examid", MySqlDbType.UByte, exam)
                ))
            {
                while (rdr.Read())
                {
                    var stdExam = rdr.GetUInt32(0);
                    // The correct count is cached per student exam id. An answer counts when the
                    // option whose pk equals the low 16 bits of Ans (Ans & 65535) has OptImg equal
                    // to 65535.
                    int cntCorrect = TLookup.ObjectCache.GetOrAdd<int>(cmd, new LookupObject
                    {
                        Id = stdExam,
                        ObjectIndex = Lookup.Object_ExamAnsDet
                    }, (cm, li) =>
                    {
                        return Convert.ToInt32(TConnection.NewScalar(cm, "select count(*) from " + Lookup.Table_ExamAnsDet + " as examstd join " + Lookup.Table_OptCode +
                            " as opt on opt.pk=examstd." + Lookup.Field_Ans + "&65535 where examstd." + Lookup.Field_Parent + "=@pk and opt.`" + Lookup.Field_OptImg + "`=65535",
                            TConnection.Parameter("pk", MySqlDbType.UInt32, li.Id)
                        ));
                    });
                    // Example: 40 questions with a required value of 0.75 need at least 30 correct
                    // answers; with 29, the subject goes to listIncomplete.
                    if (cntCorrect >= (totQuest * required))
                    {
                        // The listed value is the Subject of the ClassCache record found under the
                        // row's Enroll column. The lists are not deduplicated, so a subject can
                        // appear more than once.
                        var rule = crsRules.GetOrAdd(cmd, rdr.GetUInt32(1));
                        listCompleted.Add(rule.Subject);
                    }
                    else
                    {
                        var rule = crsRules.GetOrAdd(cmd, rdr.GetUInt32(1));
                        listIncomplete.Add(rule.Subject);
                    }
                }
            }
        }
        /// <summary>
        /// Deletes each authorization row whose pk is in dupIds, using one pooled command and one
        /// parameter object whose Value changes per id; an empty list opens no command.
        /// </summary>
        public static void DeleteDuplicateIds(TConnection conn, List<uint> dupIds)
        {
            if (dupIds.Count > 0)
            {
                var id = TConnection.Parameter("id", MySqlDbType.UInt32, 0);
                string strCmd = "delete from " + Lookup.Table_AuthorizeGrading + " where " + Lookup.Field_pk + "=@id";
                using (new PooledCommand(conn, out MySqlCommand cmd))
                {
                    foreach (var dupId in dupIds)
                    {
                        id.Value = dupId;
                        TConnection.NewNonQuery(cmd, strCmd, id);
                    }
                }
            }
        }
        /// <summary>
        /// Caches the show-grade record per period and level under Id period * 65535 + level, e.g.
        /// period 3 and level 2 → 196607; GetShowGrade builds the record on first use.
        /// </summary>
        public static ShowGradeCacheRec ShowGradeDates(ushort period, byte level)
        {
            return TLookup.ObjectCache.GetOrAddX<ShowGradeCacheRec>(new LookupObject
            {
                Id = (uint)(period * 65535 + level),
                ObjectIndex = Lookup.Object_ShowGrades
            }, (cm, li) =>
            {
                return GetShowGrade(cm, period, level);
            });
        }
        /// <summary>
        /// Reads each term row of period for level into parallel lists: Terms gets the term name
        /// looked up through cm, and Dates gets date_grade at the same index. FinalGradeIndex is
        /// the index of the last row whose y.term is 0, or -1 if there is none. The reader runs on
        /// TApp.Conn while cm serves the name lookups.
        /// </summary>
        public static ShowGradeCacheRec GetShowGrade(MySqlCommand cm, ushort period, byte level)
        {
            var dates = new List<int>();
            var terms = new List<string>();
            int iFinalGrade = -1;
            using (new PooledReader(TApp.Conn, out MySqlDataReader rdr, "select y.term,i.term,i.date_grade from " + Lookup.Table_ShowIndivGrad +
                " as i join " + Lookup.Table_GrTerm + " as y on i.term=y.pk where y." + Lookup.Field_Period + "=@period and i.level=@level"
                , TConnection.Parameter("period", MySqlDbType.UInt16, period),
                TConnection.Parameter("level", MySqlDbType.UByte, level)))
            {
                while (rdr.Read())
                {
                    // dates.Count is read before the Add below, so it is the index this row is
                    // about to get.
                    if (rdr.GetByte(0) == 0)
                        iFinalGrade = dates.Count;
                    byte gterm = rdr.GetByte(1);
                    terms.Add(TLookup.GetString(cm, Lookup.Table_GrTerm, Lookup.Field_Name, gterm));
                    dates.Add(rdr.GetInt32(2));
                }
            }
            return new ShowGradeCacheRec
            {
                Dates = dates,
                Terms = terms,
                FinalGradeIndex = iFinalGrade
            };
        }
        /// <summary>
        /// Compares the two codes with ordinal, case-sensitive string equality; two nulls count as
        /// equal.
        /// </summary>
        public static bool GradeCodeEqual(string tcGrade, string tcOldCode, bool tlInternal)
        {
            return (tcGrade == tcOldCode);
        }

        /// <summary>
        /// Remark codes indexed by the GradeRemark value; index 0 is the empty code shown when
        /// there is no remark.
        /// </summary>
        public static readonly string[] GradeRemCode = new string[] {
            "", "NONE", "100", "D1", "D2", "D3", "D4", "D5", "D6", "D7", "D8", "D9", "P1", "P2", "P3", "P4", "P5", "P6", 
            "HC", "PR", "PF", "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "FMRX", "RX1", "IX0", "IX1", "BLNK", "AU"
        };

        /// <summary>
        /// Formats an encoded grade as text. A nonzero preRem puts its code and a line break first,
        /// a nonempty custom replaces the grade, and 0 shows the remark code. For letters, 20300 →
        /// 203 - 200 = 3 → LetterGrade[3]. Other grades are in hundredths: from 1000 up a whole
        /// value drops the decimal (8500 → "85") and 8550 gives "85.5"; below 1000 one decimal is
        /// always shown (900 → "9.0").
        /// </summary>
        public static string GradeStr(ushort grade, GradeRemark remark = GradeRemark.None, GradeRemark preRem = GradeRemark.None, string custom = "")
        {
            string cust = ((byte)preRem == 0) ? string.Empty : GradeRemCode[(byte)preRem] + "\r\n";
            if (custom.Length != 0)
                return cust + custom;

            if (grade == 0)
                return cust + GradeRemCode[(byte)remark];

            // 65001 and 65002 are sentinels shown as the Failed and Dropped remark codes.
            if (grade == 65001)
                return cust + GradeRemCode[(int)GradeRemark.Failed];

            if (grade == 65002)
                return cust + GradeRemCode[(int)GradeRemark.Dropped];

            return grade >= 20000 ?
                cust + LetterGrade[(grade / 100) - 200] :
                grade >= 1000 ?
                cust + (grade / 100.0).ToString((grade % 100) == 0 ? "0" : "0.0") :
                cust + (grade / 100.0).ToString("0.0");
        }
        /// <summary>
        /// Numeric counterpart of GradeStr. A custom text, 0 and both sentinels give 0. Letter
        /// grades read LetterNum at the same index GradeStr uses for LetterGrade, and other grades
        /// are divided by 100 (8550 → 85.5). remark and preRem do not change the result.
        /// </summary>
        public static double GradeNum(ushort grade, GradeRemark remark = GradeRemark.None, GradeRemark preRem = GradeRemark.None, string custom = "")
        {
            if (custom.Length != 0)
                return 0;

            if (grade == 0)
                return 0;

            if (grade == 65001)
                return 0;

            if (grade == 65002)
                return 0;

            return grade >= 20000 ?
                LetterNum[(grade / 100) - 200] :
                grade / 100.0;
        }
        /// <summary>
        /// Units are formatted by TrimZero according to Program.DecimalUnits; enclose wraps the
        /// text in parentheses, e.g. "(3)".
        /// </summary>
        public static string TrimUnits(double units, bool enclose = false)
        {
            if(!enclose)
                return TrimZero(units, Program.DecimalUnits, false);
            return '(' + TrimZero(units, Program.DecimalUnits, false) + ')';
        }
        /// <summary>
        /// Numeric form of TrimUnits: enclosed units count as 0.
        /// </summary>
        public static double TrimUnitsNum(double units, bool enclose = false)
        {
            return enclose ? 0 : units;
        }
        /// <summary>
        /// Produces grade and unit texts, with units given in hundredths (300 → 3). The first
        /// branch serves a positive grade or an unset preRem; otherwise a custom text or the remark
        /// code is shown. Passing remarks show the units (empty when 0), and Failed shows zero or
        /// the units depending on Program.ZeroFailedUnits.
        /// </summary>
        public static void GradeUnits(ushort grade, ushort units, GradeRemark remark, GradeRemark preRem, string custom, bool enclose, out string cGrade, out string cUnits)
        {
            if(grade > 0 || (int)preRem == 0)
            {
                // custom is not passed on, so in this branch it never replaces the grade text.
                cGrade = GradeStr(grade, remark, preRem);
                if (Program.GradeRemarkPassed[(int)remark])
                    cUnits = units == 0 ? string.Empty : TrimUnits(units / 100.0, enclose);
                else if (remark == GradeRemark.Failed)
                    cUnits = Program.ZeroFailedUnits ? (Program.DecimalUnits ? "0.0" : "0") : TrimUnits(units / 100.0, enclose);
                else
                    cUnits = Program.DecimalUnits ? "0.0" : "0";
            }
            else
            {
                // With grade 0 and a preRem set, a custom text wins and its units are shown as
                // "(0)".
                if(custom.Length != 0)
                {
                    cGrade = custom;
                    cUnits = "(0)";
                    return;
                }
                // In this branch the remark code is shown and preRem is not.
                cGrade = GradeRemCode[(int)remark];
                if (Program.GradeRemarkPassed[(int)remark])
                    cUnits = units == 0 ? string.Empty : TrimUnits(units / 100.0, enclose);
                else if (remark == GradeRemark.Failed)
                    cUnits = Program.ZeroFailedUnits ? (Program.DecimalUnits ? "0.0" : "0") : TrimUnits(units / 100.0, enclose);
                else
                    cUnits = (cGrade.Length == 0) ? "" : "(0)";
            }
        }
        /// <summary>
        /// Numeric mirror of GradeUnits with the same branches. An enclosed unit value becomes 0,
        /// texts such as "(0)" become 0, and a custom text gives a grade of 0.
        /// </summary>
        public static void GradeUnitsNum(ushort grade, ushort units, GradeRemark remark, GradeRemark preRem, string custom, bool enclose, out double nGrade, out double nUnits)
        {
            if (grade > 0 || (int)preRem == 0)
            {
                nGrade = GradeNum(grade, remark, preRem);
                if (Program.GradeRemarkPassed[(int)remark])     // Whether a grade remark is defined as passing the course
                    nUnits = (units == 0) ? 0 : enclose ? 0 : units / 100.0;
                else if (remark == GradeRemark.Failed)
                    nUnits = Program.ZeroFailedUnits ? 0 : enclose ? 0 : units / 100.0;
                else
                    nUnits = 0;
            }
            else
            {
                if (custom.Length != 0)
                {
                    nGrade = 0;
                    nUnits = 0;
                    return;
                }
                nGrade = 0;
                if (Program.GradeRemarkPassed[(int)remark])
                    nUnits = (units == 0) ? 0 : enclose ? 0 : units / 100.0;
                else if (remark == GradeRemark.Failed)
                    nUnits = Program.ZeroFailedUnits ? 0 : enclose ? 0 : units / 100.0;
                else
                    nUnits = 0;
            }
        }

        /// <summary>
        /// Grade text only: a positive grade goes through GradeStr, otherwise a nonempty custom is
        /// shown, otherwise the remark code.
        /// </summary>
        public static void GradeUnits(ushort grade, GradeRemark remark, GradeRemark preRem, string custom, bool enclose, out string cGrade)
        {
            if (grade > 0)
                cGrade = GradeStr(grade, remark, preRem);
            else if (custom.Length != 0)
                cGrade = custom;
            else
                cGrade = GradeRemCode[(int)remark];
        }

        /// <summary>
        /// Labels indexed by grading-system code; GetGradeConversion also uses its length as the
        /// number of codes.
        /// </summary>
        public static readonly string[] GrSysDesc = new string[] { "", "Nota/Grade", "Percentile", "Letra/Letter", "Other" };

        /// <summary>
        /// Classifies an encoded grade: 0 and the sentinels 65001 and 65002 give None, 20000 and up
        /// Letter, 1000 and up Percentile, and below that Numerical. For example 8500 → Percentile
        /// and 950 → Numerical.
        /// </summary>
        public static GradingSystem GradeSystem(ushort grade)
        {
            if (grade == 0)
                return GradingSystem.None;
            if (grade == 65001)
                return GradingSystem.None;
            if (grade == 65002)
                return GradingSystem.None;
            if (grade >= 20000)
                return GradingSystem.Letter;
            return (grade >= 1000) ? GradingSystem.Percentile : GradingSystem.Numerical;
        }

        /// <summary>
        /// Maps a grade through the conversion table from the most specific key to the least:
        /// school with form9, school in table 0, then no school in form9 and in table 0. When
        /// nothing matches and the detected system differs from grSys, it retries with the detected
        /// system; otherwise the grade comes back unchanged. A grade of 0 stays 0.
        /// </summary>
        public static ushort GradeConvert(GradeConversionRec conv, ushort school, byte form9, ushort grade, byte grSys, ushort period, bool noRoundOff)
        {
            if (grade == 0)
                return 0;
            // A grSys of 0 means the system is detected from the grade itself.
            if(grSys == 0)
                grSys = (byte)GradeSystem(grade);
            // Grades of system code 1 are brought to a whole hundred: 8575 → 8500 with noRoundOff
            // (floor), else 8600.
            if (grSys == 1)
                grade = (ushort)(noRoundOff ? (Math.Floor(grade / 100.0) * 100) :
                    Math.Round(grade / 100.0, 0, MidpointRounding.AwayFromZero) * 100);
            // key = grade * 100 + grSys, e.g. 8500 and 3 → 850003; school 12 adds 12 * 10000000 →
            // 120850003. GetGradeConversion stores keys in the same layout, with frgrade in the
            // school place, so rows with frgrade 0 answer the lookups without a school.
            uint key = (uint)(grade * 100 + grSys);
            ushort newgrade;
            if (school != 0)
            {
                if (conv.Conversion.TryGetValue(form9, out Dictionary<uint, ushort> dict3) && dict3.TryGetValue((uint)(school * 10000000 + key), out newgrade))
                    return newgrade;
                // conv.Conversion[0] is indexed directly; GetGradeConversion always creates that
                // entry.
                if(form9 != 0 && conv.Conversion[0].TryGetValue((uint)(school * 10000000 + key), out newgrade))
                    return newgrade;
            }
            if (conv.Conversion.TryGetValue(form9, out Dictionary<uint, ushort> dict2) && dict2.TryGetValue(key, out newgrade))
                return newgrade;
            if (form9 != 0 && conv.Conversion[0].TryGetValue(key, out newgrade))
                return newgrade;
            byte newSys = (byte)GradeSystem(grade);
            // The retry passes the detected system as grSys, so that system's keys and, for code
            // 1, its rounding apply.
            if (newSys != grSys)
                return GradeConvert(conv, school, form9, grade, newSys, period, noRoundOff);
            return grade;
        }

        /// <summary>
        /// Letter texts indexed by grade / 100 - 200; LetterNum has the same 18 positions and is
        /// read at the same index.
        /// </summary>
        public static readonly string[] LetterGrade = new string[] {
            "", "F", "D-", "D", "D+", "C-", "C", "C+", "B-", "B", "B+", "A-", "A", "A+", "NP", "HC", "D1", "100"
        };

        /// <summary>
        /// Read by GradeNum at the LetterGrade index, e.g. index 4 gives 3.5.
        /// </summary>
        public static readonly double[] LetterNum = new double[] {
            0, 0, 4, 0, 3.5, 3, 0, 2.5, 2, 0, 0, 1, 0, 0, 0, 0, 0, 0
        };

        /// <summary>
        /// Loads the conversion record per level and caches it. Conversion maps each from-system to
        /// its keyed target values, while ToSys and Internal are taken from rows whose frgrade is
        /// 0.
        /// </summary>
        public static GradeConversionRec GetGradeConversion(byte level)
        {
            return TLookup.ObjectCache.GetOrAddX<GradeConversionRec>(new LookupObject
            {
                Id = level,
                ObjectIndex = Lookup.Object_GradeConversion
            }, (cm, li) =>
            {
                byte toSys = 0;
                var dict = new Dictionary<byte, Dictionary<uint, ushort>>();
                // The loop makes sure Conversion[0] exists even when no rows are read, because
                // GradeConvert indexes entry 0 directly.
                for (uint j = 0; j < GrSysDesc.Length; j++)
                {
                    dict[0] = new Dictionary<uint, ushort>();
                    dict[0][j] = 0;
                }
                var pass = new List<ushort[]>();
                using (MySqlDataReader rdr = TConnection.NewReader(cm, " select frgrade, frsystem, tograde, tosystem, `pass`, tosys from " + Lookup.Table_GrConv + " where " + Lookup.Field_Level + "=@level", TConnection.Parameter("level", MySqlDbType.UByte, level)))
                {
                    while (rdr.Read())
                    {
                        ushort frGrade = rdr.GetUInt16(0);
                        byte frSys = rdr.GetByte(1);
                        ushort toGrade = rdr.GetUInt16(2);
                        byte toSys3 = rdr.GetByte(3);
                        // ToSys is set from the `pass` column of the first row with frgrade 0 and
                        // tograde above 0; later rows do not change it.
                        if (toSys == 0 && frGrade == 0 && toGrade > 0)
                            toSys = rdr.GetByte(4);
                        // Rows with frsystem 0 go into the entry 0 created above.
                        if (frSys != 0 && !dict.ContainsKey(frSys))
                            dict[frSys] = new Dictionary<uint, ushort>();
                        ushort val = rdr.GetUInt16(5);
                        // The key is frgrade * 10000000 + tograde * 100 + tosystem and the value
                        // is the tosys column; e.g. frgrade 0, tograde 8500 and tosystem 3 →
                        // 850003. With a duplicate key the last row wins.
                        dict[frSys][(uint)(frGrade * 10000000u + toGrade * 100u + toSys3)] = val;
                        // Rows with frgrade 0 are also kept in Internal as {tosystem, frsystem,
                        // tograde, tosys, pass}.
                        if (frGrade == 0)
                        {
                            byte pass2 = rdr.GetByte(4);
                            pass.Add(new ushort[5] { toSys3, frSys, toGrade, val, pass2 });
                        }
                    }
                }
                return new GradeConversionRec()
                {
                    ToSys = toSys,
                    Conversion = dict,
                    Internal = pass
                };
            });
        }
        /// <summary>
        /// Weighted average for data.Sub and data.Level over enrollments with `in` = 1, in two
        /// passes: external records with the deck join, then internal records. Each counted grade
        /// goes through GradeConvert and is multiplied by its weight. The result is sum / 100 /
        /// total weight rounded to four places, or 0 when nothing counted. Example: 8500 with
        /// weight 3 and 9000 with weight 2 → 43500 / 100 / 5 = 87.
        /// </summary>
        public static double GetWAvg(TConnection conn, RequestIndividualGrades data)
        {
            Program.LoadSetup(conn);
            Enroll.GetCrsYrCurr(conn, data.Sub, data.Period, out ushort course, out string year, out string name, out byte compYear, out ushort currYear, out string showCaption);
            bool lIgnoreCur = data.IgnoreCurr;
            var sub_arg = TConnection.Parameter("sub", MySqlDbType.UInt32, data.Sub);
            var level_arg = TConnection.Parameter("level", MySqlDbType.UByte, data.Level);
            var period_arg = TConnection.Parameter("period", MySqlDbType.UInt16, data.Period);
            Program.GetSchools(conn, sub_arg, level_arg);
            var ch = GetGradeConversion(data.Level);
            float sum = 0, cou = 0;
            // xtra begins the where clause, and both queries paste it after their joins so the
            // same filters apply to both passes; the period filter is added through AddCond with
            // data.Period != 0 as its condition.
            string xtra = "where `in`=1";
            AddCond(ref xtra, " and enroll.period=@period", data.Period != 0);
            Dictionary<uint, ushort> subjct;
            Dictionary<ushort, bool> currr;
            ConcurrentDictionary<ushort, List<ushort>> equiv;
            // Credited subjects, curriculum and equivalences are loaded once and shared by both
            // passes.
            using (var comm = new PooledCommand(conn, out MySqlCommand cm))
            {
                subjct = Enroll.GetSubjectCredited(cm, data.Sub);
                currr = Enroll.GetCurr(cm, currYear);
                equiv = Program.GetEquiv(cm);
                // NoRoundGrade of setup row 1 becomes noRoundOff for GradeConvert, choosing floor
                // over rounding for system 1 grades.
                var decimalOL = TLookup.GetBoolean(cm, Lookup.Table_Setup, Lookup.Field_NoRoundGrade, 1u);
                using (new PooledReader(conn, out MySqlDataReader rdr, "select enroll.school,enroll.pk,enroll.number,enroll.period,enroll.login5," +
                    "enroll.grd5,enroll.time5,students.forma,deck.deckvalue,deck.gmark,deck.grdr_bef,deck.grdrdate_bef,deck.grdp_bef from " +
                    Lookup.Table_Enroll + " as enroll join " + Lookup.Table_Class + " as class on enroll.subject=class.pk join " + Lookup.Table_Students +
                    " as students on enroll.student=students.pk left join " + Lookup.Table_Deck + " as deck on enroll.period=deck.grdp_bef and " +
                    "enroll.grd5=deck.grd_4uz3 " + xtra + " and students." + Lookup.Field_Grade + "=@level and enroll.subject=@sub",
                    sub_arg, level_arg, period_arg))
                {
                    // Values are read by column position: the grade comes from column 1 and the
                    // weight from column 2 divided by 100, e.g. 300 → 3.0.
                    while (rdr.Read())
                    {
                        uint enroll = rdr.GetUInt32(0);
                        ushort number = rdr.GetUInt16(1);
                        float per = rdr.GetUInt16(2) / 100.0f;
                        byte remarks = rdr.GetByte(3), gmark = rdr.GetByte(4);
                        rdr.GetInt32(5);
                        ushort extern0 = rdr.GetUInt16(6),
                            period = rdr.GetUInt16(7);
                        // A row counts only when its grade is nonzero and EvaluateExternal returns
                        // nonzero.
                        if (number != 0 && (int)Enroll.EvaluateExternal(subjct, currr, equiv, enroll, (GradeRemark)remarks, lIgnoreCur, out ushort usesGradeEquiv) != 0)
                        {
                            // The school from column 6 is passed with form9 0, so the
                            // school-specific keys are tried first.
                            var gr = GradeConvert(ch, extern0, 0, number, gmark, period, decimalOL);
                            sum += gr * per;
                            cou += per;
                        }
                    }
                }
            }
            // Internal pass: grades are converted without a school but with the Form9 of the
            // SubjectCache entry for column 0.
            var grade = Lookup.SubjectCache;
            using (new PooledReaderCommand(conn, out MySqlDataReader rdr, out MySqlCommand comm, "select intern.school,intern.pk,intern.number,intern.period," +
                "class.grd_rules,intern.login5,intern.grd5,intern.time5,intern.grdr_bef from (" + Lookup.Table_Enroll + " as intern join " + Lookup.Table_Class + " as class on intern.subject=class.pk) " +
                "join " + Lookup.Table_Students + " as students on intern.student=students.pk " + xtra + " and students." + Lookup.Field_Grade + "=@level and intern.subject=@sub",
                sub_arg, level_arg, period_arg))
            {
                // The same setup flag is read again on this pass's command.
                var decimalOL = TLookup.GetBoolean(comm, Lookup.Table_Setup, Lookup.Field_NoRoundGrade, 1u);
                while (rdr.Read())
                {
                    ushort classId = rdr.GetUInt16(0),
                        number = rdr.GetUInt16(1);
                    float per = rdr.GetUInt16(2) / 100.0f;
                    byte remarks = rdr.GetByte(3), gmark = rdr.GetByte(4);
                    rdr.GetInt32(5);
                    ushort period = rdr.GetUInt16(6);
                    if (number != 0 && (int)Enroll.EvaluateInternal(subjct, currr, equiv, classId, (GradeRemark)remarks, lIgnoreCur, out ushort usesGradeEquiv) != 0)
                    {
                        byte lsYear = grade.GetOrAdd(comm, classId).Form9;
                        var gr = GradeConvert(ch, 0, lsYear, number, gmark, period, decimalOL);
                        sum += gr * per;
                        cou += per;
                    }
                }
            }
            // The sum is in hundredths, hence the division by 100; with no counted weight the
            // result is 0, which avoids dividing by zero.
            return (cou != 0) ? Math.Round(sum / 100.0 / cou, 4, MidpointRounding.AwayFromZero) : 0;
        }
    }
}
