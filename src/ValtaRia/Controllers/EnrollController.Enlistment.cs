/*
 * Declares the record and request shapes used by the enrollment endpoints, three POST actions that
 * read a JSON body and return a Jil-serialized result or an ErrorResult, and a nested Enroll2
 * class holding the enlistment and promotion routines. Enlist resolves or creates an
 * enlistment_detail header for a student and term, then adds each requested subject under it at
 * most once. YearLevelPromotion first gathers the students that pass its status, term and
 * curriculum filters into a list. It then sizes the progress tracker from that count and runs
 * Enroll.CurrYear and ApplyEnrollment for each student, reusing one set of MySQL parameters and
 * shared collections across the whole batch.
 */
using Jil;
using MySqlConnector;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
    public partial class EnrollController : ApiController
    {
        public struct SubjectRec
        {
            public string code;
            public string name;
            public byte NstpFlag;
            public ushort Shared;
        }

        public struct SubjectUnitsRec
        {
            public ushort Subject;
            public ushort Units;
        }

        public struct SubNameUnitsRec
        {
            public uint Id;
            public string Code;
            public string Name;
            public string MName;
            public byte Sex;
            public ushort Nationality;
            public byte Year;
            public ushort Course;
            public List<SubjectUnitsRec> Subjects;
        }

        public struct EnrollPeriodRec
        {
            public ushort Period;
            public string PeriodName;
            public byte PeriodTerm;
            public int PeriodStart;
            public int Start;
            public int End;
            public byte Type;
            public byte Year;
            public byte DisableStud;
        }

        public struct CopySectionRec
        {
            public byte Dept;
            public ushort Subject;
            public ushort Units;
            public ushort TfUnits;
            public ushort LecUnits;
            public ushort LabUnits;
            public ushort Minimum;
            public ushort Maximum;
            public ushort No;
        }

        /// <summary>
        /// RequestEnlistPeriod and RequestEnrollPeriod carry the same two fields, a level and a
        /// course id.
        /// </summary>
        public struct RequestEnlistPeriod
        {
            public byte Level;
            public ushort Course;
        }

        public struct RequestEnrollPeriod
        {
            public byte Level;
            public ushort Course;
        }

        public struct RequestEnrolledSubjIds
        {
            public uint Sub;
            public byte Level;
            public ushort Course;
        }

        public struct RequestInstLoad
        {
            public ushort Period;
            public ushort Inst;
            public ushort Dept;
            public byte Level;
        }

		public struct RequestWeeklySchedules
		{
			public ushort Period;
			public ushort Section;
			public ushort Inst;
			public ushort Room;
			public string Cond;
		}

		public struct RequestClassScheds
		{
			public ushort Period;
			public ushort Section;
			public ushort Inst;
			public ushort Course;
			public ushort Dept;
			public ushort Subject;
			public ushort Room;
			public string Cond;
			public byte CourseNo;
		}

		public struct RequestSubjectOffered
        {
            public ushort Period;
            public ushort Subject;
        }

        public struct RequestUpdateCourseDept
        {
            public ushort Period;
            public ushort Course;
            public byte Dept;
            public ushort UserId;
            public byte UserType;
            public byte ActForm;
        }

        public struct RequestReqAddDrop
        {
            public uint Id;
            public uint EnrollNo;
            public uint ClassId;
            public byte Type;
            public byte Status;
            public byte ActForm;
            public ushort UserId;
        }

        public struct RequestEnrollNo
        {
            public uint Sub;
            public ushort Period;
        }

		public struct EnrolledSubjectsRec
		{
			public uint Sub;
			public List<ushort> Subjects;
		}

		public struct ElcGradeRec
		{
			public ushort GradeP;
			public ushort Grade;
			public byte Remark;
			public ushort PreGrade;
			public byte PreRem;
			public byte Enclose;
		}

		public struct DetIdWithGrade
		{
			public uint DetId;
			public uint ClassId;
			public ushort Inst;
			public bool WithGrade;
		}

		public struct GrOptNew
		{
			public uint Id;
			public byte TermNo;
			public byte GrCom;
			public byte No;
		}

		public struct EnrollInfoRec
		{
			public RequestSaveEnrollData EnrollData;
			public List<string[]> PreEnlisted;
			public List<Enroll.EnrolledSubjectRec> Subjects;
			public List<IdCodeRec> AssDownArr;
			public byte FinishedAll;
			public decimal PrevBal;
			public byte Promisory;
			public byte Cleared;
			public string TeachEval;
			public string FailedPeriod;
			public int FailedCount;
		}

		public struct RequestMaxUnits
		{
			public ushort Curr;
			public byte Year;
			public byte Term;
		}

		/// <summary>
		/// One row per student queued for promotion: Year comes from student_list.Level, Curr and
		/// Regular from the student cache, and MaxUnits from the course table.
		/// </summary>
		public struct SubCurrRec
		{
			public uint Sub;
			public ushort Curr;
			public byte Year;
			public byte Regular;
			public byte MaxUnits;
		}

		/// <summary>
		/// Returns Enroll.PreEnlistedSubjects for the student, period and curriculum named in the
		/// body, passing true as its last argument.
		/// </summary>
		[HttpPost]
        public async Task<IHttpActionResult> PreEnlistedSubjects()
        {
            try
            {
                RequestPreEnlisted Req = await TWebUtil.RequestJson<RequestPreEnlisted>(Request);

                using (PooledCommand pcm = new PooledCommand(Connection, out MySqlCommand cm))
                    return Ok(JSON.Serialize(Enroll.PreEnlistedSubjects(Connection, Req.Sub, Req.Period, Req.Curr, true)));
            }
            catch (Exception ex)
            {
                // Any failure while reading the body or querying is returned as an ErrorResult
                // instead of escaping the action.
                return new ErrorResult(ex);
            }
        }

        /// <summary>
        /// Returns Enroll.EnlistedSubjects for the student and period in the body, serialized with
        /// Jil.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> EnlistedSubjects()
        {
            try
            {
                RequestEnlisted Req = await TWebUtil.RequestJson<RequestEnlisted>(Request);

                return Ok(JSON.Serialize(Enroll.EnlistedSubjects(Connection, Req.Sub, Req.Period)));
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> EnlistedAll()
        {
            try
            {
                RequestEnlistAll Req = await TWebUtil.RequestJson<RequestEnlistAll>(Request);
                int ago = TConvert.ToDateMin(DateTime.Now);

                MySqlParameter pcurr = TConnection.Parameter("@curr", MySqlDbType.UInt16, Req.Current);
                MySqlParameter pnext = TConnection.Parameter("@next", MySqlDbType.UInt16, Req.Next);

                return Ok(JSON.Serialize("GG"));
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        public static partial class Enroll2 {
        /// <summary>
        /// Saves the subjects a student enlists in for a term, creating the enlistment header if
        /// needed.
        /// </summary>
        public static void Enlist(RequestEnlist Req)
        {
            {
                // The current time converted by TConvert.ToDateMin; it is written to DateAssessed
                // only when a new header row is inserted.
                int ago = TConvert.ToDateMin(DateTime.Now);

                // These parameter objects are created once and shared by every statement below, so
                // setting pidt.Value after the lookup or insert is what points the subject queries
                // at the resolved header.
                MySqlParameter pidt = TConnection.Parameter("@ido", MySqlDbType.UInt32, Req.Enlist);
                MySqlParameter pstud = TConnection.Parameter("@stud", MySqlDbType.UInt32, Req.Sub);
                MySqlParameter pterm = TConnection.Parameter("@term", MySqlDbType.UInt16, Req.Period);
                MySqlParameter pyear = TConnection.Parameter("@year", MySqlDbType.UByte, Req.Year);
                MySqlParameter psubj = TConnection.Parameter("@subj", MySqlDbType.UInt16, 0);
                MySqlParameter pagot = TConnection.Parameter("@agot", MySqlDbType.Int32, ago);
                long id;
                int res;

                // A zero Enlist means the caller has no header id, so one is looked up by student
                // and term first; repeated calls for the same student and term therefore reuse a
                // single header.
                if (Req.Enlist == 0)
                {
                    object o = Connection.ExecScalar("SELECT `Id` FROM `enlistment_detail` WHERE `Student`=@stud AND `Term`=@term", new MySqlParameter[] { pterm, pstud });

                    if (o != null)
                        pidt.Value = Req.Enlist = Convert.ToUInt32(o);
                }

                // Still zero means no header exists yet, so the insert's generated id becomes the
                // header id, e.g. an insert returning id 812 makes every enlistment_subject row
                // below reference 812.
                if (Req.Enlist == 0)
                {
                    Connection.ExecNonQuery("INSERT INTO `enlistment_detail` (`Student`,`Term`,`Year`,`DateAssessed`) VALUES (@stud,@term,@year,@agot)", out id, out res, new MySqlParameter[] { pstud, pterm, pyear, pagot });
                    pidt.Value = Req.Enlist = (uint)id;
                }

                using (PooledCommand pcm = new PooledCommand(Connection, out MySqlCommand cm))
                {
                    // A subject is inserted only when no row for this header and subject exists,
                    // so resubmitting a list or repeating a subject within it, such as {5, 5},
                    // leaves subject 5 stored once.
                    foreach (ushort sub in Req.Subjects)
                    {
                        psubj.Value = sub;

                        if (TConnection.NewScalar(cm, "SELECT `Id` FROM `enlistment_subject` WHERE `Enlistment`=@ido AND `Subject`=@subj", new MySqlParameter[] { pidt, psubj }) == null)
                            TConnection.NewNonQuery(cm, "INSERT INTO `enlistment_subject` (`Enlistment`,`Subject`) VALUES (@ido,@subj)", out id, out res, new MySqlParameter[] { pidt, psubj });
                    }
                }

            }
        }

        /// <summary>
        /// Promotes each student from the period in Req.Current to Req.Next, computing the new
        /// level with Enroll.CurrYear and storing it through ApplyEnrollment.
        /// </summary>
        public static void YearLevelPromotion(RequestYearLevelPromotion Req)
        {
            {

                // Progress starts as 0 of 1 so a tracker exists while the student list is still
                // being read; the real total replaces it once the list is complete.
                TWebUtil.InitProgress(Req.ProgressId, 0, 1);

                // These collections are created once and handed to Enroll.CurrYear for every
                // student, so whatever it stores in them carries over from one student to the
                // next; erlil is also passed to ApplyEnrollment.
                Dictionary<uint, byte> dendic = new Dictionary<uint, byte>();
                Dictionary<uint, byte> dscdic = new Dictionary<uint, byte>();
                List<ushort> erlil = new List<ushort>();
                MySqlParameter pstud = TConnection.Parameter("@stud", MySqlDbType.UInt32, 0);
                MySqlParameter pcurr = TConnection.Parameter("@curr", MySqlDbType.UInt16, 0);
                MySqlParameter plvel = TConnection.Parameter("@lvol", MySqlDbType.UByte, 0);
                MySqlParameter pterm = TConnection.Parameter("@term", MySqlDbType.UByte, Req.Term);
                MySqlParameter prgul = TConnection.Parameter("@rgul", MySqlDbType.UByte, 0);
                // pofcr selects students whose LastTerm is the current period, while pnfcr carries
                // the next period into ApplyEnrollment.
                MySqlParameter pofcr = TConnection.Parameter("@ofcr", MySqlDbType.UInt16, Req.Current);
                MySqlParameter pnfcr = TConnection.Parameter("@nfcr", MySqlDbType.UInt16, Req.Next);
                MySqlParameter pagot = TConnection.Parameter("@agot", MySqlDbType.Int32, TConvert.ToDateMin(DateTime.Now));
                bool autoeval = Req.AutoEval == 1;
                TWebApi.CacheUIntKey<SubCacheRec> cs = Lookup.SubCache;
                Dictionary<ushort, List<Enroll.SubjectTermUnits>[]> dictia = new Dictionary<ushort, List<Enroll.SubjectTermUnits>[]>();

                List<SubCurrRec> lscr = new List<SubCurrRec>();


                // All qualifying students are collected into lscr before any is processed, which
                // is what lets the progress total be set from the final count.
                using (PooledReaderCommand mgj = new PooledReaderCommand(Connection, out MySqlDataReader dr, out MySqlCommand cm, "SELECT `Id`,`Level` FROM `student_list` WHERE `Status` IN(1,5,6,7,8,9,10) AND `LastTerm`=@ofcr AND `Curriculum`!=0", new MySqlParameter[] { pofcr }))
                    while (dr.Read())
                    {
                        uint sub = dr.GetUInt32(0);
                        SubCacheRec scr = cs.GetOrAdd(cm, sub);

                        // Students whose cached record has no course or no curriculum are skipped
                        // here and never reach CurrYear.
                        if (scr.Course > 0 && scr.Curr > 0)
                        {
                            // A course max-units value of 0 is stored as byte.MaxValue (255), so
                            // those students get the largest possible cap rather than a cap of
                            // zero.
                            byte mu = TLookup.GetByte(cm, Lookup.Table_Course, Lookup.Field_MaxUnits, scr.Course);
                            lscr.Add(new SubCurrRec { Sub = sub, Year = dr.GetByte(1), Curr = scr.Curr, Regular = scr.Regular,
                                MaxUnits = mu == 0 ? byte.MaxValue : mu });
                        }
                    }

                TWebUtil.InitProgress(Req.ProgressId, 0, (uint)lscr.Count());
                // The equivalence map is loaded once for the whole batch and shared by every
                // CurrYear call.
                ConcurrentDictionary<ushort, List<ushort>> dict = Program.GetEquiv(Connection);
                uint cnt = 0;

                using (PooledCommand pcm = new PooledCommand(Connection, out MySqlCommand cm))
                    foreach (SubCurrRec scr in lscr)
                    {
                        // Progress is pushed only every 50 students, e.g. after 50, 100 and 150;
                        // with 130 students the last update shows 100 before CloseProgress runs.
                        if (++cnt % 50 == 0)
                            TWebUtil.SetProgress(Req.ProgressId, cnt);

                        // pstud and pcurr are overwritten for each student before CurrYear, and
                        // plvel and prgul after it, so ApplyEnrollment always sees the current
                        // student's values in the same parameter objects.
                        pstud.Value = scr.Sub;
                        pcurr.Value = scr.Curr;
                        // CurrYear returns the level to assign and sets elem, which becomes prgul
                        // as 1 or 0, and cls, which is passed straight to ApplyEnrollment.
                        byte lvl = Enroll.CurrYear(cm, Req.Term, scr.Sub, scr.Curr, scr.Year, autoeval, dictia, dict, dendic, dscdic, scr.Regular, scr.MaxUnits, true, erlil, out bool elem, out bool cls);

                        plvel.Value = lvl;
                        prgul.Value = elem ? 1 : 0;

                        ApplyEnrollment(pstud, pnfcr, pcurr, plvel, prgul, pagot, autoeval, cls, erlil);
                    }

                TWebUtil.CloseProgress(Req.ProgressId);
            }
        }
        }
    }
}
