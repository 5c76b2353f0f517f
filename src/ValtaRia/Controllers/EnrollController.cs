using MessagePack;
using MySqlConnector;
using Newtonsoft.Json;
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

namespace ValtaRia.Controllers {
  public partial class EnrollController : ApiController {
    /// <summary>
    /// One connection object is shared by every request and every Task.Run worker in this
    /// controller.
    /// </summary>
    private static readonly TConnection Connection = new TConnection();
    /// <summary>
    /// Keyed by subject id. It is filled by SubjAdviser.Load and read by PreEnlisted.
    /// </summary>
    private static readonly ConcurrentDictionary<ushort, SubjectRec> SubjectCache = new ConcurrentDictionary<ushort, SubjectRec>();
    private static readonly NonBlocking.ConcurrentDictionary<uint, bool> EnrollNoGuard = new NonBlocking.ConcurrentDictionary<uint, bool>();
    private static readonly NonBlocking.ConcurrentDictionary<uint, bool> ClassIdGuard = new NonBlocking.ConcurrentDictionary<uint, bool>();

    public class RequestDissolveClass {
      public uint ClassId;
      public ushort Period;
      public ushort UserId;
    }

    public class RequestPreEnlistmentList {
      public ushort Period;
      public uint Sub;
      public ushort Subject;
      public byte Level;
      public byte Dept;
      public ushort Course;
      public byte Year;
    }

    public class RequestEnrollSumNewOld {
      public ushort Period;
      public byte Level;
      public byte Dept;
      public ushort Course;
      public byte Year;
      public bool Departmental;
      public string Field;
      public bool JoinStud;
      public string Cond;
    }

    public class RequestInstLoadUnits {
      public ushort Inst;
      public ushort Period;
    }

    public class RequestCourseYear {
      public uint Sub;
      public ushort Period;
    }

    public class RequestChangeSubject {
      public uint Sub;
      public ushort Period;
      public uint FromClassId;
      public uint ToClassId;
      public uint FromSubjId;
      public uint ToSubjId;
      public ushort UserId;
      public byte UserType;
      public byte ActForm;
    }

    public class RequestEnrollCancel {
      public uint Sub;
      public ushort Period;
      public byte Cancelled;
      public ushort UserId;
      public byte UserType;
      public byte ActForm;
    }

    public class RequestEnrollValidate {
      public uint Sub;
      public ushort Period;
      public byte Level;
      public byte Validated;
      public ushort UserId;
      public byte UserType;
      public byte ActForm;
    }

    public class RequestChangeEnrollData {
      public uint Sub;
      public ushort Period;
      public byte Level;
      public byte Dept;
      public ushort Course;
      public byte Year;
      public ushort Section;
      public ushort Curr;
      public int Date;
      public ushort UserId;
      public byte UserType;
      public byte ActForm;
    }

    public class RequestCopySection {
      public ushort Period, FromSection, ToSection;
    }

    public class RequestAdviseToStartClasses {
      public ushort Period;
      public string Cond;
    }

    public class RequestEnrolledSubjList {
      public uint Sub;
      public ushort Period;
    }

    public class RequestUnifastSubj {
      public string Where;
    }

    public class LedgerSubRec {
      public uint Sub;
      public string Code;
      public string Name;
    }

    public class RequestLedgerSubs {
      public string Join;
      public string Cond;
    }

    public class RequestCopySched {
      public ushort PeriodFrom;
      public ushort PeriodTo;
      public uint UserId;
      public byte UserType;
    }

