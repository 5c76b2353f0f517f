using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Jil;
using MessagePack;
using MySqlConnector;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers {

  public class SchedController : ApiController {

    /// <summary>
    /// One static connection helper is shared by every request this controller handles.
    /// </summary>
    private static readonly TConnection conn = new TConnection();

    /// <summary>
    /// Keys 0 to 3 fix the MessagePack field positions. Renumbering them changes the serialized
    /// layout that readers depend on.
    /// </summary>
    [MessagePackObject]
    public class SchedWizPeriodRec {
      [Key(0)] public ushort Period;
      [Key(1)] public byte Dept;
      [Key(2)] public Int32 Start;
      [Key(3)] public Int32 End;
    }

    public class RequestSchedWizPeriod {
      public ushort Period;
      public byte Dept;
    }

    [Route("schedwizperiod"), HttpPost]
    public async Task<IHttpActionResult> SchedWizPeriod() {
      try {
        var rec = await TWebUtil.RequestJson<RequestSchedWizPeriod>(Request);
        // The cache key always has Id 1, so one cached list serves every period and department.
        // Filtering by request happens in memory below.
        List<SchedWizPeriodRec> list = TLookup.ObjectCache.GetOrAddX(new LookupObject {
          Id = 1,
          ObjectIndex = Lookup.Object_SchedWizPeriod
        }, (cmd, lookup) => {
          List<SchedWizPeriodRec> recs = new List<SchedWizPeriodRec>();
          using (MySqlDataReader reader = TConnection.NewReader(cmd, ada.gck(87756))) {
            while (reader.Read()) {
                recs.Add(new SchedWizPeriodRec {
                  Period = reader.GetUInt16(0),
                  Dept = reader.GetByte(1),
                  Start = reader.GetInt32(2),
                  End = reader.GetInt32(3)
                });
            }
          }
          return recs;
        });
        ushort period = rec.Period;
        byte dept = rec.Dept;
        Int32 nowInt = TDateTime.NowInt();
        foreach (SchedWizPeriodRec sp in list) {
          // A record with Dept 0 applies to every department. The window is inclusive at both
          // ends, and Start and End must use the same encoding as TDateTime.NowInt. The first
          // match returns 1, and an empty list or no match returns 0.
          if (sp.Period == period && (sp.Dept == dept || sp.Dept == 0) && sp.Start <= nowInt &&
                  sp.End >= nowInt) {
            return TWebUtil.OkJson(1);
          }
        }
        return TWebUtil.OkJson(0);
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public class RequestSchedClasses {
      public ushort Period;
      public ushort Section;
    }

    [Route("schedclasses"), HttpPost]
    public async Task<IHttpActionResult> SchedClasses() {
      try {
        var rec = await TWebUtil.RequestJson<RequestSchedClasses>(Request);
        MySqlParameter prmPeriod = TConnection.Parameter(ada.gck(86297), MySqlDbType.UInt16, rec.Period);
        MySqlParameter prmSection = TConnection.Parameter(ada.gck(86368), MySqlDbType.UInt16, rec.Section);
        CacheUIntKey<SubjectCacheRec> subjectCache = Lookup.SubjectCache;
        var list = new List<SchedClassesRec>();
        using (new PooledReaderCommand(conn, out MySqlDataReader dataReader, out MySqlCommand cmd, ada.gck(86376),
                  prmPeriod, prmSection)) {
          var reader = new MyReader(dataReader);
          while (reader.Read()) {
            uint cs = reader.GetUInt32(0);
            ushort ci = reader.GetUInt16(1);
            ushort cr = reader.GetUInt16(2);
            byte cn = reader.GetByte(3);
            byte ad = reader.GetByte(4);
            ushort sd = reader.GetUInt16(5);
            ClassCacheRec clsRec = Lookup.ClassCache.GetOrAdd(cmd, cs);
            ushort ccsub = clsRec.Subject;
            string ccd = clsRec.Code;
            uint mi = clsRec.MergeIn;
            byte ad0 = clsRec.Dept;
            SubjectCacheRec subRec = subjectCache.GetOrAdd(cmd, ccsub);
            byte f9ap = subRec.IsParent;
            byte f9no = subRec.Form9;
            byte f9ty = TLookup.GetByte(cmd, Lookup.Table_Form9, Lookup.Field_Type, f9no);
            Form9Type f9typ = (Form9Type)f9ty;
            // Merged-subject classes keep only parent-subject rows, and averaged-subject classes
            // keep only non-parent rows. Every other Form 9 type keeps both.
            if (f9typ == Form9Type.MergedSubjects && f9ap == 0) {
              continue;
            }
            if (f9typ == Form9Type.AveragedSubjects && f9ap == 1) {
              continue;
            }
            string mclsd, msecd, msubd, sdnm;
            // MergeIn 0 means no merge target, and the merge columns become empty strings.
            if (mi == 0) {
              mclsd = msecd = msubd = string.Empty;
            } else {
              ClassCacheRec mclsRec = Lookup.ClassCache.GetOrAdd(cmd, mi);
              // A merge target that cannot be found also leaves the merge columns empty instead of
              // failing the whole list.
              if (mclsRec == null) {
                mclsd = msecd = msubd = string.Empty;
              } else {
                ushort msubn = mclsRec.Subject;
                mclsd = mclsRec.Code;
                ushort msecn = mclsRec.Section;
                msecd = TLookup.GetString(cmd, Lookup.Table_Section, Lookup.Field_Code, msecn);
                msubd = subjectCache.GetOrAdd(cmd, msubn).Code;
              }
            }
            string[] sdRow = TLookup.GetRow(cmd, Lookup.Table_Sched, sd);
            sdnm = TLookup.GetString(sdRow, Lookup.Table_Sched, Lookup.Field_Name);
            ushort sdtm = TLookup.GetUShort(sdRow, Lookup.Table_Sched, Lookup.Field_DayTime);
            list.Add(new SchedClassesRec {
              ClassId = cs,
              ClassSubj = ccsub,
              ClassCd = ccd,
              SubjCd = subRec.Code,
              SubjNm = subRec.Name,
              IsParent = subRec.IsParent,
              LecHrs = subRec.LecHours,
              LabHrs = subRec.LabHours,
              LoadUnits = subRec.LoadUnits,
              Inst = ci,
              Room = cr,
              No = cn,
              Dept = ad0,
              MergeIn = mi,
              MClassCd = mclsd,
              MSectCd = msecd,
              MSubjCd = msubd,
              F9Id = f9no,
              F9Type = (byte)f9typ,
              IsLab = ad == 1,
              Sched = sdnm,
              DayTime = sdtm
            });
          }
        }
        return TWebUtil.OkJson(list);
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public class RequestGetClassSch {
      public string Field;
      public ushort Value;
      public ushort Period;
      public ushort Section;
    }

    [Route("getclasssch"), HttpPost]
    public async Task<IHttpActionResult> GetClassSch() {
      try {
        var rec = await TWebUtil.RequestJson<RequestGetClassSch>(Request);
        // Field is concatenated into the SQL text, so only letters, digits, underscore and dot are
        // accepted. A null or empty Field passes the check and adds nothing to the text.
        if (!string.IsNullOrEmpty(rec.Field) &&
                !rec.Field.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.')) {
          return new ErrorResult(new ArgumentException("Invalid field name."));
        }
        MySqlParameter prmValue = TConnection.Parameter(ada.gck(86048), MySqlDbType.UInt16, rec.Value);
        MySqlParameter prmPeriod = TConnection.Parameter(ada.gck(86058), MySqlDbType.UInt16, rec.Period);
        // The batch comes from the section row rather than from the request.
        byte batch = TLookup.GetByteX(Lookup.Table_Section, Lookup.Field_Batch, rec.Section);
        MySqlParameter prmBatch = TConnection.Parameter(ada.gck(86061), MySqlDbType.UByte, batch);
        var list = new List<string[]>();
        using (new PooledReaderCommand(conn, out MySqlDataReader reader, out MySqlCommand _,
                  ada.gck(86071) + rec.Field + ada.gck(86190), prmPeriod, prmValue, prmBatch)) {
          TSql.ReadAll(reader, list);
        }
        return TWebUtil.OkJson(list);
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public struct RequestClassScheds {
      public ushort Period;
      public ushort Section;
      public ushort Inst;
      public ushort Course;
      public ushort Dept;
      public ushort Subject;
      public ushort Room;
      public string Code;
      public string Cond;
      public byte CourseNo;
    }

    public struct SchedClassesRec {
      public uint ClassId;
      public ushort ClassSubj;
      public string ClassCd;
      public string SubjCd;
      public string SubjNm;
      public byte IsParent;
      public ushort LecHrs;
      public ushort LabHrs;
      public ushort LoadUnits;
      public ushort Inst;
      public ushort Room;
      public byte No;
      public byte Dept;
      public uint MergeIn;
      public string MClassCd;
      public string MSectCd;
      public string MSubjCd;
      public byte F9Id;
      public byte F9Type;
      public bool IsLab;
      public string Sched;
      public ushort DayTime;
    }

    [Route("classscheds"), HttpPost]
    public async Task<IHttpActionResult> ClassScheds() {
      try {
        var rec = await TWebUtil.RequestJson<RequestClassScheds>(Request);
        bool courseNo1 = rec.CourseNo == 1;
        CacheUIntKey<ClassCacheRec> classCache = Lookup.ClassCache;
        CacheUIntKey<SubjectCacheRec> subjectCache = Lookup.SubjectCache;
        var list = new List<string[]>();
        MySqlParameter prmPeriod = TConnection.Parameter(ada.gck(82570), MySqlDbType.UInt16, rec.Period);
        MySqlParameter prmSection = TConnection.Parameter(ada.gck(82573), MySqlDbType.UInt16, rec.Section);
        MySqlParameter prmInst = TConnection.Parameter(ada.gck(82581), MySqlDbType.UInt16, rec.Inst);
        MySqlParameter prmCourse = TConnection.Parameter(ada.gck(82590), MySqlDbType.UInt16, rec.Course);
        MySqlParameter prmDept = TConnection.Parameter(ada.gck(82657), MySqlDbType.UInt16, rec.Dept);
        MySqlParameter prmSubject = TConnection.Parameter(ada.gck(82666), MySqlDbType.UInt16, rec.Subject);
        MySqlParameter prmRoom = TConnection.Parameter(ada.gck(82674), MySqlDbType.UInt16, rec.Room);
        // The class code passes through Program.ClassCodeEx before it is bound.
        MySqlParameter prmCode = TConnection.Parameter(ada.gck(82679), MySqlDbType.VarChar, Program.ClassCodeEx(rec.Code));
        using (new PooledReaderCommand(conn, out MySqlDataReader reader, out MySqlCommand cmd,
                  ada.gck(82863) + rec.Cond + ada.gck(82525), prmPeriod, prmSection, prmInst,
                  prmCourse, prmDept, prmSubject, prmRoom, prmCode)) {
          int ix = courseNo1 ? 1 : 0;
          // CourseNo 1 adds the course-number column at index 2 and shifts every later column
          // right by one. A row has 28 columns normally and 29 with it, so the subject name lands
          // in row[2] or row[3].
          int cols = 28 + ix;
          while (reader.Read()) {
            uint classId = reader.GetUInt32(0);
            object sobj = reader[1];
            uint detailId;
            ushort loadUnits, hours, schedId, rmId, instId;
            byte lab, no;
            // A DBNull in column 1 sets every detail value to 0, so the schedule, room and
            // instructor lookups below run with id 0.
            if (sobj == DBNull.Value) {
              detailId = 0;
              loadUnits = hours = schedId = rmId = instId = 0;
              lab = no = 0;
            } else {
              detailId = Convert.ToUInt32(sobj);
              loadUnits = reader.GetUInt16(2);
              hours = reader.GetUInt16(3);
              schedId = reader.GetUInt16(4);
              rmId = reader.GetUInt16(5);
              instId = reader.GetUInt16(6);
              lab = reader.GetByte(7);
              no = reader.GetByte(8);
            }
            ClassCacheRec classRec = classCache.GetOrAdd(cmd, classId);
            SubjectCacheRec subjRec = subjectCache.GetOrAdd(cmd, classRec.Subject);
            string sched = TLookup.GetString(cmd, Lookup.Table_Sched, Lookup.Field_Name, schedId) + ada.gck(82680) +
              TLookup.GetString(cmd, Lookup.Table_Room, Lookup.Field_Code, rmId);
            // The merge text is built only when MergeIn is non-zero.
            string merge = classRec.MergeIn == 0 ? string.Empty : Enroll.MergeInStr(cmd, classId, classRec.MergeIn);
            var row = new string[cols];
            row[0] = classRec.Code;
            row[1] = subjRec.Code;
            if (courseNo1) {
              row[2] = subjRec.CourseNo;
            }
            row[2 + ix] = subjRec.Name;
            row[3 + ix] = classRec.Units.ToString();
            row[4 + ix] = loadUnits.ToString();
            row[5 + ix] = classRec.TfUnits.ToString();
            row[6 + ix] = classRec.LecUnits.ToString();
            row[7 + ix] = classRec.LabUnits.ToString();
            row[8 + ix] = hours.ToString();
            row[9 + ix] = sched;
            row[10 + ix] = TLookup.GetString(cmd, Lookup.Table_Inst, Lookup.Field_CallName, instId);
            row[11 + ix] = merge;
            row[12 + ix] = classRec.Minimum.ToString();
            row[13 + ix] = classRec.Maximum.ToString();
            row[14 + ix] = classRec.Special.ToString();
            row[15 + ix] = classRec.Petitioned.ToString();
            row[16 + ix] = lab.ToString();
            row[17 + ix] = subjRec.NoTuition.ToString();
            row[18 + ix] = subjRec.NoGrade.ToString();
            row[19 + ix] = classRec.Dissolved.ToString();
            row[20 + ix] = classId.ToString();
            row[21 + ix] = classRec.Section.ToString();
            row[22 + ix] = classRec.Subject.ToString();
            row[23 + ix] = classRec.Dept.ToString();
            row[24 + ix] = instId.ToString();
            row[25 + ix] = schedId.ToString();
            row[26 + ix] = detailId.ToString();
            row[27 + ix] = no.ToString();
            list.Add(row);
          }
        }
        return TWebUtil.OkJson(list);
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public class RequestClassCodeInfo {
      public ushort Period;
      public string ClassCode;
      public bool OtherClasses;
    }

    public class ClassCodeInfoRec {
      public uint ClassId;
      public ushort SectionId;
      public string SectionCode;
      public ushort SubjectId;
      public string SubjectCode;
      public string SubjectName;
      public ushort InstId;
      public string InstName;
      public string Schedule;
      public ushort RoomId;
      public uint MergeIn;
      public List<string> OtherClasses;
    }

    [Route("classcodeinfo"), HttpPost]
    public async Task<IHttpActionResult> ClassCodeInfo() {
      try {
        var rec = await TWebUtil.RequestJson<RequestClassCodeInfo>(Request);
        MySqlParameter prmPeriod = TConnection.Parameter(ada.gck(86149), MySqlDbType.UInt16, rec.Period);
        MySqlParameter prmCode = TConnection.Parameter(ada.gck(86156), MySqlDbType.VarChar, rec.ClassCode);
        using (new PooledReaderCommand(conn, out MySqlDataReader dataReader, out MySqlCommand cmd, ada.gck(86161),
                  prmPeriod, prmCode)) {
          var reader = new MyReader(dataReader);
          // Only the first matching row is used. No row returns a null result.
          if (reader.Read()) {
            uint classId = reader.GetUInt32(0);
            ushort instId = reader.GetUInt16(1);
            ushort schedId = reader.GetUInt16(2);
            ushort rmId = reader.GetUInt16(3);
            ClassCacheRec classRec = Lookup.ClassCache.GetOrAdd(cmd, classId);
            SubjectCacheRec subjRec = Lookup.SubjectCache.GetOrAdd(cmd, classRec.Subject);
            string sched = TLookup.GetString(cmd, Lookup.Table_Sched, Lookup.Field_Name, schedId);
            string room = TLookup.GetString(cmd, Lookup.Table_Room, Lookup.Field_Code, rmId);
            string[] secrow = TLookup.GetRow(cmd, Lookup.Table_Section, classRec.Section);
            ushort course = TLookup.GetUShort(secrow, Lookup.Table_Section, Lookup.Field_Course);
            var rslt = new ClassCodeInfoRec {
              ClassId = classId,
              SectionId = (ushort)classRec.Section,
              SectionCode = TLookup.GetString(secrow, Lookup.Table_Section, Lookup.Field_Code),
              SubjectId = classRec.Subject,
              SubjectCode = subjRec.Code,
              SubjectName = subjRec.Name,
              InstId = instId,
              InstName = TLookup.GetString(cmd, Lookup.Table_Inst, Lookup.Field_Name, instId),
              Schedule = sched + (room.Length == 0 ? string.Empty : (ada.gck(86902) + room)),
              RoomId = rmId,
              MergeIn = classRec.MergeIn,
              OtherClasses = !rec.OtherClasses ? null : Sched.OtherClasses(cmd, (ushort)rec.Period, classRec.Subject,
                        classId, course),
            };
            return TWebUtil.OkJson(rslt);
          }
        }
        return TWebUtil.OkNull();
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public class RequestOtherClasses {
      public ushort Period;
      public ushort Subject;
      public uint ClassId;
      public ushort Course;
    }

    [Route("otherclasses"), HttpPost]
    public async Task<IHttpActionResult> OtherClasses() {
      try {
        var rec = await TWebUtil.RequestJson<RequestOtherClasses>(Request);
        return TWebUtil.OkJson(conn.ExecFunc(cmd => Sched.OtherClasses(cmd, rec.Period, rec.Subject,
                  rec.ClassId, rec.Course)));
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public class RequestMergeClass {
      public uint MotherId;
      public uint ClassId;
      public ushort SectionId;
      public byte SectionIgnore;
      public ushort PeriodId;
      public ushort UserId;
      public byte UserType;
      public byte ActForm;
      public string ActInfo;
    }

    [TWebApi.BasicAuthenticationFilter, Route("mergeclass"), HttpPost]
    public async Task<IHttpActionResult> MergeClass() {
      try {
        var rec = await TWebUtil.RequestJson<RequestMergeClass>(Request);
        MySqlParameter prmMotherId = TConnection.Parameter(ada.gck(86900), MySqlDbType.UInt32, rec.MotherId);
        MySqlParameter prmClass = TConnection.Parameter(ada.gck(86904), MySqlDbType.UInt32, rec.ClassId);
        MySqlParameter section = TConnection.Parameter(ada.gck(86908), MySqlDbType.UInt16, rec.SectionId);
        var list = new List<ushort[]>();
        string cond = string.Empty;
        using (new PooledCommand(conn, out MySqlCommand mergeCmd)) {
          using (new PooledReader(conn, out MySqlDataReader reader, ada.gck(86848), prmMotherId)) {
            while (reader.Read()) {
              byte ii = reader.GetByte(2);
              byte dd = reader.GetByte(3);
              byte pp = reader.GetByte(4);
              cond += ada.gck(86929) + ii.ToString() + string.Format(ada.gck(86942), dd, pp);
              list.Add(new ushort[] { reader.GetUInt16(0), reader.GetUInt16(1), ii, dd, pp, reader.GetByte(5), reader.GetByte(6) });
            }
            // A mother class with no schedule rows returns an info message, and nothing is
            // written.
            if (cond.Length == 0) {
              return new InfoResult(ada.gck(86538));
            }
            // SectionIgnore 0 means the mother's schedule is checked against the section. Any
            // overlap returns the conflict text before any merge statement runs.
            if (rec.SectionIgnore == 0) {
              Sched.PeriodCondOver(mergeCmd, rec.PeriodId, ada.gck(86628), rec.SectionId, out string condover,
                    out var over);
              object objexist = TConnection.NewScalar(mergeCmd, ada.gck(86636) + condover + ada.gck(86610) +
                        cond.Substring(4) + ada.gck(86613), over.ToArray());
              if (objexist != null) {
                string conflict = Program.ConflictMsg(mergeCmd, objexist, ada.gck(86628));
                return new InfoResult(conflict);
              }
            }
            // These four statements run in this order, after all checks have passed.
            TConnection.NewNonQuery(mergeCmd, ada.gck(86691), prmMotherId, prmClass);
            TConnection.NewNonQuery(mergeCmd, ada.gck(86682), prmClass, prmMotherId);
            TConnection.NewNonQuery(mergeCmd, ada.gck(85329), prmClass, section, prmMotherId);
            TConnection.NewNonQuery(mergeCmd, ada.gck(84993), prmMotherId, prmClass);
          }
          // Both classes' cache entries are dropped after the writes so later reads see the merged
          // state.
          Lookup.ClassCache.Delete(rec.MotherId);
          Lookup.ClassCountCache.Delete(rec.MotherId);
          Lookup.ClassCache.Delete(rec.ClassId);
          Lookup.ClassCountCache.Delete(rec.ClassId);
          TSql.UserAct(mergeCmd, rec.UserId, rec.UserType, rec.ActForm, (byte)2, 0, rec.ActInfo);
          // The mother's schedule rows are returned with byte columns widened to ushort.
          return Ok(JSON.Serialize(list));
        }
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public class RequestChangeClassInst {
      public uint Class;
      public byte No;
      public ushort Period;
      public ushort Inst;
      public byte Batch;
      public ushort UserId;
    }

    [Route("changeclassinst"), HttpPost, TWebApi.BasicAuthenticationFilter]
    public async Task<IHttpActionResult> ChangeClassInst() {
      try {
        var rec = await TWebUtil.RequestJson<RequestChangeClassInst>(Request);
        MySqlParameter prmCls = TConnection.Parameter(ada.gck(85083), MySqlDbType.UInt32, rec.Class);
        MySqlParameter prmNo = TConnection.Parameter(ada.gck(85085), MySqlDbType.UByte, rec.No);
        MySqlParameter prmInst = TConnection.Parameter(ada.gck(85163), MySqlDbType.UInt16, rec.Inst);
        MySqlParameter prmBatch = TConnection.Parameter(ada.gck(85164), MySqlDbType.UByte, rec.Batch);
        MySqlParameter prmDybt = TConnection.Parameter(ada.gck(85174), MySqlDbType.UByte, 0);
        MySqlParameter prmFrtm = TConnection.Parameter(ada.gck(85178), MySqlDbType.UByte, 0);
        MySqlParameter prmTotm = TConnection.Parameter(ada.gck(85180), MySqlDbType.UByte, 0);
        using (new PooledReaderCommand(conn, out MySqlDataReader reader, out MySqlCommand cmd, ada.gck(85120),
                  prmCls, prmNo)) {
          // Conflict checks are skipped entirely when the instructor is flagged to ignore
          // conflicts.
          bool cnf = !TLookup.GetBoolean(cmd, Lookup.Table_Inst, Lookup.Field_IgnoreConflict, rec.Inst);
          while (reader.Read()) {
            // The same parameter objects are reused, so each row's day and times overwrite the
            // previous values before the check.
            prmDybt.Value = reader.GetByte(0);
            prmFrtm.Value = reader.GetByte(1);
            prmTotm.Value = reader.GetByte(2);
            if (cnf) {
              Sched.PeriodCondOver(cmd, rec.Period, ada.gck(85163), rec.Inst, out string condover, out var over);
              // The batch, day and time parameters are appended to the ones PeriodCondOver
              // produced, so each check sees the current row.
              over.AddRange(new MySqlParameter[] { prmBatch, prmDybt, prmFrtm, prmTotm });
              object objexist = TConnection.NewScalar(cmd, ada.gck(85185) + condover + ada.gck(85799), over.ToArray());
              // The first conflicting row ends the request with a message, before any update is
              // issued.
              if (objexist != null) {
                string confl = TLookup.GetString(cmd, Lookup.Table_Inst, Lookup.Field_Code, rec.Inst);
                return TWebUtil.OkJson<string>(Program.ConflictMsg(cmd, objexist, ada.gck(85898) + confl +
                          ada.gck(85914)));
              }
            }
          }
          // These updates run only after every schedule row of the class number has passed the
          // check.
          TConnection.NewNonQuery(cmd, ada.gck(85919), prmInst, prmCls, prmNo);
          TConnection.NewNonQuery(cmd, ada.gck(85976), prmInst, prmCls, prmNo);
          TConnection.NewNonQuery(cmd, ada.gck(85533), prmCls, prmInst);
          TConnection.NewNonQuery(cmd, ada.gck(85673), prmInst, prmCls);
          string cod = Enroll.ClassCode(Lookup.ClassCache.GetOrAdd(cmd, rec.Class).Code);
          TSql.UserAct(SchedController.conn, rec.UserId, 2, 150, 2, 0, string.Format(ada.gck(85663), rec.Period,
                    cod, rec.Inst));
        }
        // An empty string signals success. A conflict also comes back as an OK response, carrying
        // non-empty text.
        return TWebUtil.OkJson(string.Empty);
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public class RequestChangeClassRoom {
      public uint Class;
      public byte No;
      public ushort Period;
      public ushort Room;
      public byte Batch;
      public ushort UserId;
    }

    [Route("changeclassroom"), HttpPost, TWebApi.BasicAuthenticationFilter]
    public async Task<IHttpActionResult> ChangeClassRoom() {
      try {
        var rec = await TWebUtil.RequestJson<RequestChangeClassRoom>(Request);
        MySqlParameter prmCls = TConnection.Parameter(ada.gck(85739), MySqlDbType.UInt32, rec.Class);
        MySqlParameter prmNo = TConnection.Parameter(ada.gck(85741), MySqlDbType.UByte, rec.No);
        MySqlParameter prmRoom = TConnection.Parameter(ada.gck(85755), MySqlDbType.UInt16, rec.Room);
        MySqlParameter prmBatch = TConnection.Parameter(ada.gck(85756), MySqlDbType.UByte, rec.Batch);
        MySqlParameter prmDybt = TConnection.Parameter(ada.gck(85702), MySqlDbType.UByte, 0);
        MySqlParameter prmFrtm = TConnection.Parameter(ada.gck(85706), MySqlDbType.UByte, 0);
        MySqlParameter prmTotm = TConnection.Parameter(ada.gck(85708), MySqlDbType.UByte, 0);
        using (new PooledReaderCommand(conn, out MySqlDataReader reader, out MySqlCommand cmd, ada.gck(85712),
                  prmCls, prmNo)) {
          // Room conflicts are skipped when the room is flagged to ignore conflicts.
          bool cnf = !TLookup.GetBoolean(cmd, Lookup.Table_Room, Lookup.Field_IgnoreConflict, rec.Room);
          while (reader.Read()) {
            prmDybt.Value = reader.GetByte(0);
            prmFrtm.Value = reader.GetByte(1);
            prmTotm.Value = reader.GetByte(2);
            if (cnf) {
              Sched.PeriodCondOver(cmd, rec.Period, ada.gck(85755), rec.Room, out string condover, out var over);
              over.AddRange(new MySqlParameter[] { prmBatch, prmDybt, prmFrtm, prmTotm });
              object objexist = TConnection.NewScalar(cmd, ada.gck(84241) + condover + ada.gck(84343), over.ToArray());
              // The first conflicting row returns a message, and no room update is written.
              if (objexist != null) {
                string confl = TLookup.GetString(cmd, Lookup.Table_Room, Lookup.Field_Code, rec.Room);
                return TWebUtil.OkJson<string>(Program.ConflictMsg(cmd, objexist, ada.gck(84442) + confl +
                          ada.gck(84000)));
              }
            }
          }
          TConnection.NewNonQuery(cmd, ada.gck(84005), prmRoom, prmCls, prmNo);
          TConnection.NewNonQuery(cmd, ada.gck(84070), prmRoom, prmCls, prmNo);
          string cod = Enroll.ClassCode(Lookup.ClassCache.GetOrAdd(cmd, rec.Class).Code);
          TSql.UserAct(SchedController.conn, rec.UserId, 2, 150, 2, 0, string.Format(ada.gck(84131), rec.Period,
                    cod, rec.Room));
        }
        return TWebUtil.OkJson(string.Empty);
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public class RequestDeleteSched {
      public uint Class;
      public byte No;
      public uint MergeId;
      public ushort Inst;
      public ushort Period;
      public ushort UserId;
    }

    [Route("deletesched"), HttpPost, BasicAuthenticationFilter]
    public async Task<IHttpActionResult> DeleteSched() {
      try {
        var rec = await TWebUtil.RequestJson<RequestDeleteSched>(Request);
        MySqlParameter prmCls = TConnection.Parameter(ada.gck(84143), MySqlDbType.UInt32, rec.Class);
        MySqlParameter prmNo = TConnection.Parameter(ada.gck(84145), MySqlDbType.UByte, rec.No);
        var over = new MySqlParameter[] { prmCls, prmNo };
        // A merged class takes this branch and returns early, so the four-statement delete and the
        // activity log below do not run for it.
        if (rec.MergeId != 0) {
          conn.ExecNonQuery(ada.gck(84148), prmCls);
          Lookup.ClassCache.Delete(rec.Class);
          Lookup.ClassCountCache.Delete(rec.Class);
          MySqlParameter prmMId = TConnection.Parameter(ada.gck(84195), MySqlDbType.UInt32, rec.MergeId);
          // Convert.ToInt32 turns a null scalar into 0, so no result also takes this branch. Cache
          // entries are dropped for every class the id query returns for the merge id.
          if (Convert.ToInt32(conn.ExecScalar(ada.gck(84199), prmMId)) <= 1) {
            conn.ExecNonQuery(ada.gck(84187), prmMId);
            foreach (uint cid in TSql.QueryIds(conn, ada.gck(84741), prmMId)) {
              Lookup.ClassCache.Delete(cid);
              Lookup.ClassCountCache.Delete(cid);
            }
          } else if (rec.Class == rec.MergeId) {
            // Convert.ToUInt32 of a null scalar gives 0.
            uint mid = Convert.ToUInt32(conn.ExecScalar(ada.gck(84845), prmMId));
            conn.ExecNonQuery(ada.gck(84905), TConnection.Parameter(ada.gck(84894), MySqlDbType.UInt32, mid),
                      prmMId);
            foreach (uint cid in TSql.QueryIds(conn, ada.gck(84741), prmMId)) {
              Lookup.ClassCache.Delete(cid);
              Lookup.ClassCountCache.Delete(cid);
            }
          }
          conn.ExecNonQuery(ada.gck(84962), prmCls);
          conn.ExecNonQuery(ada.gck(84938), prmCls);
          // Cache entries are cleared again because the two statements above change the class
          // after the first clearing.
          Lookup.ClassCache.Delete(rec.Class);
          Lookup.ClassCountCache.Delete(rec.Class);
          Lookup.InstLoadUnitsCache.Delete(new InstPeriodRec { Inst = rec.Inst, Period = rec.Period });
          // The merged path returns the same success text as the normal delete path.
          return TWebUtil.OkJson(ada.gck(84530));
        }
        // Each of the four statements receives the same class-and-number parameter pair.
        using (new PooledCommand(conn, out MySqlCommand cmd)) {
          TConnection.NewNonQuery(cmd, ada.gck(84529), over);
          TConnection.NewNonQuery(cmd, ada.gck(84580), over);
          TConnection.NewNonQuery(cmd, ada.gck(84571), over);
          TConnection.NewNonQuery(cmd, ada.gck(84625), over);
          Lookup.ClassCache.Delete(rec.Class);
          Lookup.ClassCountCache.Delete(rec.Class);
          Lookup.InstLoadUnitsCache.Delete(new InstPeriodRec { Inst = rec.Inst, Period = rec.Period });
          // The class code is read after the cache entry was dropped above.
          string cod = Enroll.ClassCode(Lookup.ClassCache.GetOrAdd(cmd, rec.Class).Code);
          TSql.UserAct(cmd, rec.UserId, 2, 150, 3, 0, string.Format(ada.gck(84687), rec.Period, cod, rec.Inst));
        }
        return TWebUtil.OkJson(ada.gck(84530));
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public class RequestSaveSched {
      public ushort Period;
      public uint Class;
      public ushort Section;
      public byte SectionIgnore;
      public ushort Inst;
      public byte InstIgnore;
      public ushort Room;
      public byte RoomIgnore;
      public string Sched;
      public ushort DayTime;
      public ushort LoadUnits;
      public ushort Hours;
      public byte Lab;
      public byte No;
      public SchedLookup[] Lookup;
      public string Cond;
      public ushort UserId;
    }

    [Route("savesched"), HttpPost, BasicAuthenticationFilter]
    public async Task<IHttpActionResult> SaveSched() {
      try {
        var rec = await TWebUtil.RequestJson<RequestSaveSched>(Request);
        var prmPeriod = TConnection.Parameter(ada.gck(82992), MySqlDbType.UInt16, rec.Period);
        var prmClass = TConnection.Parameter(ada.gck(83003), MySqlDbType.UInt32, rec.Class);
        var section = TConnection.Parameter(ada.gck(83005), MySqlDbType.UInt16, rec.Section);
        var inst = TConnection.Parameter(ada.gck(82949), MySqlDbType.UInt16, rec.Inst);
        var room = TConnection.Parameter(ada.gck(82958), MySqlDbType.UInt16, rec.Room);
        var no = TConnection.Parameter(ada.gck(82963), MySqlDbType.UByte, rec.No);
        // A DayTime of 0 skips every overlap check and lookup insert, runs one statement for the
        // class and number, then falls through to the common save.
        if (rec.DayTime == 0) { //tba sched
          conn.ExecNonQuery(ada.gck(82966), prmClass, no);
        } else {
          // The overlap checks run under the upgradeable read lock and the inserts under its write
          // lock. The state that was checked and the rows written therefore fall in the same lock
          // scope on lock 1.
          string msg = TUtil.LockInt.UpgradeableReadLock<string>(1, EnrollClassSched);

          string EnrollClassSched(TLock tlock) {
            using (new PooledCommand(conn, out MySqlCommand cmd)) {
              byte batch = TLookup.GetByte(cmd, Lookup.Table_Section, Lookup.Field_Batch, rec.Section);
              var prmBatch = TConnection.Parameter(ada.gck(84699), MySqlDbType.UByte, batch);
              if (rec.SectionIgnore == 0) { //check overlaps in section
                Sched.PeriodCondOver(cmd, rec.Period, ada.gck(84701), rec.Section, out string cond1, out var with1);
                with1.Add(prmBatch);
                object obj = TConnection.NewScalar(cmd, ada.gck(83237) + cond1 + ada.gck(83211) + rec.Cond +
                          ada.gck(83299), with1.ToArray());
                // A hit counts as a conflict only when DeleteOrphanClassDet returns true. When it
                // returns false, the save goes on as if nothing overlapped.
                if (obj != null && Enroll.DeleteOrphanClassDet(cmd, obj)) {
                  return Program.ConflictMsg(cmd, obj, ada.gck(84701));
                }
              }
              if (rec.InstIgnore == 0) { //check overlaps in instructor
                Sched.PeriodCondOver(cmd, rec.Period, ada.gck(83305), rec.Inst, out string cond2, out var with2);
                with2.Add(prmBatch);
                object obj = TConnection.NewScalar(cmd, ada.gck(83237) + cond2 + ada.gck(83211) + rec.Cond +
                          ada.gck(83299), with2.ToArray());
                if (obj != null && Enroll.DeleteOrphanClassDet(cmd, obj)) {
                  return Program.ConflictMsg(cmd, obj, ada.gck(83314));
                }
              }
              if (rec.RoomIgnore == 0) { //check overlaps in room
                Sched.PeriodCondOver(cmd, rec.Period, ada.gck(83321), rec.Room, out string cond3, out var with3);
                with3.Add(prmBatch);
                object obj = TConnection.NewScalar(cmd, ada.gck(83237) + cond3 + ada.gck(83211) + rec.Cond +
                          ada.gck(83299), with3.ToArray());
                if (obj != null && Enroll.DeleteOrphanClassDet(cmd, obj)) {
                  return Program.ConflictMsg(cmd, obj, ada.gck(83321));
                }
              }
              // Slots 5, 6 and 7 are placeholders that the loop below overwrites with each
              // lookup's day, start and end. Keep this order in step with those index writes.
              var over = new MySqlParameter[] {
                      prmPeriod,
                      prmClass,
                      section,
                      inst,
                      room,
                      TConnection.Parameter(ada.gck(83266), MySqlDbType.UByte, 0),
                      TConnection.Parameter(ada.gck(83270), MySqlDbType.UByte, 0),
                      TConnection.Parameter(ada.gck(83272), MySqlDbType.UByte, 0),
                      TConnection.Parameter(ada.gck(83276), MySqlDbType.UByte, rec.Lab),
                      prmBatch,
                      no
              };
              using (tlock.WriteLock()) {
                // An empty Lookup array writes no rows. A null one throws here and is reported
                // through ErrorResult.
                foreach (SchedLookup sl in rec.Lookup) {
                  over[5].Value = sl.Day;
                  over[6].Value = sl.Start;
                  over[7].Value = sl.End;
                  TConnection.NewNonQuery(cmd, ada.gck(83280), over);
                }
              }
              return string.Empty;
            }
          }

          // A non-empty msg is conflict text. It goes back as a normal OK response, and the class
          // update and detail save below are skipped.
          if (msg.Length > 0) {
            return TWebUtil.OkJson(msg);
          }
        }
        using (new PooledCommand(conn, out MySqlCommand cmd)) {
          // The schedule id returned here is bound into the detail row and written to the activity
          // log.
          ushort sid = Program.AddSched(cmd, rec.Sched, rec.DayTime);
          TConnection.NewNonQuery(cmd, ada.gck(83013), prmClass, TConnection.Parameter(ada.gck(83131), MySqlDbType.UInt16,
                    rec.DayTime));
          Lookup.ClassCache.Delete(rec.Class);
          Lookup.ClassCountCache.Delete(rec.Class);
          var prms = new MySqlParameter[] {
                  prmPeriod,
                  prmClass,
                  inst,
                  room,
                  TConnection.Parameter(ada.gck(83075), MySqlDbType.UInt16, sid),
                  TConnection.Parameter(ada.gck(83077), MySqlDbType.UInt16, rec.LoadUnits),
                  TConnection.Parameter(ada.gck(83091), MySqlDbType.UInt16, rec.Hours),
                  TConnection.Parameter(ada.gck(83093), MySqlDbType.UByte, rec.Lab),
                  no
          };
          // The save is an insert when no row exists yet for this class and number, and an update
          // otherwise.
          if (TConnection.NewScalar(cmd, ada.gck(83097), new MySqlParameter[] { prmClass, no }) == null) {
            TConnection.NewNonQuery(cmd, ada.gck(83155), prms);
          } else {
            TConnection.NewNonQuery(cmd, ada.gck(83881), prms);
          }
          TConnection.NewNonQuery(cmd, ada.gck(83513), new MySqlParameter[] { prmClass, inst });
          TConnection.NewNonQuery(cmd, ada.gck(83525), new MySqlParameter[] { inst, prmClass });
          // Load units for this instructor and period are invalidated because the detail row just
          // changed.
          Lookup.InstLoadUnitsCache.Delete(new InstPeriodRec { Inst = rec.Inst, Period = rec.Period });

          string cod = Enroll.ClassCode(Lookup.ClassCache.GetOrAdd(cmd, rec.Class).Code);
          TSql.UserAct(cmd, rec.UserId, 2, 150, 1, 0, string.Format(ada.gck(83643), rec.Period, cod, rec.Inst,
                    sid));

        }
        return TWebUtil.OkJson(ada.gck(83595));
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public class RequestGenClassCodes {
      public ushort Period;
      public byte Dept;
      public string Sched;
    }

    [Route("genclasscodes"), HttpPost, BasicAuthenticationFilter]
    public async Task<IHttpActionResult> GenClassCodes() {
      try {
        var rec = await TWebUtil.RequestJson<RequestGenClassCodes>(Request);
        MySqlParameter prmPeriod = TConnection.Parameter(ada.gck(82400), MySqlDbType.UInt16, rec.Period);
        MySqlParameter prmDept = TConnection.Parameter(ada.gck(82411), MySqlDbType.UByte, rec.Dept);
        MySqlParameter prmSched = TConnection.Parameter(ada.gck(82412), MySqlDbType.String, rec.Sched);
        MySqlParameter prmClass = TConnection.Parameter(ada.gck(82422), MySqlDbType.UInt32, 0);
        MySqlParameter prmEmpty = TConnection.Parameter(ada.gck(82421), MySqlDbType.String, string.Empty);
        string sched = rec.Sched;
        int count = 0;
        var codes = new List<(uint, string)>();
        using (new PooledReaderCommand(conn, out MySqlDataReader codeReader, out MySqlCommand codeCmd, ada.gck(82430),
                  prmPeriod, prmDept)) {
          while (codeReader.Read()) {
            codes.Add((codeReader.GetUInt32(0), codeReader.GetString(1)));
          }
          // The codes list is filled completely before any update is issued on codeCmd.
          foreach ((uint cid, string code) in codes) {
            prmClass.Value = cid;
            prmEmpty.Value = code;
            TConnection.NewNonQuery(codeCmd, ada.gck(81986), prmPeriod, prmEmpty, prmClass);
          }
        }
        var list = new List<uint>();
        using (new PooledReader(conn, out MySqlDataReader classReader, ada.gck(82059), prmPeriod, prmDept, prmSched)) {
          while (classReader.Read()) { // gather classes...
            list.Add(classReader.GetUInt32(0));
          }
        }

        void ClassCodesSub(MySqlCommand cmd) {
          string last = TConvert.ToString(TConnection.NewScalar(cmd, ada.gck(83598), prmPeriod, prmDept, prmSched));
          // The numeric part is everything after the first character of the last code. A last code
          // of "A0041" gives pix 41, so the next class gets sched + "0042". A blank result starts
          // numbering at 1, and a non-digit remainder makes int.Parse throw, which ends in
          // ErrorResult.
          int pix = string.IsNullOrWhiteSpace(last) ? 0 : int.Parse(last.Substring(1));
          foreach (uint cid in list) {
            prmClass.Value = cid;
            // PadLeft keeps at least four digits: 7 becomes "0007". Past 9999 the number simply
            // grows to five digits.
            prmEmpty.Value = sched + (++pix).ToString().PadLeft(4, '0');
            TConnection.NewNonQuery(cmd, ada.gck(82232), prmEmpty, prmClass);
            Lookup.ClassCache.Delete(cid);
            Lookup.ClassCountCache.Delete(cid);
            count++;
          }
        }

        // The count is shared by both passes, so the result totals the classes renumbered in each.
        conn.ExecAction(ClassCodesSub);
        var lst = new List<(uint, string)>();
        using (new PooledReaderCommand(conn, out MySqlDataReader mergeReader, out MySqlCommand _, ada.gck(82787),
                  prmPeriod, prmDept)) {
          while (mergeReader.Read()) {
            lst.Add((mergeReader.GetUInt32(0), mergeReader.GetString(1)));
          }
        }

        void ClassCodesMergeSub(MySqlCommand cmd) {
          string scd = string.Empty;
          foreach ((uint cid, string mis) in lst) {
            // Only a row whose mis equals the previous row's mis gets a new code, so the first
            // class in each run keeps its code. This relies on the query returning rows with equal
            // mis next to each other.
            if (mis == scd) {
              // The last code is read again on every hit, so each new code continues from the one
              // just written in this pass.
              string last = TConvert.ToString(TConnection.NewScalar(cmd, ada.gck(82273), prmPeriod, prmDept));
              int pix = string.IsNullOrWhiteSpace(last) ? 0 : int.Parse(last.Substring(1));
              prmClass.Value = cid;
              prmEmpty.Value = sched + (++pix).ToString().PadLeft(4, '0');
              TConnection.NewNonQuery(cmd, ada.gck(82363), prmEmpty, prmClass);
              Lookup.ClassCache.Delete(cid);
              Lookup.ClassCountCache.Delete(cid);
              count++;
            }
            scd = mis;
          }
        }

        conn.ExecAction(ClassCodesMergeSub);
        return TWebUtil.OkJson(count);
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public struct RequestWeeklySchedules {
      public ushort Period;
      public ushort Section;
      public ushort Inst;
      public ushort Room;
      public string Cond;
    }

    [Route("weeklyschedules"), HttpPost]
    public async Task<IHttpActionResult> WeeklySchedules() {
      try {
        var rec = await TWebUtil.RequestJson<RequestWeeklySchedules>(Request);
        CacheUIntKey<ClassCacheRec> classCache = Lookup.ClassCache;
        CacheUIntKey<SubjectCacheRec> subjectCache = Lookup.SubjectCache;
        // These maps turn ids into display text, so each id is looked up once per request. The
        // rows carry ids only.
        var sctl = new Dictionary<ushort, string>();
        var subj = new Dictionary<ushort, (string, string)>();
        var schd = new Dictionary<ushort, string>();
        var room = new Dictionary<ushort, string>();
        var inst = new Dictionary<ushort, string>();
        var list = new List<string[]>();
        using (new PooledReaderCommand(conn, out MySqlDataReader reader, out MySqlCommand cmd, ada.gck(82686) + rec.Cond + ada.gck(114096), TConnection.Parameter(ada.gck(114056), MySqlDbType.UInt16, rec.Period), TConnection.Parameter(ada.gck(114067), MySqlDbType.UInt16, rec.Section), TConnection.Parameter(ada.gck(114075), MySqlDbType.UInt16, rec.Inst), TConnection.Parameter(ada.gck(114076), MySqlDbType.UInt16, rec.Room))) {
          while (reader.Read()) {
            uint classId = reader.GetUInt32(0);
            ushort schedid = reader.GetUInt16(1);
            ushort rmid = reader.GetUInt16(2);
            ushort instid = reader.GetUInt16(3);
            byte no = reader.GetByte(4);
            byte dpt = reader.GetByte(5);
            byte pop = reader.GetByte(6);
            ClassCacheRec classRec = classCache.GetOrAdd(cmd, classId);
            if (!sctl.ContainsKey(classRec.Section)) {
              string s3 = TLookup.GetString(cmd, Lookup.Table_Section, Lookup.Field_Code, classRec.Section);
              sctl.Add(classRec.Section, s3);
            }
            if (!subj.ContainsKey(classRec.Subject)) {
              SubjectCacheRec subjectRec = subjectCache.GetOrAdd(cmd, classRec.Subject);
              subj.Add(classRec.Subject, (subjectRec.Code, subjectRec.Name));
            }
            if (!schd.ContainsKey(schedid)) {
              string s = TLookup.GetString(cmd, Lookup.Table_Sched, Lookup.Field_Name, schedid);
              schd.Add(schedid, s);
            }
            if (!room.ContainsKey(rmid)) {
              string s2 = TLookup.GetString(cmd, Lookup.Table_Room, Lookup.Field_Code, rmid);
              room.Add(rmid, s2);
            }
            if (!inst.ContainsKey(instid)) {
              string s4 = TLookup.GetString(cmd, Lookup.Table_Inst, Lookup.Field_CallName, instid);
              inst.Add(instid, s4);
            }
            var row = new string[9];
            row[0] = classRec.Code;
            row[1] = classRec.Section.ToString();
            row[2] = classRec.Subject.ToString();
            row[3] = schedid.ToString();
            row[4] = rmid.ToString();
            row[5] = instid.ToString();
            row[6] = no.ToString();
            row[7] = dpt.ToString();
            row[8] = pop.ToString();
            list.Add(row);
          }
        }
        return TWebUtil.OkJson(new { list, sctl, subj, schd, room, inst });
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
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

    [Route("createclasses"), HttpPost, BasicAuthenticationFilter]
    public async Task<IHttpActionResult> CreateClasses() {
      try {
        // The body is read as EnrollController.RequestCreateClasses, the type the Enroll creation
        // methods take.
        var rec = await TWebUtil.RequestJson<EnrollController.RequestCreateClasses>(Request);
        string cond = TLookup.GetNumericString(TLookup.GetRowX(Lookup.Table_Setup, 1), Lookup.Table_Setup, Lookup.Field_CreateRegularClasses);
        // Setup row 1 decides whether regular or irregular class creation runs.
        if (cond == ada.gck(114145)) {
          return Enroll.CreateRegularClasses(conn, rec);
        } else {
          return Enroll.CreateIrregularClasses(conn, rec);
        }
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public class RequestDeleteClasses {
      public ushort Period;
      public byte Dept;
      public byte BypassCheck;
      public uint UserId;
      public byte UserType;
    }

    [Route("deleteclasses"), HttpPost, BasicAuthenticationFilter]
    public async Task<IHttpActionResult> DeleteClasses() {
      try {
        var rec = await TWebUtil.RequestJson<RequestDeleteClasses>(Request);
        bool bypass = rec.BypassCheck == 1;
        MySqlParameter prmPeriod = TConnection.Parameter(ada.gck(114151), MySqlDbType.UInt16, rec.Period);
        MySqlParameter prmDept = TConnection.Parameter(ada.gck(114158), MySqlDbType.UByte, rec.Dept);
        // Dept 0 leaves both fragments empty so the statements cover every department. prmDept is
        // still passed but not referenced.
        string schcond = rec.Dept == 0 ? string.Empty : ada.gck(114163);
        string clacond = rec.Dept == 0 ? string.Empty : ada.gck(114134);
        object objold = conn.ExecScalar(ada.gck(113700) + schcond + ada.gck(113666) + clacond + ada.gck(113690), prmPeriod, prmDept);
        string notexists = ada.gck(113763);
        // The first check blocks the delete only when BypassCheck is not 1.
        if (objold != null && !bypass) {
          return new InfoResult(notexists + ada.gck(113730));
        }
        // This second check blocks the delete even when bypass is requested.
        if (conn.ExecScalar(ada.gck(113758) + schcond + ada.gck(113894) + clacond + ada.gck(113690), prmPeriod, prmDept) != null) {
          string dept = rec.Dept == 0 ? string.Empty : ada.gck(113918);
          return new InfoResult(notexists + ada.gck(113864) + dept + ada.gck(113879));
        }
        // The two statements built from the shared fragments run before the final one, whose
        // affected-row count is returned.
        conn.ExecNonQuery(ada.gck(114479) + schcond + ada.gck(113666) + clacond, out long _, out int _,
                  prmPeriod, prmDept);
        conn.ExecNonQuery(ada.gck(114436) + schcond + ada.gck(113666) + clacond, out long _, out int _,
                  prmPeriod, prmDept);
        conn.ExecNonQuery(ada.gck(114461) + clacond, out long _, out int deleted, prmPeriod, prmDept);
        // The whole class cache is cleared because an unknown number of class ids were removed.
        Lookup.ClassCache.Clear();
        TSql.UserAct(conn, rec.UserId, rec.UserType, 90, 3, 0, string.Format(ada.gck(114510),
                  rec.Period, rec.BypassCheck == 1 ? 1 : 0, rec.Dept));
        return TWebUtil.OkJson(deleted);
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }

    public class RequestCopySched {
      public ushort PeriodFrom;
      public ushort PeriodTo;
      public uint UserId;
      public byte UserType;
    }

    [Route("copysched"), HttpPost, BasicAuthenticationFilter]
    public async Task<IHttpActionResult> CopySched() {
      try {
        RequestCopySched rec = await TWebUtil.RequestJson<RequestCopySched>(Request);
        MySqlParameter prmfrom = TConnection.Parameter(ada.gck(114523), MySqlDbType.UInt16, rec.PeriodFrom);
        MySqlParameter prmto = TConnection.Parameter(ada.gck(114598), MySqlDbType.UInt16, rec.PeriodTo);
        // Any row already present for the target period aborts the copy, and its first column is
        // shown in the message.
        using (new PooledReader(conn, out MySqlDataReader reader, ada.gck(114607), prmto)) {
          if (reader.Read()) {
            return new InfoResult(ada.gck(114637) + reader.GetString(0));
          }
        }
        // These five statements run in sequence, and the id pairs read below depend on their
        // results.
        conn.ExecNonQuery(ada.gck(114179), prmfrom, prmto);
        conn.ExecNonQuery(ada.gck(112916), prmfrom, prmto);
        conn.ExecNonQuery(ada.gck(113105), prmto);
        conn.ExecNonQuery(ada.gck(112756), prmfrom, prmto);
        conn.ExecNonQuery(ada.gck(113445), prmto);
        var oldnews = new List<Tuple<uint, uint>>();
        using (new PooledReader(conn, out MySqlDataReader idReader, ada.gck(113480), prmto)) {
          while (idReader.Read()) {
            oldnews.Add(new Tuple<uint, uint>(idReader.GetUInt32(0), idReader.GetUInt32(1)));
          }
        }
        MySqlParameter prmoldid = TConnection.Parameter(ada.gck(113551), MySqlDbType.UInt32, 0);
        MySqlParameter prmnewid = TConnection.Parameter(ada.gck(113556), MySqlDbType.UInt32, 0);
        MySqlParameter prmagain = TConnection.Parameter(ada.gck(113554), MySqlDbType.UInt32, 0);
        using (new PooledCommand(conn, out MySqlCommand cmd)) {
          foreach (Tuple<uint, uint> rr in oldnews) {
            prmoldid.Value = rr.Item1; prmnewid.Value = rr.Item2;
            // For each copied class, the scalar looks up a value for the new id in the target
            // period. When nothing is found, 0 is written.
            object res = TConnection.NewScalar(cmd, ada.gck(113564), prmto, prmnewid);
            prmagain.Value = res == null ? (uint)0 : Convert.ToUInt32(res);
            TConnection.NewNonQuery(cmd, ada.gck(113628), prmagain, prmoldid);
            // Caches are dropped by the old id, which is the row the update above changed.
            Lookup.ClassCache.Delete(rr.Item1);
            Lookup.ClassCountCache.Delete(rr.Item1);
          }
        }
        TSql.UserAct(conn, rec.UserId, rec.UserType, 89, 1, 0, string.Format(ada.gck(113161),
                  rec.PeriodFrom, rec.PeriodTo));
        return Ok<object>(null);
      } catch (Exception exp) {
        return new ErrorResult(exp);
      }
    }
  }
}