    [BasicAuthenticationFilter]
    [HttpPost, Route("copysched")]
    public async Task<IHttpActionResult> CopySched() {
      /// <summary>
      ///   Gets and Copy schedule of classes from first academic year to second academic year.
      /// </summary>
      /// <response code="200">
      ///   Successfully processed copied data from old schedule.
      /// </response>
      try {
        RequestCopySched x = await TWebUtil.RequestJson<RequestCopySched>(Request);
        // Task.Run moves the synchronous database work off the request thread, and the result is
        // returned as is.
        return await Task.Run(() => Enroll2.CopySched(x));
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    public class RequestUnifastSubs {
      public string Street;
      public string Address;
      public string Where;
      public byte LeftJoin;
    }

    public class RequestTransferSection {
      public ushort Period;
      public uint EnrollNo;
      public uint Sub;
      public ushort SectionFrom;
      public ushort SectionTo;
      public uint UserId;
      public byte UserType;
    }

    public class RequestEnrolledSubjectSched {
      public uint EnrollNo;
      public ushort Subject;
    }

    public class RequestSubjectSched {
      public ushort Period;
      public ushort Subject;
      public string Cond;
    }

    public class RequestDelAllSubj {
      public uint Sub;
      public ushort Period;
      public uint UserId;
      public byte UserType;
      public byte ActForm;
      public byte EditOffEnr;
    }

    public class RequestDiscontinuedList {
      public ushort Period;
      public ushort PrevPeriod;
      public byte Level;
      public byte Dept;
      public ushort Course;
      public byte Year;
    }

    public class RequestEnrolledListPaySched {
      public ushort Period;
      public byte Level;
      public byte Dept;
      public ushort Course;
      public byte Year;
      public bool PaySched;
    }

    public class RequestEnrollmentListChed {
      public ushort Period;
      public byte Level;
      public byte Dept;
      public ushort Course;
      public ushort Discount;
      public byte Year;
      public bool Grades;
    }

    public class RequestWebMailAcctList {
      public ushort Period;
      public byte Level;
      public byte Dept;
      public ushort Course;
      public byte Year;
      public string Cond;
    }

    public class RequestClassStudentsFields {
      public uint ClassId;
      public string MergeIn;
      public string AddFields;
      public string OrderBy;
    }

    public class RequestClassId {
      public string Code;
      public ushort Period;
    }

    public class RequestNotEnrolledGrades {
      public ushort Period;
      public uint Sub;
      public int ProgressId;
    }

    public class RequestDeleteGradeDet {
      public uint ControlNo;
      public uint DetId;
      public uint Sub;
      public ushort Period;
      public ushort Subject;
      public ushort UserId;
      public byte UserType;
      public byte ActForm;
    }

    public class RequestPostEnrolled {
      public ushort Period;
      public byte Level;
      public byte GrSys;
    }

    public class RequestSaveEnrollData {
      public uint Sub;
      public ushort Period;
      public byte Term;
      public byte Sex;
      public ushort Course;
      public string CourseCode;
      public string CourseName;
      public byte Campus;
      public byte Dept;
      public byte Level;
      public ushort Curr;
      public string CurrName;
      public byte SectionNo;
      public ushort Section;
      public string ClassCodes;
      public byte Year;
      public byte TfLevel;
      public byte New;
      public byte Freshman;
      public byte Transferee;
      public byte Regular;
      public byte Returnee;
      public byte Shifter;
      public byte CrossEnr;
      public byte Foreigner;
      public byte Transnat;
      public ushort AssDown;
      public byte SpecAss;
      public byte Extension;
      public byte AddDrop;
      public byte Graduating;
      public byte LateEnr;
      public byte Validated;
      public byte MaxUnits;
      public byte CheckPrereq;
      public byte EnrCount;
      public byte ReloadAll;
      public byte ChangedYear;
      public uint UserId;
      public byte UserType;
      public string UserName;
      public byte ActForm;
      public string ActInfo;
    }

    public class RequestCreateClasses {
      public ushort Period;
      public byte Campus;
      public byte Dept;
      public byte Term;
      public byte DeleteUnused;
      public uint UserId;
      public byte UserType;
    }

    public class RequestDeleteClasses {
      public ushort Period;
      public uint UserId;
      public byte UserType;
    }

    /// <summary>
    ///   Deletes a class based off the academic year or periodical.
    ///   This also checks if a class is to be deleted that have enrolled students.
    ///   If a class has students enrolled, their student numbers are displayed and is not allowed to be deleted fully.
    /// </summary>
    /// <response code="200">
    ///   Class deletion is successful without complications.
    /// </response>
    /// <returns>
    ///   The result if a deletion of class was successful.
    /// </returns>
    [BasicAuthenticationFilter]
    [HttpPost, Route("deleteclasses")]
    public async Task<IHttpActionResult> DeleteClasses() {
      RequestDeleteClasses x = await TWebUtil.RequestJson<RequestDeleteClasses>(Request);
      // There is no try/catch here, so a failure in reading the request or deleting propagates to
      // the Web API pipeline instead of being wrapped in ErrorResult.
      return await Task.Run(() => Enroll2.DelClasses(x));
    }

    public class RequestEnrollClass {
      public uint Sub;
      public ushort Period;
      public byte Level;
      public byte Dept;
      public ushort Course;
      public ushort Curr;
      public byte Year;
      public ushort Section;
      public byte Graduating;
      public uint EnrollNo;
      public uint ClassId;
      public ushort Subject;
      public byte CheckPrereq;
      public bool IncExpire;
      public string Cond;
      public byte Override;
      public ushort User;
      public byte EditOffEnr;
    }

    [BasicAuthenticationFilter]
    [HttpPost, Route("enrollclass")]
    public async Task<IHttpActionResult> EnrollClass() {
      /// <summary>
      ///   Enroll classes of students of the student's subject code, level, department, year, section, study period.
      ///   Enrolls classes of students that can also be graduating students, apply extension deadline, apply enrollment count, allocate units count, over advisement count.
      /// </summary>
      /// <response code="200">
      ///   Class enrolling is successful.
      /// </response>
      try {
        RequestEnrollClass x = await TWebUtil.RequestJson<RequestEnrollClass>(Request);

        try {
          // Failures inside EnrollClass come back as 200 OK with an "Error : " text body, so
          // callers must inspect the body. Only a failure while reading the request reaches
          // ErrorResult.
          return await Task.Run(() => Enroll2.EnrollClass(x));
        }
        catch (Exception ex) {
          return Ok("Error : " + ex.ToString());
        }
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    public class RequestAutoEnroll {
      public uint Sub;
      public ushort Period;
      public byte Campus;
      public byte Level;
      public byte Dept;
      public ushort Course;
      public ushort Curr;
      public byte Year;
      public byte SectionNo;
      public byte Regular;
      public byte Graduating;
      public ushort MaxUnits;
      public string Subjects;
      public bool EnrCount;
      public bool IncExpire;
      public bool MajorMinor;
      public ushort User;
    }

    [BasicAuthenticationFilter]
    [HttpPost, Route("autoenroll")]
    public async Task<IHttpActionResult> AutoEnroll() {
      /// <summary>
      ///   Enroll classes of students based on their subject curriculum, age, educational institution levels, department, course, year, regular or irregular status, graduating or non graduating, throughout the school year / academic period.
      /// </summary>
      /// <response code="200">
      ///   Automatic class enrolling of students is successful.
      /// </response>
      try {
        RequestAutoEnroll x = await TWebUtil.RequestJson<RequestAutoEnroll>(Request);
        return await Task.Run(() => Enroll2.AutoEnroll(x));
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    public class RequestEnrollData {
      public uint Sub;
      public ushort Period;
      public byte Level;
      public ushort Course;
      public byte PeriodTerm;
      public int PeriodStart;
      public byte AutoEval;
      public byte EnrollMinBal;
    }

    public class AssNotes {
      public string assTitle;
      public string assNote;
      public string assNoteStud;
      public string assNoteReg;
      public string assNoteImp;
    }

    public class RequestEnrollData2 {
      public uint Sub;
      public ushort Period;
      /// <summary>
      /// This flag is passed unchanged to Enroll.EnrollData.
      /// </summary>
      public bool Enroll;
    }

    [HttpPost, Route("getassnotes")]
    public async Task<IHttpActionResult> GetAssNotes() {
      try {
        RequestEnrollData2 x = await TWebUtil.RequestJson<RequestEnrollData2>(Request);
        AssNotes data = await Task.Run(() => Enroll2.GetAssNotes(x));
        return Ok(data);
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    [HttpPost, Route("enrolldata2")]
    public async Task<IHttpActionResult> EnrollData2() {
      /// <summary>
      ///   Commits enrollment of classes found irregular (students grade is blank that this student may be failing the class)
      ///   This checks and displays if the student schedule have conflicts or not.
      /// </summary>
      /// <response code="200">
      ///   Successfully enrolled students with the status of class as irregular. Additional information found in the class dashboard.
      /// </response>
      try {
        RequestEnrollData2 x = await TWebUtil.RequestJson<RequestEnrollData2>(Request);
        try {
          // As in EnrollClass, a failure here is returned as 200 OK with an "Error : " text body
          // rather than through ErrorResult.
          await Task.Run(() => Enroll.EnrollData(Connection, x.Sub, x.Period, x.Enroll));
          return Ok();

        }
        catch (Exception ex) { 
           return Ok("Error : " + ex.ToString());
        }
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    public class RequestEnrolledSubj {
      public uint Sub;
      public ushort Period;
      public byte JustIds;
    }

    [HttpPost, Route("enrolledsubj")]
    public async Task<IHttpActionResult> EnrolledSubj() {
      /// <summary>
      ///   Gathers subjects a student is currently enrolled in.
      /// </summary>
      /// <response code="200">
      ///   Information of subjects a student is enrolled in is gathered successfully.
      /// </response>
      /// <returns>
      ///   The data of subjects students are currently enrolled in.
      /// </returns>
      try {
        RequestEnrolledSubj x = await TWebUtil.RequestJson<RequestEnrolledSubj>(Request);
        Models.EnrolledSubj data = await Task.Run(() => Enroll2.EnrolledSubj(x));
        return Ok(data);
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    public class RequestEnrolledSubjects {
      public ushort Period;
      public string Subs;
    }

    /// <summary>
    ///   Gathers enrolled subjects of a student.
    /// </summary>
    /// <returns>
    ///   The data of enrolled subject of a student.
    /// </returns>
    [HttpPost, Route("enrolledsubjects")]
    public async Task<IHttpActionResult> EnrolledSubjects() {
      try {
        RequestEnrolledSubjects x = await TWebUtil.RequestJson<RequestEnrolledSubjects>(Request);
        List<object[]> data = await Task.Run(() => Enroll.GetEnrolledSubjects(Connection, x.Period, x.Subs));
        return Ok(data);
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    public class PreEnlistRec {
      public ushort Id;
      public string Code;
      public string Name;
      public string PreReq;
      public byte Approved;
    }

    public class PreReqRec {
      public ushort Subject;
      public ushort Required;
      public byte Type;
      public byte Passed;
    }

    public class RequestPreEnlisted {
      public uint Sub;
      public ushort Period;
      public ushort Curr;
    }

    public class RequestEnlisted {
      public uint Sub;
      public ushort Period;
    }

    public class RequestYearLevelPromotion {
      public ushort Current;
      public ushort Next;
      public byte Term;
      public byte AutoEval;
      public int ProgressId;
    }

    /// <summary>
    ///   Promote year level of students within the academic year.
    /// </summary>
    [HttpPost, Route("yrlvlpr")]
    public async Task<IHttpActionResult> YearLevelPromotion() {
      RequestYearLevelPromotion x = await TWebUtil.RequestJson<RequestYearLevelPromotion>(Request);
      // Exceptions from the promotion propagate to the Web API pipeline. Ok() is returned only
      // when the whole run completes.
      await Task.Run(() => Enroll2.YearLevelPromotion(x));
      return Ok();
    }
    public class RequestCurrYear {
      public uint Sub;
      public byte Level;
      public ushort Curr;
      public byte Term;
      public byte AutoEval;
      public byte Regular;
      public byte MaxUnits;
    }

    /// <summary>
    /// Sets up the enrollee row for one student and period, then records the given subjects. If
    /// there is no row and preReq is set, nothing is written. If there is no row otherwise, a row
    /// is inserted. If a row exists but was not checked online, its subject list is cleared, then
    /// either the pending ledger rows are removed (preReq) or the row is updated. If the row was
    /// checked online, it is left untouched and no subjects are added.
    /// </summary>
    private static void ApplyEnrollment(MySqlParameter subParam, MySqlParameter enrParam, MySqlParameter currParam, MySqlParameter courseParam, MySqlParameter sectParam, MySqlParameter yearParam, bool incExpire, bool preReq, List<ushort> autoEnl) {
      uint enrollNo = 0;
      bool checkedOnline = false;
      // LIMIT 1 means that if several rows match, only the first one read is used. If none match,
      // enrollNo stays 0, which the code treats as no row.
      using (new PooledReader(Connection, out MySqlDataReader mysqlReader, "SELECT `EnrollNo`, `CheckedOnline` FROM `isis_sia`.`d_enrollees` WHERE `Period`=@Period AND `levelterm`=1 AND `Sub`=@Sub LIMIT 1;", new MySqlParameter[] { enrParam, subParam })) {
        if (mysqlReader.Read()) {
          enrollNo = mysqlReader.GetUInt32(0);
          checkedOnline = mysqlReader.GetByte(1) == 1;
        }
      }

      bool check = true;
      // Starts at 0 and is set in every branch that goes on to insert subjects. The checked-online
      // branch leaves it at 0 but also clears check, so the zero is never used in an insert.
      MySqlParameter enrollNoParam = TConnection.Parameter("EnrollNo", MySqlDbType.UInt32, 0);
      MySqlParameter subjParam = TConnection.Parameter("SubjAuto", MySqlDbType.UInt16, 0);
      if (enrollNo == 0) {
        if (preReq) {
          return;
        }

        // The new number comes from SELECT LAST_INSERT_ID() in the same batch, so it belongs to
        // this insert's session. It is narrowed from long to uint for the EnrollNo parameter.
        Connection.ExecNonQuery("INSERT INTO `isis_sia`.`d_enrollees`(`Period`,`Sub`,`Sex`,`levelterm`,`Campus`,`New`,`Course`,`Curr`,`Regular`,`CurrYear`,`Section`,`sectionno`,`Extension`,`AddDrop`,`EnrCount`,`LateEnr`,`CheckPrereq`,`Graduating`) VALUES(@Period,@Sub,0,1,0,0,@Course,@Curr,@Regular,@CurrYear,@Section,0,0,0,1,0,@CheckPrereq,@Graduating);SELECT LAST_INSERT_ID();", out long lastId, out _, new MySqlParameter[] { subParam, enrParam, courseParam, sectParam, yearParam });
        enrollNoParam.Value = (uint)lastId;
      } else if (!checkedOnline) {
        enrollNoParam.Value = enrollNo;
        // The delete runs before the preReq test, so in prereq mode the existing subject list is
        // cleared as well, not kept.
        Connection.ExecNonQuery("DELETE FROM `enrolled_subj` WHERE `EnrollNo`=@EnrollNo;", new MySqlParameter[] { enrollNoParam });
        if (preReq) {
          // Here glednotfinalized is matched on Sub using the enrollment number, and the method
          // returns without adding subjects back.
          Connection.ExecNonQuery("DELETE FROM `glednotfinalized` WHERE `Sub`=@EnrollNo;", new MySqlParameter[] { enrollNoParam });
          return;
        }

        Connection.ExecNonQuery("UPDATE `d_enrollees` SET `Course`=@Course,`Curr`=@Curr,`Regular`=@Regular,`CurrYear`=@CurrYear,`Section`=@Section,`CheckPrereq`=@CheckPrereq,`Graduating`=@Graduating WHERE `EnrollNo`=@EnrollNo;", new MySqlParameter[] { courseParam, sectParam, yearParam, enrollNoParam });
      } else {
        // A row already checked online is never overwritten or cleared by this method.
        check = false;
      }

      // Unboxing to uint throws InvalidCastException unless the Sub parameter holds a boxed uint,
      // so a value of another type fails here before any subject is inserted.
      _ = (uint)subParam.Value;
      if (check && autoEnl.Count > 0) {
        foreach (ushort item in autoEnl) {
          subjParam.Value = item;
          // With incExpire false, every subject is inserted. With it true, a subject is inserted
          // only when Enroll.Prereq returns an empty result for it. Each subject then costs one
          // prerequisite query plus one insert.
          if (!incExpire || Enroll.Prereq(Connection, subParam, subjParam, currParam).Length <= 0) {
            Connection.ExecNonQuery("INSERT INTO `enrolled_subj`(`EnrollNo`,`Subject`) VALUES(@EnrollNo,@Subject);", new MySqlParameter[] { enrollNoParam, subjParam });
          }
        }
      }
    }
    [HttpPost, Route("curryear")]
    public async Task<IHttpActionResult> CurrYear() {
      /// <summary>
      ///   Gathers the enrollment number and regular status of a student.
      /// </summary>
      try {
        RequestCurrYear x = await TWebUtil.RequestJson<RequestCurrYear>(Request);
        // Only the row with LevelTerm 1 is read, the same marker ApplyEnrollment uses when it
        // looks up or inserts the enrollee row. MySQL matches column names without regard to case.
        const string data1 = "SELECT `EnrollNo`, `Regular` FROM `isis_sia`.`d_enrollees` WHERE `Period`=@Period AND `Sub` = @Sub AND `LevelTerm`= 1";

        MySqlParameter p1 = TConnection.Parameter("Sub", MySqlDbType.UInt32, x.Sub);

        DataTable dt = await Connection.NewTableAsync(data1, p1);
        List<object[]> data = dt.AsEnumerable()
                .Select(dataRow => new object[] {
                dataRow.Field<uint>("EnrollNo"),
                dataRow.Field<bool>("Regular")
                }).ToList();
        return Ok(data);
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    [HttpPost, Route("preenlisted")]
    public async Task<IHttpActionResult> PreEnlisted() {
      /// <summary>
      ///    Make students pre-enlist their subjects with their proper sectioning, course details, department and campus.
      /// </summary>
      /// <response code="200">
      ///    Pre-enlistment successful. 
      /// </response>
      try {
        RequestPreEnlisted x = await TWebUtil.RequestJson<RequestPreEnlisted>(Request);
        List<PreEnlistRec> stack = new List<PreEnlistRec>();
        HashSet<ushort> cpreEnls = new HashSet<ushort>(), cenls = new HashSet<ushort>();
        MySqlParameter subParam = TConnection.Parameter("Sub", MySqlDbType.UInt32, x.Sub);
        MySqlParameter pEnlParam = TConnection.Parameter("Period", MySqlDbType.UInt16, x.Period);
        MySqlParameter currParam = TConnection.Parameter("Curriculum", MySqlDbType.UInt16, x.Curr);
        // Built only for what its constructor does; the instance is discarded.
        _ = new StudLevelAdviser(Connection, x.Sub, x.Curr, x.Period);
        // This must run before the reader below, which looks subjects up in SubjectCache.
        Lookup.Instance.SubjAdviser.Load(SubjectCache, Connection);
        Connection.NewDataReader(delegate (MySqlDataReader r) {
          // SubjectCache is indexed directly, so a subject missing from the cache throws
          // KeyNotFoundException and the whole request falls to the catch. A Shared value at or
          // above 16383 routes the row's value to the set later applied inside the subquery;
          // anything lower goes to the set that excludes by Id.
          bool num = SubjectCache[(ushort)r.GetUInt32(0)].Shared >= 16383;
          HashSet<ushort> hashSet = num ? cpreEnls : cenls;
          hashSet.Add((ushort)r.GetUInt32(2));
          return true;
        }, "SELECT `Subject`,`BasicSubj`, `Curriculum` FROM `isis_sia`.`pre_enlist` `pe` INNER JOIN `isis_sia`.`enrollees` `e` ON (`e`.`Sub`=`pe`.`Sub` AND `e`.`Period`=@Period AND `e`.`Period`=@Period) WHERE `pe`.`Sub`=@Sub;", subParam, pEnlParam);
        // Both clauses are built from ushort values, so only digits and commas reach the SQL text.
        // An empty set adds no clause at all, since NOT IN () is not valid MySQL.
        string text = (cpreEnls.Count > 0) ? (" AND `Subject` NOT IN (" + string.Join(",", cpreEnls) + ")") : "";
        string text2 = (cenls.Count > 0) ? (" AND `Id` NOT IN(" + string.Join(",", cenls) + ")") : "";
        Connection.NewDataReader(delegate (MySqlDataReader r) {
          PreEnlistRec preEnlistRec = new PreEnlistRec();
          preEnlistRec.Id = (ushort)r.GetUInt32(0);
          preEnlistRec.Code = r.GetStringOrNull(1);
          preEnlistRec.Name = r.GetStringOrNull(2);
          preEnlistRec.PreReq = r.GetStringOrNull(3);
          preEnlistRec.Approved = r.GetByte(4);
          stack.Add(preEnlistRec);
          return true;
        }, "SELECT `Id`,`Code`,`Name`,`Prereq`,`Approved`FROM `isis_sia`.`subj` WHERE ((`Prereq` LIKE '%\"Cancelled\":0%' AND `Period`=0) OR `Period`=@Period AND `Curriculum`=@Curriculum) AND `Id` NOT IN(SELECT `Subject` FROM `isis_eor`.`enrolled_subj` WHERE `EnrollNo`=@Sub" + text + ")" + text2 + " ORDER BY `Code`ASC;", subParam, pEnlParam, currParam);
        return Ok(stack);
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    [HttpPost, Route("enlisted")]
    public async Task<IHttpActionResult> Enlisted() {
      /// <summary>
      ///    Make students enlist their subjects with their proper sectioning, course details, department and campus.
      /// </summary>
      /// <response code="200">
      ///    Enlistment successful. 
      /// </response>
      try {
        RequestEnlisted x = await TWebUtil.RequestJson<RequestEnlisted>(Request);
        List<EnrolledSubjRec> stack2 = new List<EnrolledSubjRec>();
        MySqlParameter subParam = TConnection.Parameter("Sub", MySqlDbType.UInt32, x.Sub);
        MySqlParameter pEnlParam = TConnection.Parameter("Period", MySqlDbType.UInt16, x.Period);
        // MySQL returns COUNT as BIGINT, hence GetInt64 on column 7. Any matching pre_enlist row
        // with a non-null Passed sets LackReq.
        Connection.NewDataReader(delegate (MySqlDataReader r) {
          EnrolledSubjRec enrolledSubjRec = new EnrolledSubjRec();
          enrolledSubjRec.Subject = (ushort)r.GetUInt32(0);
          enrolledSubjRec.Course = (ushort)r.GetUInt32(2);
          enrolledSubjRec.Multisect = r.GetByte(3);
          enrolledSubjRec.Period = r.GetUInt16(4);
          enrolledSubjRec.Section = r.GetUInt16(5);
          enrolledSubjRec.LackReq = r.GetInt64(7) > 0;
          stack2.Add(enrolledSubjRec);
          return true;
        }, "SELECT `ess`.`Subject`,`ess`.`BasicSubj`,`e`.`Course`,`op`.`Multisect`,`op`.`Period`,`ss`.`Section`,`cs`.`Campus`,COUNT(`p`.`Passed`) AS `HasReqs` FROM `isis_sia`.`enrolled_subj` `ess` INNER JOIN `isis_sia`.`enrollees` `e` ON (`e`.`Sub`=`ess`.`Sub` AND `e`.`Period`=@Period) INNER JOIN `isis_sia`.`openings` `op` ON (`op`.`Subject`=`ess`.`Subject` AND `op`.`Period`=@Period AND `op`.`Campus`=`e`.`Campus`) LEFT JOIN `isis_sia`.`offerings` `off` ON (`off`.`Opening`=`op`.`Id` AND `off`.`Course`=`e`.`Course`) LEFT JOIN `isis_sia`.`studsec` `ss` ON (`ss`.`Sub`=`ess`.`Sub` AND `ss`.`Offering`=`off`.`Id`) LEFT JOIN `isis_sia`.`sub_per` `cs` ON (`cs`.`Subject`=`ess`.`Subject`) LEFT JOIN `isis_sia`.`pre_enlist` `p` ON (`p`.`Subject`=`ess`.`Subject` AND `p`.`Sub`=`e`.`Sub`) WHERE `ess`.`Sub`=@Sub AND `ess`.`InClass`=0 GROUP BY `ess`.`Subject`,`op`.`Multisect`,`op`.`Period`,`off`.`Unavailable`;", subParam, pEnlParam);
        return Ok(stack2);
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    public class RequestEnlist {
      public uint Enlist;
      public uint Sub;
      public ushort Period;
      public ushort[] Subjects;
      public byte Year;
    }

    /// <summary>
    ///   Checks pre-requisites, multisection, limit of students in a class using a students details to enlist students in their appropriate durations.
    /// </summary>
    /// <response code="200">
    ///   Students enlisted successfully in their proper classes.
    /// </response>
    /// <returns>
    ///   Enlistment successful.
    /// </returns>
    [BasicAuthenticationFilter]
    [HttpPost, Route("enlist")]
    public async Task<IHttpActionResult> Enlist() {
      RequestEnlist x = await TWebUtil.RequestJson<RequestEnlist>(Request);
      // Exceptions from Enlist propagate to the Web API pipeline rather than being turned into an
      // ErrorResult.
      await Task.Run(() => Enroll2.Enlist(x));
      return Ok();
    }
    public class RequestEnlistAll {
      public ushort Current;
      public ushort Next;
    }

    /// <summary>
    ///   Promotes a group of students at a time based on the current year to the next year of the academic year period.
    ///   Also checks requisites in an option basis.
    /// </summary>
    /// <response code="200">
    ///   Enlisting class schedules and promotion of students to their next academic year level is successful.
    /// </response>
    /// <returns>
    ///   Promotion is successful.
    /// </returns>
    [BasicAuthenticationFilter]
    [HttpPost, Route("enlistall")]
    public async Task<IHttpActionResult> EnlistAll() {
      RequestEnlistAll x = await TWebUtil.RequestJson<RequestEnlistAll>(Request);
      // Exceptions from EnlistAll propagate to the Web API pipeline rather than being turned into
      // an ErrorResult.
      await Task.Run(() => Enroll2.EnlistAll(x));
      return Ok();

    }

    [HttpPost, Route("enrolldata")]
    public async Task<IHttpActionResult> GetEnrollData() {
      /// <summary>
      ///   Gathers information from the students list, including the ledger, course, contact details, 
      /// </summary>
      /// <response code="200">
      ///   Successfully gathered enrollment information of students.
      /// </response>
      try {
        RequestEnrollData x = await TWebUtil.RequestJson<RequestEnrollData>(Request);
        DataTable? dataSource = null;

        // EnrollDataNewOld hands its table back through the ref argument; its return value is
        // discarded.
        _ = await Task.Run(() => TSqlBasics.EnrollDataNewOld(Connection, x.Sub, x.Period, x.Level, x.Course, x.PeriodTerm, x.PeriodStart, x.AutoEval, x.EnrollMinBal, ref dataSource));

        // The 26 slots are filled by position. Index 8 is never assigned and stays null, so
        // clients that map columns by index must allow for that gap.
        string[] header = new string[26];
        header[0] = ResourceStrings.LookupString(100493);
        header[1] = ResourceStrings.LookupString(100429);
        header[2] = ResourceStrings.LookupString(57132);
        header[3] = ResourceStrings.LookupString(100602);
        header[4] = ResourceStrings.LookupString(100677);
        header[5] = ResourceStrings.LookupString(100673);
        header[6] = ResourceStrings.LookupString(100760);
        header[7] = ResourceStrings.LookupString(100749);
        header[9] = ResourceStrings.LookupString(57236);
        header[10] = ResourceStrings.LookupString(100734);
        header[11] = ResourceStrings.LookupString(101337);
        header[12] = ResourceStrings.LookupString(101324);
        header[13] = ResourceStrings.LookupString(101249);
        header[14] = ResourceStrings.LookupString(100958);
        header[15] = ResourceStrings.LookupString(101310);
        header[16] = ResourceStrings.LookupString(106914);
        header[17] = ResourceStrings.LookupString(106918);
        header[18] = ResourceStrings.LookupString(101191);
        header[19] = ResourceStrings.LookupString(101208);
        header[20] = ResourceStrings.LookupString(101175);
        header[21] = ResourceStrings.LookupString(101196);
        header[22] = ResourceStrings.LookupString(101152);
        header[23] = ResourceStrings.LookupString(101132);
        header[24] = ResourceStrings.LookupString(101121);
        header[25] = ResourceStrings.LookupString(101102);
        return Ok(new { header = header, data = ""});
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }
  }
}
