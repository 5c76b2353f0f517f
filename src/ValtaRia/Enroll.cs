using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Http;
using MessagePack;
using MySqlConnector;
using ValtaRia;
using TWebApi;
using ValtaRia.Controllers;
using System.Collections.Concurrent;
using System.Data.Common;

namespace ValtaRia
{
/// <summary>
/// Provides data caching and utility functions for the enrollment module.
/// </summary>
public static partial class Enroll
{
/// <summary>
/// Enrollment number, validation status and enrolled subjects of a student.
/// </summary>
public class EnrolledSubjectList
{
  /// <summary>
  /// Enrollment number
  /// </summary>
  public uint EnrollNo;
  /// <summary>
  /// Validation status
  /// </summary>
  public byte Validated;
  /// <summary>
  /// List of enrolled subjects per stud
  /// </summary>
  public List<EnrolledSubjectRec> Subjects;
}
public class EnrolledSubjectIds
{
  public uint EnrollNo;
  public byte Validated;
  public string Subjects;
}
public class EnrolledSubjectRec
{
  public string ClassCode;
  public string SubjCode;
  public string SubjName;
  public ushort Units;
  public ushort TfUnits;
  public ushort LabUnits;
  public string Schedule;
  public string InstCode;
  public string SectionCode;
  public uint ClassId;
  public uint EnrollDet;
  public ushort Subject;
  public ushort Section;
  public byte Dept;
  public ushort SecCrs;
  public byte Professional;
}

#region Caching

/// <summary>
/// Sets the EnrollNo.Regularity
/// </summary>
public static void SetEnrolledRegular(MySqlCommand cm, List<uint> classIds, uint enrollNo, ushort period, ushort curr, byte year)
{
  // Duplicate subjects among the classes collapse in the set, so two classes of one subject count
  // once.
  HashSet<ushort> subjectHash = new HashSet<ushort>();
  foreach(uint classId in classIds)
  {
    ClassCacheRec classRec = Lookup.ClassCache.GetOrAdd(cm, classId);
    subjectHash.Add(classRec.Subject);
  }
  SetEnrolledRegular(cm, subjectHash, enrollNo, period, curr, year);
}

/// <summary>
/// Sets the EnrollNo.Regularity
/// </summary>
public static void SetEnrolledRegular(MySqlCommand cm, HashSet<ushort> subjectHash, uint enrollNo, ushort period, ushort curr, byte year)
{
  byte term = TLookup.GetByte(cm, Lookup.Table_Period, Lookup.Field_Term, period);
  byte regular = EnrolledRegular(cm, subjectHash, curr, year, term);
  EnrollNoCacheRec enrollNoRec = Lookup.EnrollNoCache.GetOrAdd(cm, enrollNo);
  // Writes only on a change, which also avoids evicting the cached enrollment record needlessly.
  if(enrollNoRec.Regular != regular)
    SetEnrolledRegular(cm, enrollNo, regular);
}
public static void SetEnrolledRegular(MySqlCommand cm, uint enrollNo, byte regular)
{
  TConnection.NewNonQuery(cm, Lookup.SQL_EnrollNoEnrolledRegularUpdate, TConnection.Parameter(Lookup.Field_Regular, MySqlDbType.UByte, regular), TConnection.Parameter(Lookup.Field_EnrollNo, MySqlDbType.UInt32, enrollNo));
  // The cached record still holds the old value after the update, so it is evicted to force a
  // reload.
  Lookup.EnrollNoCache.Delete(enrollNo, true);
}
/// <summary>
/// Returns the set of currently enrolled subjects of a student.
/// </summary>
public static HashSet<ushort> EnrolledSubjects(TConnection conn, uint sub, ushort period)
{
  HashSet<ushort> subjectHash = new HashSet<ushort>();
  CacheUIntKey<ClassCacheRec> classCache = Lookup.ClassCache;
  MySqlDataReader dr;
  MySqlCommand cm;
  using(new PooledReaderCommand(conn, out dr, out cm, Lookup.SQL_EnrollNoClassIdList, 
    TConnection.Parameter("EnrollNo", MySqlDbType.UInt32, sub), 
    TConnection.Parameter("Period", MySqlDbType.UInt16, period)
  ))
  {
    while(dr.Read())
    {
      uint classId = dr.GetUInt32(0);
      ClassCacheRec classRec = classCache.GetOrAdd(cm, classId);
      subjectHash.Add(classRec.Subject);
    }
  }
  return subjectHash;
}

#endregion
#region Evaluation

/// <summary>
/// Evaluates whether a student is regular or irregular regarding the enrolled subjects.
/// </summary>
public static byte EnrolledRegular(MySqlCommand cm, HashSet<ushort> subjectHash, ushort curr, byte year, byte term)
{
  // An empty subject set, a curriculum without details, or no entry for this year and term all
  // give 0.
  if(subjectHash.Count == 0) return 0;
  var currDetList = TLookup.ObjectCache.GetOrAdd(cm, new LookupObject() { Id = curr, ObjectIndex = Lookup.Object_CurrDetYearTermNo },
    (c, o) => GetCurrDet(c, (ushort)o.Id, CurrDetOrderBy.YearTermNo)); //Sorted by year, term, no
  if(currDetList.Count == 0) return 0;
  // BinarySearch needs the list in year-term order, which is the order the cached list is loaded
  // in. It may land on any entry of the matching run, so BinarySearchStart moves to the first one.
  int i = currDetList.BinarySearch(new CurrDetRec() { Year = year, Term = term }, curr_det_cmp);
  if(i < 0) return 0;
  int pos = TUtil.BinarySearchStart(currDetList, (a => a.Year == year && a.Term == term), i);
  // Returns 1 only when every non-optional subject of this year and term is in the set. Extra
  // subjects outside that year and term do not matter.
  for(; pos < currDetList.Count; pos++)
  {
    var currDetRec = currDetList[pos];
    if(currDetRec.Year != year || currDetRec.Term != term) break;
    if(currDetRec.Optional == 0 && !subjectHash.Contains(currDetRec.Subject))
      return 0;
  }
  return 1;
}
#endregion

#region GetCrsYrCurr

/// <summary>
/// Gets the Course, YearLevel and Curriculum of a student from the student record or from the enrollment in the given period
/// </summary>
public static void GetCrsYrCurr(TConnection conn, uint sub, ushort period, out ushort courseId, out string courseCode, out string courseName, out byte yearLevel, out ushort currId, out string currCode)
{
  // With no enrollment for the given period, all outputs keep these defaults.
  courseId = 0;
  courseCode = string.Empty;
  courseName = string.Empty;
  yearLevel = 0;
  currId = 0;
  currCode = string.Empty;

  MySqlCommand cm;
  using(new PooledCommand(conn, out cm))
  {
    // Period 0 reads the student's record. Any other period reads that period's enrollment.
    if(period == 0)
    {
      SubCacheRec subRec = Lookup.SubCache.GetOrAdd(cm, sub);
      courseId = subRec.Course;
      string[] courseRow = TLookup.GetRow(cm, Lookup.Table_Course, courseId);
      courseCode = TLookup.GetString(courseRow, Lookup.Table_Course, Lookup.Field_Code);
      courseName = TLookup.GetString(courseRow, Lookup.Table_Course, Lookup.Field_Name);
      yearLevel = subRec.Year;
      currId = subRec.Curr;
      currCode = TLookup.GetString(cm, Lookup.Table_Curr, Lookup.Field_Code, subRec.Curr);
    }
    else
    {
      uint enrollNo = GetEnrollNo(cm, sub, period);
      if(enrollNo != 0)
      {
        EnrollNoCacheRec enrollRec = Lookup.EnrollNoCache.GetOrAdd(cm, enrollNo);
        courseId = enrollRec.Course;
        string[] courseRow = TLookup.GetRow(cm, Lookup.Table_Course, courseId);
        courseCode = TLookup.GetString(courseRow, Lookup.Table_Course, Lookup.Field_Code);
        courseName = TLookup.GetString(courseRow, Lookup.Table_Course, Lookup.Field_Name);
        yearLevel = enrollRec.Year;
        currId = enrollRec.Curr;
        currCode = TLookup.GetString(cm, Lookup.Table_Curr, Lookup.Field_Code, enrollRec.Curr);
      }
    }
  }
}
/// <summary>
/// Returns an extra condition joined to the table alias. Any index other than Validated or
/// Unvalidated gives an empty string, which means no filter.
/// </summary>
public static string ValidatedCond(byte index, string alias = "e.")
{
  switch ((EnrollValidated)index)
  {
    case EnrollValidated.Validated: return ResourceStrings.LookupString(5582) + alias + Lookup.SQL_EnrollNoValidatedCond;
    case EnrollValidated.Unvalidated: return ResourceStrings.LookupString(5582) + alias + Lookup.SQL_EnrollNoNotValidatedCond;
    default: return string.Empty;
  }
}
#endregion

#region EnrollClasses
public static void AddCourseNameDict(MySqlCommand cm, Dictionary<ushort, string> dict, ushort course)
{
  // The dictionary acts as a memo, so each course name is read once.
  if(!dict.ContainsKey(course))
  {
    string name = TLookup.GetString(cm, Lookup.Table_Course, Lookup.Field_Name, course);
    dict.Add(course, name);
  }
}
public static void AddNationalityDict(MySqlCommand cm, Dictionary<ushort, string> nationalityDict, ushort nationality)
{
  if(!nationalityDict.ContainsKey(nationality))
  {
    string nationalityStr = TLookup.GetString(cm, Lookup.Table_Country, Lookup.Field_Nationality, nationality);
    // Falls back to the country name when the nationality text is empty.
    if(nationalityStr.Length == 0) nationalityStr = TLookup.GetString(cm, Lookup.Table_Country, Lookup.Field_Name, nationality);
    nationalityDict.Add(nationality, nationalityStr);
  }
}
public static string MergeInStr(MySqlCommand cm, uint classId, uint mergeIn)
{
  // A missing merge target clears the merge link of classId, evicts its cached record and returns
  // an empty label. Otherwise the label joins the section code, the subject code and "main" with
  // hyphens.
  ClassCacheRec classRec = Lookup.ClassCache.GetOrAdd(cm, mergeIn);
  if(classRec == null)
  {
    TConnection.NewNonQuery(cm, Lookup.SQL_ClassEnrollClassCtrlMergeInUpdate, TConnection.Parameter(Lookup.Field_ClassId, MySqlDbType.UInt32, classId));
    Lookup.ClassCache.Delete(classId, true);
    return string.Empty;
  }
  else
  {
    string subCode = Lookup.SubjectCache.GetOrAdd(cm, classRec.Subject).Code;
    return TLookup.GetString(cm, Lookup.Table_Section, Lookup.Field_Code, classRec.Section) + "-" + subCode + "-main";    
  }
}

#endregion

#region Evaluation
public static ushort LastEnrollPeriod(TConnection conn, uint sub)
{
  object res = conn.ExecScalar(Lookup.SQL_MaxEnrollCtrlPeriod, TConnection.Parameter(Lookup.Field_Sub, MySqlDbType.UInt32, sub));
  // No enrollment yields null, which is returned as 0.
  return res == null ? (ushort)0 : Convert.ToUInt16(res);
}
public static List<GrOptRec> GetGrOpt(MySqlCommand cm, uint classId)
{
  // The list is loaded only on a cache miss for this class id.
  return TLookup.ObjectCache.GetOrAdd(cm, new LookupObject() { Id = classId, ObjectIndex = Lookup.Object_GrOpt }, (c, o) =>
  {
    var grOptList = new List<GrOptRec>();
    using(MySqlDataReader dr = TConnection.NewReader(c, ResourceStrings.LookupString(29712),
      TConnection.Parameter(ResourceStrings.LookupString(30618), MySqlDbType.UInt32, o.Id)
    ))
      while(dr.Read())
        grOptList.Add(new GrOptRec()
        {
          Id = dr.GetUInt32(0), TermNo = dr.GetByte(1), GrCom = dr.GetByte(2), Test = dr.GetUInt32(3), Description = dr.GetString(4),
          Total = dr.GetUInt16(5), Rate = dr.GetUInt16(6), MinGrade = dr.GetByte(7), No = dr.GetByte(8)
        });
    return grOptList;
  });
}
/// <summary>
/// Determines if a student has clearance for enrollment from the library, cashier and accounting.
/// </summary>
public static bool StudCleared(TConnection conn, uint sub)
{
  // The student is cleared when the query returns no row.
  return conn.ExecScalar(Lookup.SQL_LearnRequirementsNoClearenceStudSubSel, TConnection.Parameter(Lookup.Field_Sub, MySqlDbType.UInt32, sub)) == null;
}
public static void DeleteEnrolledClasses(MySqlCommand cm, uint enrollNo)
{
  // 0 means no enrollment, so there is nothing to delete.
  if(enrollNo == 0) return;
  // The class ids are read before the rows are deleted so their count caches can be evicted
  // afterwards.
  var classIds = TLookup.ObjectCache.GetOrAdd(cm, new LookupObject() { Id = enrollNo, ObjectIndex = Lookup.Object_EnrolledClasses }, (c, o) => GetEnrolledClasses(c, o.Id));
  var pEnrollNo = TConnection.Parameter(Lookup.Field_EnrollNo, MySqlDbType.UInt32, enrollNo);
  TConnection.NewNonQuery(cm, Lookup.SQL_LearnLoadFinancesDelEnrolled, pEnrollNo);
  TConnection.NewNonQuery(cm, Lookup.SQL_EnrollNoEnrolledClassDelDeletet, pEnrollNo);
  // Every cache derived from the deleted rows is evicted: the enrollment record, the count of each
  // class, the enrolled-class list and the enrolled units.
  Lookup.EnrollNoCache.Delete(enrollNo, true);
  foreach(var classId in classIds)
    Lookup.ClassCountCache.Delete(classId, true);
  TLookup.DeleteObject(Lookup.Object_EnrolledClasses, enrollNo);
  Lookup.EnrolledUnitsCache.Delete(enrollNo, true);
}

/// <summary>
/// Subject id and its number of enrolled students.
/// </summary>
private struct IrregularSubjectEntry
{
  public ushort Subject2;
  public ushort Enrolled;
}
/// <summary>
/// An existing class found for the period. Used marks that the run matched it.
/// </summary>
private class ClassRef
{
  public uint ClassId2;
  public bool Used;
}
/// <summary>
/// Department label, code prefix and the last code number assigned to it during a run.
/// </summary>
private class SectionCodeInfo
{
  public string Label;
  public string Prefix;
  public ushort LastNumber;
}

public static IHttpActionResult CreateIrregularClasses(TConnection conn, EnrollController.RequestCreateClasses data)
{
  if(data.Dept == 0) return new InfoResult("Department is missing.");

  MySqlParameter pPeriod = TConnection.Parameter("Period", MySqlDbType.UInt16, data.Period);
  MySqlParameter pCampus = TConnection.Parameter("Campus", MySqlDbType.UByte, data.Campus);
  MySqlParameter pDept = TConnection.Parameter("Dept", MySqlDbType.UByte, data.Dept);
  MySqlParameter pSection = TConnection.Parameter("Section", MySqlDbType.UInt32, 0);
  MySqlParameter pScode = TConnection.Parameter("Scode", MySqlDbType.VarChar, string.Empty);
  MySqlParameter pSubject = TConnection.Parameter("Subject", MySqlDbType.VarChar, string.Empty);
  MySqlParameter pCourse = TConnection.Parameter("Course", MySqlDbType.UInt16, 0);
  MySqlParameter pSubjectId = TConnection.Parameter(ResourceStrings.LookupString(6028), MySqlDbType.UInt16, 0);
  MySqlParameter pLevel = TConnection.Parameter("Level", MySqlDbType.UByte, 0);
  MySqlParameter pUnits = TConnection.Parameter("Units", MySqlDbType.UInt16, 0);
  MySqlParameter pTfUnits = TConnection.Parameter("TfUnits", MySqlDbType.UInt16, 0);
  MySqlParameter pLecUnits = TConnection.Parameter("LecUnits", MySqlDbType.UInt16, 0);
  MySqlParameter pLabUnits = TConnection.Parameter("LabUnits", MySqlDbType.UInt16, 0);
  MySqlParameter pMin = TConnection.Parameter("Min", MySqlDbType.UByte, 0);
  MySqlParameter pMax = TConnection.Parameter("Max", MySqlDbType.UByte, 0);
  MySqlParameter pMode = TConnection.Parameter("Mode", MySqlDbType.UInt16, 0);

  string deptSchedCode = string.Empty;
  int[] deptIndexes = TLookup.Indexes[(int)Lookup.Table_Dept];
  byte dept = data.Dept;
  // Walks up the department parent chain until it finds a department with a schedule code, reaches
  // the root (parent 0) or hits a missing row. For example, a department with a blank code whose
  // parent has code "B" uses "B".
  using(new PooledCommand(conn, out MySqlCommand cm))
  do
  {
    string[] row = TLookup.GetRow(cm, Lookup.Table_Dept, dept);
    if(row == null) break;
    deptSchedCode = TLookup.GetString(row, deptIndexes, Lookup.Field_Sched).TrimEnd();
    dept = TLookup.GetByte(row, deptIndexes, Lookup.Field_Parent);
  } while(dept != 0 && deptSchedCode.Length <= 0);
  // No department in the chain has a schedule code. Nothing has been written yet.
  if(deptSchedCode.Length == 0) return new InfoResult("Department Schedule Code is missing.");

  CacheUIntKey<SubjectCacheRec> subjectCache = Lookup.SubjectCache;
  List<IrregularSubjectEntry> subjectTotalList = new List<IrregularSubjectEntry>();

  MySqlDataReader dr;
  using(new PooledReader(conn, out dr, Lookup.SQL_SubjectTotalListDeptStdtLec, pDept))
    while(dr.Read())
      subjectTotalList.Add(new IrregularSubjectEntry() { Subject2 = dr.GetUInt16(0), Enrolled = dr.GetUInt16(1) });

  // Irregular sections are named after the subject code, so this maps a trimmed code to its
  // section id. A duplicate code in the result would make Add throw.
  Dictionary<string, ushort> sectionDict = new Dictionary<string, ushort>();
  using(new PooledReader(conn, out dr, Lookup.SQL_SectionIdCodeListDeptCmp, pDept))
    while(dr.Read())
      sectionDict.Add(dr.GetString(0).TrimEnd(), dr.GetUInt16(1));

  HashSet<int> existingCodes = new HashSet<int>();
  Dictionary<uint, ClassRef> createdClasses = new Dictionary<uint, ClassRef>();

  // id ends as the highest numeric part of this period's class codes, so new codes continue after
  // it. Each code is also stored as its first character times 100000 plus its number, e.g. "A0007"
  // becomes 6500007. Numbers must stay below 100000 for these keys to be distinct.
  int id = 0;
  using(new PooledReader(conn, out dr, Lookup.SQL_ClassCodeSectionCoursePeriodDept, pPeriod, pDept))
    while(dr.Read())
    {
      uint classId = dr.GetUInt32(0);
      string code = dr.GetString(1);
      // One-character codes have no number and are kept only as class references. Every longer
      // code must parse as an integer after its first character, or int.Parse throws.
      if(code.Length > 1)
      {
        int num = int.Parse(code.Substring(1));
        if(num > id) id = num;
        existingCodes.Add((code[0] * 100000) + num);
      }
      // Existing classes are keyed by section id times 100000 plus the class sequence number,
      // matching the lookup in the creation loop: section 12, sequence 2 gives 1200002.
      createdClasses[(uint)(dr.GetUInt16(2) * 100000 + dr.GetUInt16(3))] = new ClassRef() { ClassId2 = classId, Used = false };
    }

  int countNew = 0, countExisting = 0; string errMsg = string.Empty;
  using(new PooledCommand(conn, out MySqlCommand cm1))
  {
    foreach(var subjTotal in subjectTotalList)
    {
      SubjectCacheRec subjCache = subjectCache.GetOrAdd(cm1, subjTotal.Subject2);
      string subjCode = subjCache.Code;
      pScode.Value = subjCode;
      pSubject.Value = subjCode;
      pLevel.Value = subjCache.Level;
      pMin.Value = subjCache.Minimum;
      pMax.Value = subjCache.Maximum;
      // The parameter objects are shared by every statement in the loop. pMode holds 1 for the
      // section write and is then reused as the class sequence number.
      pMode.Value = 1;
      // A zero maximum would divide by zero below. Returning here keeps the changes already made
      // for earlier subjects and skips the activity log entry.
      if(subjCache.Maximum == 0)
        return new InfoResult("The maximum number of students for subject " + subjCache.Code + " is zero.");

      ushort sectionId;
      // Reuses and updates the section named after the subject when it exists. Otherwise the
      // section is inserted and remembered, so a later subject with the same code finds it.
      if(sectionDict.TryGetValue(subjCode, out sectionId))
      {
        pSection.Value = sectionId;
        TConnection.NewNonQuery(cm1, Lookup.SQL_SectionCourseSubjectOtherUpdate,
          pScode, pSubject, pLevel, pDept, pMax, pMode, pCampus, pSection);
        // The cached section row is dropped so later lookups read the updated values.
        TLookup.DeleteRow(Lookup.Table_Section, sectionId);
      }
      else
      {
        TConnection.NewNonQuery(cm1, Lookup.SQL_SectionNewCourseOtherInsert,
          out long idIns, out int cidIns, pScode, pSubject, pLevel, pDept, pMax, pMode, pCampus);
        sectionId = (ushort)idIns;
        sectionDict.Add(subjCode, sectionId);
      }

      // The class insert takes the section id through the Course parameter.
      pCourse.Value = sectionId;
      pSubjectId.Value = subjTotal.Subject2;
      pUnits.Value = subjCache.Units;
      pTfUnits.Value = subjCache.TfUnits;
      pLecUnits.Value = subjCache.LecUnits;
      pLabUnits.Value = subjCache.LabUnits;

      // One class per Maximum students, rounded up: 45 enrolled with a maximum of 40 gives 2
      // classes. Decimal division avoids integer truncation. No enrolled students means no class.
      int required = (int)Math.Ceiling(subjTotal.Enrolled / (decimal)subjCache.Maximum);
      for(int i = 1; i <= required; i++)
      {
        pMode.Value = i;
        ClassRef classCreated;
        // An existing class with the same section and sequence number is updated instead of a new
        // one being created.
        if(createdClasses.TryGetValue(sectionId * 100000u + (uint)i, out classCreated))
        {
          classCreated.Used = true;
          pSection.Value = classCreated.ClassId2;
          TConnection.NewNonQuery(cm1, Lookup.SQL_ClassCourseSubjectTotalUpdate, pDept, pSubjectId, pUnits, pTfUnits, pLecUnits, pLabUnits, pMin, pMax, pMode, pSection);
          Lookup.ClassCache.Delete(classCreated.ClassId2, true);
          Lookup.ClassCountCache.Delete(classCreated.ClassId2, true);
          countExisting++;
        }
        else
        {
          // Numbers continue after the highest existing one and skip any already used with the
          // same leading character. id is shared by all subjects, so codes never repeat within a
          // run.
          do id++;
          while(existingCodes.Contains((deptSchedCode[0] * 100000) + id));
          // Codes carry four digits, so 9999 is the last number. Going past it aborts the run, and
          // earlier work is kept.
          if(id > 9999)
            return new InfoResult("The maximum class number has been reached.");
          existingCodes.Add((deptSchedCode[0] * 100000) + id);
          // The code is the schedule code plus the number padded to four digits, e.g. "B" and 12
          // give "B0012".
          pScode.Value = deptSchedCode + id.ToString().PadLeft(4, '0');
          TConnection.NewNonQuery(cm1, Lookup.SQL_ClassIrregularNewCourseSubjectInsert,
            pScode, pPeriod, pCourse, pDept, pSubjectId, pUnits, pTfUnits, pLecUnits, pLabUnits, pMin, pMax, pMode);
          countNew++;
        }
      }
    }
  }
  TSql.UserAct(conn, data.UserId, data.UserType, 121, 1, 0, $"Period:{data.Period}");
  return TWebUtil.OkJson(new { countNew, countExisting, errMsg });
}
public static IHttpActionResult CreateRegularClasses(TConnection conn, EnrollController.RequestCreateClasses data)
{
  MySqlParameter pClass = TConnection.Parameter("Class", MySqlDbType.UInt32, 0);
  MySqlParameter pScode = TConnection.Parameter("Scode", MySqlDbType.VarChar, string.Empty);
  MySqlParameter pPeriod = TConnection.Parameter("Period", MySqlDbType.UInt16, data.Period);
  MySqlParameter pCampus = TConnection.Parameter("Campus", MySqlDbType.UByte, data.Campus);
  MySqlParameter pDept = TConnection.Parameter("Dept", MySqlDbType.UByte, data.Dept);
  MySqlParameter pTerm = TConnection.Parameter("Term", MySqlDbType.UByte, data.Term);
  MySqlParameter pSubject = TConnection.Parameter(ResourceStrings.LookupString(27461), MySqlDbType.UInt16, 0);
  MySqlParameter pYear = TConnection.Parameter(ResourceStrings.LookupString(27325), MySqlDbType.UInt16, 0);
  MySqlParameter pTotal = TConnection.Parameter(ResourceStrings.LookupString(27317), MySqlDbType.UInt16, 0);
  MySqlParameter pUnits = TConnection.Parameter("Units", MySqlDbType.UInt16, 0);
  MySqlParameter pTfUnits = TConnection.Parameter("TfUnits", MySqlDbType.UInt16, 0);
  MySqlParameter pLecUnits = TConnection.Parameter("LecUnits", MySqlDbType.UInt16, 0);
  MySqlParameter pLabUnits = TConnection.Parameter("LabUnits", MySqlDbType.UByte, 0);
  MySqlParameter pLevel = TConnection.Parameter("Level", MySqlDbType.UByte, 0);
  MySqlParameter pMax = TConnection.Parameter("Max", MySqlDbType.UInt16, 0);

  // Holds the prefix and label per department. LastNumber keeps each department's code counter
  // while rows of other departments are processed.
  Dictionary<byte, SectionCodeInfo> deptAttDict = new Dictionary<byte, SectionCodeInfo>();
  // Department and campus filters are added only when their value is non-zero.
  string cond = TString.AddCond(Lookup.SQL_DeptParentLevelNoDeptCmp, data.Dept != 0, string.Empty);
  TString.AddAnd(ref cond, Lookup.SQL_DeptParentLevelNoCampusCmp, data.Campus != 0, false);
  TString.PrefixWhere(ref cond);
  MySqlDataReader dr;
  using(new PooledReader(conn, out dr, Lookup.SQL_DeptParentLevelNoFrom + cond, pCampus, pDept))
    while(dr.Read())
      deptAttDict.Add(dr.GetByte(0), new SectionCodeInfo()
      {
        Label = dr.GetString(1).TrimEnd(),
        Prefix = dr.GetString(2).ToUpper().TrimEnd(),
        LastNumber = 0
      });

  HashSet<int> existingCodes = new HashSet<int>();
  Dictionary<uint, ClassRef> createdClasses = new Dictionary<uint, ClassRef>();
  cond = TString.AddCond(Lookup.SQL_ClassCodeSectionProfCoursePeriodDept, data.Dept != 0, string.Empty);
  TString.AddAnd(ref cond, Lookup.SQL_ClassCourseCampusCmp, data.Campus != 0, true);
  using(new PooledReader(conn, out dr, ResourceStrings.LookupString(27174) + cond, pPeriod, pDept, pCampus))
    while(dr.Read())
    {
      string code = dr.GetString(0);
      // Existing codes are stored as first character times 100000 plus number, so new numbers skip
      // them.
      if(code.Length > 1) existingCodes.Add((code[0] * 100000) + int.Parse(code.Substring(1)));
      // Existing classes are keyed by subject times 100000 plus year level, matching the lookup
      // below.
      createdClasses[(uint)(dr.GetUInt16(1) * 100000 + dr.GetUInt16(2))] = new ClassRef() { ClassId2 = dr.GetUInt32(3), Used = false };
    }

  int countNew = 0, countExisting = 0; string errMsg = string.Empty;
  string cond1 = TString.AddCond(Lookup.SQL_SubjectTotalsDeptDeptCmp, data.Dept != 0, string.Empty);
  TString.AddAnd(ref cond1, Lookup.SQL_ClassCourseCampusCmp, data.Campus != 0, false);
  TString.AddAnd(ref cond1, Lookup.SQL_SubjectTotalsDeptYearCurrLevel, true, false);
  using(new PooledReader(conn, out dr, Lookup.SQL_SubjectTotalsDeptCurrLevelFrom + cond1 + Lookup.SQL_SubjectTotalsDeptCurrLevelGroup,
    pDept, pCampus, pTerm
  ))
  {
    byte curDept = 0;
    string schedCode = string.Empty;
    ushort lastNo = 0;
    while(dr.Read())
    {
      ushort subject = dr.GetUInt16(0);
      ushort yearLevel = dr.GetUInt16(1);
      byte dept = TConvert.ToByte(dr[2]);
      ushort total = dr.GetUInt16(3);
      ushort units = dr.GetUInt16(4);
      ushort tfUnits = dr.GetUInt16(5);
      ushort lecUnits = dr.GetUInt16(6);
      byte labUnits = dr.GetByte(7);
      byte level = dr.GetByte(8);
      byte validated = dr.GetByte(9);
      byte term = dr.GetByte(10);
      byte maximum = dr.GetByte(11);
      // When the first department column is zero, the other column supplies the department.
      if(dept == 0) dept = TConvert.ToByte(dr[12]);
      // Rows with validated 0 always pass. Validated 1 passes only with term 1, and validated 2
      // only with term 0.
      if(validated == 0 || validated == 1 && term == 1 || validated == 2 && term == 0)
      {
        // On a department change, the counter reached for the previous department is saved back
        // before switching, so a department that returns later continues from where it stopped.
        if(dept != curDept)
        {
          SectionCodeInfo deptAtt;
          if(deptAttDict.TryGetValue(curDept, out deptAtt)) deptAtt.LastNumber = lastNo;
          // Departments outside the filtered list are skipped. curDept stays unchanged, so the
          // next row is checked again.
          if(!deptAttDict.TryGetValue(dept, out deptAtt)) continue;
          curDept = dept;
          schedCode = deptAtt.Prefix;
          lastNo = deptAtt.LastNumber;
          // A department without a prefix aborts the run. Classes written for earlier rows stay.
          if(schedCode.Length == 0)
            return new InfoResult("The department prefix of the section is missing: " + deptAtt.Label + ResourceStrings.LookupString(27847));
        }
        pSubject.Value = subject;
        pDept.Value = dept;
        pYear.Value = yearLevel;
        pTotal.Value = total;
        pUnits.Value = units;
        pTfUnits.Value = tfUnits;
        pLecUnits.Value = lecUnits;
        pLabUnits.Value = labUnits;
        pLevel.Value = level;
        pMax.Value = maximum;
        if(createdClasses.TryGetValue(subject * 100000u + yearLevel, out ClassRef classCreated))
        {
          classCreated.Used = true;
          pClass.Value = classCreated.ClassId2;
          conn.ExecNonQuery(Lookup.SQL_ClassRegularExistingUpdateCreated, pDept, pYear, pTotal, pUnits, pTfUnits, pLecUnits, pLabUnits, pLevel, pMax, pClass);
          Lookup.ClassCache.Delete(classCreated.ClassId2, true);
          Lookup.ClassCountCache.Delete(classCreated.ClassId2, true);
          countExisting++;
        }
        else if(lastNo >= 9999)
        {
          if(errMsg.IndexOf(schedCode[0]) == -1)
            errMsg = errMsg + (errMsg.Length == 0 ? string.Empty : ResourceStrings.LookupString(28548)) + schedCode + ResourceStrings.LookupString(28547);
        }
        else
        {
          #region GetNextClassCode
          // Numbering starts at 1 for each department and skips taken numbers: with A0001 and
          // A0002 existing, the next code is A0003.
          do lastNo++;
          while(existingCodes.Contains(schedCode[0] * 100000 + lastNo));
          // If skipping taken numbers runs past 9999, the row gets no class and no message.
          if(lastNo <= 9999)
          {
            existingCodes.Add(schedCode[0] * 100000 + lastNo);
            pScode.Value = schedCode + lastNo.ToString().PadLeft(4, '0');
            conn.ExecNonQuery(Lookup.SQL_ClassRegularNewCourseSubjectTotalInsert,
              pScode, pPeriod, pSubject, pDept, pYear, pTotal, pUnits, pTfUnits, pLecUnits, pLabUnits, pLevel, pMax);
            countNew++;
          }
          #endregion
        }
      }
    }
  }

  int countRemoved = 0;
  // Only existing classes that this run did not match are candidates. Each is deleted only when
  // neither lookup finds a reference to it.
  if(data.DeleteUnused == 1)
  {
    conn.ExecAction((cm) =>
    {
      foreach(uint classId in createdClasses.Where(a => !a.Value.Used).Select(a => a.Value.ClassId2))
      {
        pClass.Value = classId;
        object stud = TConnection.NewScalar(cm, Lookup.SQL_LearnSubjectsClassIdSel, pClass);
        object clas = TConnection.NewScalar(cm, Lookup.SQL_StudSYSubjectClassIdSel, pClass);
        if(stud == null && clas == null)
        {
          TConnection.NewNonQuery(cm, Lookup.SQL_ClassDelClass, pClass);
          Lookup.ClassCache.Delete(classId, true);
          Lookup.ClassCountCache.Delete(classId, true);
          countRemoved++;
        }
      }
    });
  }

  TSql.UserAct(conn, data.UserId, data.UserType, 56, 1, 0, $"Period:{data.Period},Dept:{data.Dept},DeleteUnused{data.DeleteUnused}");
  return TWebUtil.OkJson(new { countNew, countExisting, countRemoved, errMsg });
}
public static List<uint> InstClasses(TConnection conn, ushort period, ushort inst)
{
  HashSet<uint> classes = new HashSet<uint>();
  using(new PooledReader(conn, out MySqlDataReader dr, Lookup.SQL_ClassClassSel, 
    TConnection.Parameter("Inst", MySqlDbType.UInt16, inst),
    TConnection.Parameter("Period", MySqlDbType.UInt16, period)
  ))
    while(dr.Read())
    {
      uint classId = dr.GetUInt32(1);
      // When the second column is non-zero it replaces the class id. The set keeps each id once,
      // and the order of the returned list is not defined.
      classes.Add(classId == 0 ? dr.GetUInt32(0) : classId);
    }
  return classes.ToList();
}
#endregion

#region Evaluation
public static void AfterUpdateClass(TConnection conn, uint classId, ushort period, ushort section, ushort subject, byte dept, ushort userId, byte userType)
{
  var pClass = TConnection.Parameter(Lookup.Field_Class, MySqlDbType.UInt32, classId);
  var pPeriod = TConnection.Parameter(Lookup.Field_Period, MySqlDbType.UInt16, period);
  var pDept = TConnection.Parameter(Lookup.Field_Dept, MySqlDbType.UByte, dept);
  int[] deptIndexes = TLookup.Indexes[(int)Lookup.Table_Dept];
  string deptCode = TLookup.GetString(TLookup.GetRowX(Lookup.Table_Dept, dept), deptIndexes, Lookup.Field_Sched);
  if(string.IsNullOrWhiteSpace(deptCode)) throw new Exception("Department code is missing.");
  // The next class code follows the highest one for the period and department: "B0041" gives
  // "B0042", and when no code exists the number is "0001".
  string maxCode = conn.ExecScalar(Lookup.SQL_MaxClassNoPeriodDeptSel, pPeriod, pDept).ToString().TrimEnd();
  maxCode = maxCode.Length == 0 ? "0001" : (int.Parse(maxCode.Substring(1)) + 1).ToString();
  MySqlParameter pClassCode = TConnection.Parameter(Lookup.Field_Code, MySqlDbType.VarChar, deptCode + maxCode.ToString().PadLeft(4, '0'));
  conn.ExecNonQuery(Lookup.SQL_ClassUpdateClassName, pClass, pClassCode);
}
public static string PreSlashNotEmpty(string str)
{
  // A non-empty value gets a " / " separator in front; an empty one stays empty.
  return str.Length == 0 ? string.Empty : " / " + str;
}
#endregion

#region ClassMaximums
// Maximum unit limit
private static readonly NonBlocking.ConcurrentDictionary<uint, ushort> EnrollMaxUnitsCache = new NonBlocking.ConcurrentDictionary<uint, ushort>();
public static ushort MaxUnits(TConnection conn, ushort curr, byte year, byte term)
{
  // The key packs curriculum, year and term: curr 3, year 2, term 1 gives 195201. It fits in a
  // uint for every ushort curriculum and stays distinct while term is below 100. Values stay
  // cached until ClearMaxUnits is called with the same triple.
  return EnrollMaxUnitsCache.GetOrAdd(curr * 65000u + year * 100u + term,
    (key) => TConvert.ToUShort(conn.ExecScalar(Lookup.SQL_EnrollMaximumCurrYearTermUnitsSel,
      TConnection.Parameter("Curr", MySqlDbType.UInt16, curr),
      TConnection.Parameter("Year", MySqlDbType.UByte, year),
      TConnection.Parameter("Term", MySqlDbType.UByte, term)
    ))
  );
}
public static void ClearMaxUnits(ushort curr, byte year, byte term)
{
  // Must build the same key as MaxUnits, or the stale entry stays.
  EnrollMaxUnitsCache.TryRemove(curr * 65000u + year * 100u + term, out _);
}
#endregion

public static string GetEnrolledSubjectIds(TConnection conn, uint enrollNo)
{
  StringBuilder ids = new StringBuilder();
  using(new PooledReader(conn, out MySqlDataReader dr, Lookup.SQL_ClassSubjectByEnrollNoSel,
    TConnection.Parameter(Lookup.Field_EnrollNo, MySqlDbType.UInt32, enrollNo)
  ))
    while(dr.Read())
      ids.Append(",`" + dr.GetUInt16(0).ToString());
  return ids.Length == 0 ? string.Empty : ids.Remove(0, 1).ToString();
}

#region Enrollment schedule
public static void GetEnrollPeriod(TConnection conn, byte level, ushort course, out ushort period, out byte type)
{
  // The schedule list is loaded once and cached under id 1.
  var enrollSchedList = TLookup.ObjectCache.GetOrAddX(new LookupObject() { Id = 1u, ObjectIndex = Lookup.Object_EnrollSched }, (c, o) => GetEnrollSched(c));
  int now = TConvert.ToDateInt(DateTime.Now);
  // The first schedule wins that matches the level and either the course or the course wildcard 0,
  // with today between Start and End inclusive. With no match, period and type are 0.
  foreach(var enrollSched in enrollSchedList)
  {
    if(enrollSched.Level == level && (enrollSched.Course == course || enrollSched.Course == 0) && enrollSched.Start <= now && enrollSched.End >= now)
    {
      period = enrollSched.Period;
      type = enrollSched.Type;
      return;
    }
  }
  period = type = 0;
}
public static List<EnrollSchedRec> GetEnrollSched(MySqlCommand cm)
{
  List<EnrollSchedRec> enrollSchedList = new List<EnrollSchedRec>();
  cm.CommandText = Lookup.SQL_EnrollCtrlAllSel;
  using(MySqlDataReader dr = cm.ExecuteReader())
    while(dr.Read())
      enrollSchedList.Add(new EnrollSchedRec()
      {
        Level = dr.GetByte(0), Course = dr.GetUInt16(1), Year = dr.GetByte(2),
        Start = dr.GetInt32(3), End = dr.GetInt32(4), Period = dr.GetUInt16(5), Type = dr.GetByte(6), DisableStud = dr.GetByte(7)
      });
  return enrollSchedList;
}
/// <summary>
/// Allow type 1 only for now
/// </summary>
public static Lms.LearnEnlistBillSchedRec EnlistPeriod(TConnection conn, byte level, ushort course)
{
  var enlistSchedList = TLookup.ObjectCache.GetOrAddX(new LookupObject() { Id = 1u, ObjectIndex = Lookup.Object_EnlistSched }, (c, o) => Lms.GetLearnEnlistBillSched(c, "1"));
  int now = TConvert.ToDateInt(DateTime.Now);
  foreach(var enlistSched in enlistSchedList)
    if(enlistSched.Level == level && (enlistSched.Course == course || enlistSched.Course == 0) && enlistSched.Start <= now && enlistSched.End >= now)
      return enlistSched;
  return null;
}
public static string GetMergedClasses(MySqlCommand cm, uint mergeIn)
{
  string classIds = string.Empty;
  using(MySqlDataReader dr = TConnection.NewReader(cm, ResourceStrings.LookupString(24808),
    TConnection.Parameter(ResourceStrings.LookupString(24636), MySqlDbType.UInt32, mergeIn)
  ))
    while(dr.Read())
      classIds += ResourceStrings.LookupString(24628) + dr.GetUInt32(0).ToString();
  // Substring(1) drops the leading separator, which assumes the separator is one character.
  return classIds.Length == 0 ? string.Empty : classIds.Substring(1);
}
/// <summary>
/// Represents the EnrollCtrl record.
/// </summary>
[MessagePackObject]
public class EnrollSchedRec
{
  /// <summary>
  /// Level
  /// </summary>
  [Key(0)] public byte Level;
  /// <summary>
  /// Course
  /// </summary>
  [Key(1)] public ushort Course;
  /// <summary>
  /// Year
  /// </summary>
  [Key(2)] public byte Year;
  /// <summary>
  /// Start
  /// </summary>
  [Key(3)] public int Start;
  /// <summary>
  /// End
  /// </summary>
  [Key(4)] public int End;
  /// <summary>
  /// Period
  /// </summary>
  [Key(5)] public ushort Period;
  /// <summary>
  /// Type
  /// </summary>
  [Key(6)] public byte Type;
  /// <summary>
  /// DisableStud
  /// </summary>
  [Key(7)] public byte DisableStud;
}
#endregion

#region Evaluation
public struct EnrollNoCreated
{
  public uint EnrollNo;
  public bool Created;
}
public static void GetEnrollNoEtc(TConnection conn, uint sub, ushort period, out uint enrollNo, out byte validated)
{
  var result = conn.ExecFunc(cm =>
  {
    uint ifEnrollNo = GetEnrollNo(conn, sub, period);
    // No enrollment gives validated 0.
    if(ifEnrollNo == 0) return (ifEnrollNo, (byte)0);
    EnrollNoCacheRec enrollNoRec = Lookup.EnrollNoCache.GetOrAdd(cm, ifEnrollNo);
    return (ifEnrollNo, enrollNoRec.Validated);
  });
  enrollNo = result.Item1;
  validated = result.Item2;
}
public static List<EnrolledSubjectRec> EnrolledSubjects(TConnection conn, uint enrollNo)
{
  var subjects = new List<EnrolledSubjectRec>();
  // 0 means no enrollment, so an empty list is returned.
  if(enrollNo == 0) return subjects;
  CacheUIntKey<ClassCacheRec> classCache = Lookup.ClassCache;
  CacheUIntKey<SubjectCacheRec> subjectCache = Lookup.SubjectCache;
  using(new PooledReaderCommand(conn, out MySqlDataReader dr, out MySqlCommand cm, Lookup.SQL_EnrollNoEnrolledClassSel,
    TConnection.Parameter("EnrollNo", MySqlDbType.UInt32, enrollNo)
  ))
  {
    while(dr.Read())
    {
      uint enrollDet = dr.GetUInt32(0);
      uint classId = dr.GetUInt32(1);
      ClassCacheRec classRec = classCache.GetOrAdd(cm, classId);
      SubjectCacheRec subjRec = subjectCache.GetOrAdd(cm, classRec.Subject);
      ushort schedule = TConvert.ToUShort(dr[2]);
      // Zero schedule, room or instructor ids give empty text, so Schedule can be " - ".
      string scheduleStr = schedule == 0 ?  string.Empty : TLookup.GetString(cm, Lookup.Table_Sched, Lookup.Field_Name, schedule);
      ushort room = TConvert.ToUShort(dr[3]);
      string roomStr = room == 0 ?  string.Empty : TLookup.GetString(cm, Lookup.Table_Room, Lookup.Field_Code, room);
      ushort inst = TConvert.ToUShort(dr[4]);
      string instStr = inst == 0 ?  string.Empty : TLookup.GetString(cm, Lookup.Table_Inst, Lookup.Field_CallName, inst);
      string[] sectionRow = TLookup.GetRow(cm, Lookup.Table_Section, classRec.Section);
      string section = TLookup.GetString(sectionRow, Lookup.Table_Section, Lookup.Field_Code);
      ushort secCrs = TLookup.GetUShort(sectionRow, Lookup.Table_Section, Lookup.Field_Course);
      subjects.Add(new EnrolledSubjectRec()
      {
        ClassCode = classRec.Code,
        SubjCode = subjRec.Code,
        SubjName = subjRec.Name,
        Units = classRec.Units,
        TfUnits = classRec.TfUnits,
        LabUnits = classRec.LabUnits,
        Schedule = scheduleStr + " - " + roomStr,
        InstCode = instStr,
        SectionCode = section,
        ClassId = classId,
        EnrollDet = enrollDet,
        Subject = classRec.Subject,
        Section = classRec.Section,
        Dept = classRec.Dept,
        SecCrs = secCrs,
        Professional = subjRec.Professional
      });
    }
  }
  return subjects;
}
public static List<string[]> PreEnlistedSubjects(TConnection conn, uint sub, ushort period, ushort curr, bool checkPrereq)
{
  MySqlParameter pClass = TConnection.Parameter(Lookup.Field_Class, MySqlDbType.UInt32, sub);
  MySqlParameter pPeriod = TConnection.Parameter(Lookup.Field_Period, MySqlDbType.UInt16, period);
  MySqlParameter pUserCurr = TConnection.Parameter(Lookup.Field_UserCurr, MySqlDbType.UInt16, curr);
  MySqlParameter pSubject = TConnection.Parameter(Lookup.Field_Subject, MySqlDbType.UInt16, 0);
  List<string[]> preEnlist = new List<string[]>();
  using(new PooledReaderCommand(conn, out MySqlDataReader dr, out MySqlCommand cm,
    Lookup.SQL_ClassSubjectSubCurrCodeSel, pPeriod, pClass))
  while(dr.Read())
  {
    ushort subject = dr.GetUInt16(0);
    string code = dr.GetString(1);
    string name = dr.GetString(2);
    byte regOnly = dr.GetByte(3);
    byte maxUnits = TConvert.ToByte(dr[4]);
    uint classId = dr.GetUInt32(5);
    pSubject.Value = subject;
    // Runs one query per prerequisite row when checkPrereq is set.
    string prereq = checkPrereq ? Prereq(conn, pClass, pSubject, pUserCurr) : string.Empty;
    preEnlist.Add(new string[]
    {
      code, name,
      prereq.Length == 0 ? (maxUnits == 1 ? "Passed" : "OK") : ResourceStrings.LookupString(26286) + prereq,
      subject.ToString(), regOnly.ToString(), maxUnits.ToString(), classId.ToString()
    });
  }
  return preEnlist;
}
public static List<string[]> EnlistedSubjects(TConnection conn, uint sub, ushort period)
{
  MySqlParameter pClass = TConnection.Parameter(Lookup.Field_Class, MySqlDbType.UInt32, sub);
  MySqlParameter pPeriod = TConnection.Parameter(Lookup.Field_Period, MySqlDbType.UInt16, period);
  List<string[]> enlisted = new List<string[]>();
  using(new PooledReader(conn, out MySqlDataReader dr,
    Lookup.SQL_ClassSub4CurrCodeSel, pPeriod, pClass))
  while(dr.Read())
    enlisted.Add(new string[]
    {
      dr.GetString(0), dr.GetString(1), dr.GetInt32(2).ToString(), dr.GetUInt32(3).ToString(),
      dr.GetUInt16(4).ToString(),dr.GetUInt32(5).ToString()
    });
  return enlisted;
}

#endregion

#region ClassEnrollment
public static List<ClassSched> GetSchedLookup(MySqlCommand cm, string cond, out List<ushort> subjList)
{
  List<ClassSched> schedLookupList = new List<ClassSched>();
  subjList = new List<ushort>();
  using(MySqlDataReader dr = TConnection.NewReader(cm, Lookup.SQL_ClassSchedSectionSubjectSel + cond + Lookup.SQL_ClassSchedSectionSubjectOrderBy))
    while(dr.Read())
    {
      dr.GetUInt32(0);
      ushort subject = dr.GetUInt16(1);
      // Classes without a schedule row get day, start and end 0, and such rows never clash in
      // TimeOverlap.
      bool nullDay = dr[3] == DBNull.Value;
      schedLookupList.Add(new ClassSched() {
        Class = dr.GetUInt32(0), Subject = subject, Section = dr.GetUInt16(2),
        Day = nullDay ? (byte)0 : dr.GetByte(3), Start = nullDay ? (byte)0 : dr.GetByte(4), End = nullDay ? (byte)0 : dr.GetByte(5),
      });
      // subjList holds each subject once and is sorted. schedLookupList keeps the query order,
      // which must keep each class's rows together for FindNoOverlapClass.
      if(subjList.IndexOf(subject) == -1) subjList.Add(subject);
    }
  subjList.Sort();
  return schedLookupList;
}
public static List<ClassSched> GetSchedLookup(List<ClassSched> classSched, List<ClassCount> classIds)
{
  List<ClassSched> selected = new List<ClassSched>();
  if(classIds.Count == 0) return selected;
  foreach(ClassSched classSchedRec in classSched)
    if(classIds.FindIndex(a => a.Class == classSchedRec.Class) != -1)
      selected.Add(classSchedRec);
  return selected;
}
public static List<ClassCount> RetrieveClassCount(TConnection conn, MySqlCommand cm, ushort period, byte campus, ushort course, ushort curr, byte year,
  MajorMinorSubjects majorMinor, byte sectionNo, byte regular, string subjects, out ushort sectionId, out bool schedFound)
{
  List<ClassCount> classCountList = new List<ClassCount>();

  // The subjects text is placed as given inside the IN list, so it must be a comma-separated list
  // of subject ids. Numeric filters are appended as literals.
  string cond = Lookup.SQL_ClassPeriodCurrYearMajorNoSubjectsCanceledNClassCond + period.ToString()
    + Lookup.SQL_ClassSubjectIdIn + subjects + ")";
  TString.AddAnd(ref cond, Lookup.SQL_ClassCampus + campus.ToString(), campus != 0, false);
  // Course and curriculum narrow the search only for regular students. Irregular students may take
  // classes of any course or curriculum.
  TString.AddAnd(ref cond, Lookup.SQL_ClassCourse + course.ToString(), course != 0 && regular == 1, false);
  TString.AddAnd(ref cond, Lookup.SQL_ClassCurr + curr.ToString(), curr != 0 && regular == 1, false);
  // Year and section number are filtered together, and only when a section number is given.
  TString.AddAnd(ref cond, Lookup.SQL_ClassYearNo + year.ToString() + Lookup.SQL_ClassSectionNo + sectionNo.ToString(), sectionNo != 0, false);
  string colMajor = Lookup.SQL_ClassColMajor;
  TString.AddAnd(ref cond, colMajor + ((byte)majorMinor).ToString(), majorMinor != 0, false);
  List<ushort> subjList;
  List<ClassSched> classSched = GetSchedLookup(cm, cond, out subjList);
  sectionId = 0;
  int nSubjs = subjList.Count;
  // None of the subjects has a class matching the filters. schedFound lets the caller tell this
  // apart from a search that found classes but no complete section.
  if(nSubjs == 0)
  {
    schedFound = false;
    return classCountList;
  }
  schedFound = true;

  subjects = string.Empty;
  foreach(ushort subj in subjList)
    subjects += ",`" + subj.ToString();
  subjects = subjects.Substring(1);

  ushort prevSection = 0;
  bool nonOverlapping = true;
  byte nClasses = 0;
  bool firstSection = true;
  HashSet<int> usedClasses = new HashSet<int>();
  CacheUIntKey<ClassCacheRec> classCache = Lookup.ClassCache;
  CacheUIntKey<ushort> classCountCache = Lookup.ClassCountCache;
  // The loop relies on rows arriving grouped by section, because a section is only judged once the
  // next section begins.
  using(new PooledReader(conn, out MySqlDataReader dr,
    Lookup.SQL_ClassClassSectionSel + cond + Lookup.SQL_ClassValidatedCourseAND + course.ToString() + ResourceStrings.LookupString(31050)))
  {
    while(dr.Read())
    {
      uint classId = dr.GetUInt32(0);
      ClassCacheRec classRec = classCache.GetOrAdd(cm, classId);
      ushort section = classRec.Section;
      ushort subject = classRec.Subject;
      uint mergeIn = classRec.MergeIn;
      ushort maximum = classRec.Maximum;
      ushort count = classCountCache.GetOrAdd(cm, classId);
      // A class merged into another counts as closed here, whatever its own count.
      bool open = mergeIn == 0 ? count < maximum : false;

      // A section wins outright when it has exactly one open class per subject: nClasses equals
      // the subject count and no subject was seen twice. The first such section is returned.
      if(section != prevSection)
      {
        if(!firstSection && nClasses == nSubjs && nonOverlapping)
        {
          sectionId = prevSection;
          List<ClassCount> sectionClassCountList = new List<ClassCount>();
          // Collects the previous section's entries by walking back from the end of the list, so
          // the result comes out in reverse row order.
          for(int i2 = classCountList.Count - 1; i2 >= 0 && classCountList[i2].Section == prevSection; i2--)
            sectionClassCountList.Add(classCountList[i2]);
          return sectionClassCountList;
        }
        else
        {
          firstSection = false;
          prevSection = section;
          nClasses = 0;
          nonOverlapping = true;
          usedClasses.Clear();
        }
      }

      if(open)
      {
        nClasses++;
        // A second open class of the same subject makes the section unusable for the outright
        // match. prevSection already equals section at this point.
        if(!usedClasses.Add(prevSection * 100000 + subject))
          nonOverlapping = false;
        classCountList.Add(new ClassCount() {
          Class = classId, Section = section, Subject = subject, MergeIn = mergeIn, Maximum = maximum, Count = count, Open = open
        });
      }
    }
  }
  //Check last section
  if(nClasses == nSubjs && nonOverlapping)
  {
    sectionId = prevSection;
    List<ClassCount> sectionClassCountList = new List<ClassCount>();
    for(int i2 = classCountList.Count - 1; i2 >= 0 && classCountList[i2].Section == prevSection; i2--)
      sectionClassCountList.Add(classCountList[i2]);
    return sectionClassCountList;
  }
  //Assign section with the least overlapping
  List<SubjectIndex> subjectIndexList = new List<SubjectIndex>();
  foreach(ushort subj in subjList)
    subjectIndexList.Add(new SubjectIndex() { Subject = subj, Index = 0 });
  ValidateClassMaxCounts(classCountList);
  List<ClassCount> bestCombination = new List<ClassCount>();
  Random random = new Random();
  // Subjects are tried in random order, so two calls with the same input can return different
  // combinations.
  subjectIndexList = subjectIndexList.OrderBy(a => random.Next()).ToList();
  bool complete;
  // Repeats the search until a full combination is found or the first subject runs out of classes.
  // A full combination always replaces the best; a partial one replaces it only when it holds more
  // classes.
  do
  {
    HasOverlap(subjectIndexList, classSched, out List<ClassCount> curCombination, out bool possible, out complete);
    if(possible || curCombination.Count > bestCombination.Count)
    {
      bestCombination = curCombination;
      // sectionId is the section of the first class in the chosen combination, which may mix
      // sections.
      sectionId = curCombination[0].Section;
    }
  } while(complete);
  return bestCombination;
}
/// <summary>
/// Returns the classes that are not yet full.
/// </summary>
public static List<uint> OpenClasses(MySqlCommand cm, List<uint> classIds, bool countEnrolled, out int closedCount)
{
  // Without counting, the list is returned as is and nothing is reported closed.
  if(!countEnrolled)
  {
    closedCount = 0;
    return classIds;
  }
  // classIds is changed in place, so the caller's list and the returned one are the same instance.
  int countCount = classIds.Count;
  CacheUIntKey<ClassCacheRec> classCache = Lookup.ClassCache;
  CacheUIntKey<ushort> classCountCache = Lookup.ClassCountCache;
  var pClass = TConnection.Parameter(Lookup.Field_Class, MySqlDbType.UInt32, 0);
  List<int> closedIndexes = new List<int>();

  for(int i = 0; i < classIds.Count; i++)
  {
    uint classId = classIds[i];
    ClassCacheRec classRec = classCache.GetOrAdd(cm, classId);
    uint mergeIn = classRec.MergeIn;
    ushort maximum = classRec.Maximum;
    ushort count = classCountCache.GetOrAdd(cm, classId);
    // A merged class is judged by its merge target: the target's maximum and a fresh count of the
    // target replace the class's own values.
    if(mergeIn != 0)
    {
      maximum = classCache.GetOrAdd(cm, mergeIn).Maximum;
      pClass.Value = mergeIn;
      count = TConvert.ToUShort(TConnection.NewScalar(cm, Lookup.SQL_ClassCountCachedClass, pClass));
    }
    if(count >= maximum)
      closedIndexes.Add(i);
  }
  if(closedIndexes.Count > 0) //Remove last so indexes won't change
    for(int i = closedIndexes.Count - 1; i >= 0; i--)
      classIds.RemoveAt(closedIndexes[i]);
  closedCount = countCount - classIds.Count;
  return classIds;
}
/// <summary>
/// Assign to each enrolled class the corresponding enrollment detail(EnrollNo) and set the section.
/// </summary>
public static void EnrollClasses(MySqlCommand cm, uint enrollNo, List<uint> classIds, bool enrollHideNoSched, out ushort section)
{
  var pEnrollNo = TConnection.Parameter(Lookup.Field_EnrollNo, MySqlDbType.UInt32, enrollNo);
  var pClass = TConnection.Parameter(Lookup.Field_Class, MySqlDbType.UInt32, 0);
  Dictionary<ushort, int> mergeSect = new Dictionary<ushort, int>();

  foreach(uint classId in classIds)
  {
    ClassCacheRec classRec = Lookup.ClassCache.GetOrAdd(cm, classId);
    // With enrollHideNoSched set, classes flagged NoSched are skipped entirely: they are not
    // inserted, not counted for the section, and their count cache is kept.
    if(!enrollHideNoSched || !classRec.NoSched)
    {
      pClass.Value = classId;
      TConnection.NewNonQuery(cm, Lookup.SQL_ClassEnrollClassCtrlNoSchedInInsert, pEnrollNo, pClass);
      if(mergeSect.ContainsKey(classRec.Section))
        mergeSect[classRec.Section]++;
      else
        mergeSect.Add(classRec.Section, 1);
      Lookup.ClassCountCache.Delete(classId, true);
    }
  }

  // The returned section is the one holding most of the enrolled classes, e.g. three classes in
  // section 5 and one in section 7 give 5. A tie keeps the first section reached during
  // enumeration. With no class inserted, the section stays 0.
  section = 0;
  int maxIn = 0;//Section Id mode
  foreach(var pair in mergeSect)
    if(pair.Value > maxIn)
    {
      maxIn = pair.Value;
      section = pair.Key;
    }

  // The cached enrolled-class list and units for this enrollment are dropped so the next read
  // reflects the new classes.
  TLookup.DeleteObject(Lookup.Object_EnrolledClasses, enrollNo);
  Lookup.EnrolledUnitsCache.Delete(enrollNo, true);
}
public static string ClassCode(string s)
{
  // Strips the leading zeros after the first character: "A0012" becomes "A12", and "A0000" becomes
  // "A".
  if(s.Length == 0) return string.Empty;
  return s[0].ToString() + s.Substring(1).TrimStart('0');
}
/// <summary>
/// Validate class maximums with the total counts of merging classes.
/// </summary>
private static void ValidateClassMaxCounts(List<ClassCount> classCount)
{
  // A closed class that is merged into another is judged by its merge group. The counts of all
  // classes sharing the same MergeIn are summed, and the whole group reopens when the sum is below
  // this class's Maximum, e.g. counts 10 and 15 against a maximum of 30.
  for(int i = 0; i < classCount.Count; i++)
  {
    var cc = classCount[i];
    if(!cc.Open && cc.MergeIn != 0)
    {
      ushort totalCount = 0;
      List<int> indexesOfMerged = new List<int>();
      for(int i2 = 0; i2 < classCount.Count; i2++)
      {
        if(classCount[i2].MergeIn == cc.MergeIn)
        {
          totalCount += classCount[i2].Count;
          indexesOfMerged.Add(i2);
        }
      }
      if(totalCount < cc.Maximum)
        foreach(int i2 in indexesOfMerged)
          classCount[i2].Open = true;
    }
  }
  //Remove those that are still closed
  for(int i = classCount.Count - 1; i >= 0; i--)
    if(!classCount[i].Open)
      classCount.RemoveAt(i);
}
/// <summary>
/// One step of a backtracking search. Each SubjectIndex holds the row where the search for that
/// subject resumes. A call picks, subject by subject, the first class that clashes with none
/// already picked. On a dead end it moves the previous subject on to its next class, so the
/// following call tries a new combination.
/// </summary>
private static void HasOverlap(List<SubjectIndex> subjIndex, List<ClassSched> schedList, out List<ClassCount> newClassList, out bool possible, out bool completed)
{
  List<ClassSched> curList = new List<ClassSched>();
  newClassList = new List<ClassCount>();
  int subjCnt = 0, newCnt = 0;
  possible = false;
  completed = true;
  for(int i = 0; i < subjIndex.Count; i++)
  {
    ushort subject = subjIndex[i].Subject;
    subjCnt++;
    int newStartClass = FindNoOverlapClass(curList, schedList, subject, subjIndex[i].Index);
    // No clash-free class is left for this subject. For a later subject, its start is reset and
    // the previous subject skips past the rows of the class it had, so the caller retries. For the
    // first subject the search is exhausted, and completed becomes false, which ends the caller's
    // loop.
    if(newStartClass == -1)
    {
      if(i > 0)
      {
        subjIndex[i].Index = 0;
        int prevClass = subjIndex[i - 1].Index;
        if(schedList.Count > prevClass)
        {
          uint curClassId = schedList[prevClass].Class;
          for(int scanFwd2 = prevClass; scanFwd2 < schedList.Count && schedList[scanFwd2].Class == curClassId; scanFwd2++)
          {
            prevClass = scanFwd2;
          }
          subjIndex[i - 1].Index = prevClass + 1;
        }
      }
      else
        completed = false;
      possible = false;
      return;
    }
    else
    {
      newCnt++;
      subjIndex[i].Index = newStartClass;
      ushort prevSection = schedList[newStartClass].Section;
      uint prevClass = schedList[newStartClass].Class;
      //Get all the schedule.
      for(int scanFwd1 = newStartClass; scanFwd1 < schedList.Count && schedList[scanFwd1].Class == prevClass;scanFwd1++ )
        curList.Add(schedList[scanFwd1]);
      //Add the selected class for the subject
      newClassList.Add(new ClassCount() { Class = prevClass, Subject = schedList[newStartClass].Subject, Section = prevSection });
    }
  }
  // possible is true only when every subject got a class. completed then turns false, so the
  // caller stops at the first full combination.
  possible = subjCnt == newCnt && subjCnt > 0;
  completed = !possible && subjCnt > 0;
}
/// <summary>
/// Rows of one class must be contiguous in schedList. A class is rejected as a whole if any of its
/// rows clashes with curList, and the scan then jumps past its last row. Returns the index of the
/// first row of the chosen class, or -1.
/// </summary>
private static int FindNoOverlapClass(List<ClassSched> curList, List<ClassSched> schedList, ushort subject, int startClass = 0)
{
  int count = schedList.Count;
  for(int i = startClass; i < count; i++)
  {
    var curClass = schedList[i];
    if(curClass.Subject == subject)
    {//For every matching subject, select a class with no overlapping schedule
      uint curClassId = curClass.Class;
      bool matched = false;
      int j1 = i;
      for(int j = i;j < count && schedList[j].Class == curClassId; j++)
      {
        var currSched = schedList[j];
        j1 = j;
        if(DayInSched(curList, currSched.Day, currSched.Start, currSched.End))
        {
          matched = true;
          break;
        }
      }
      if(!matched)
      {
        return i;
      }
      while(j1 + 1 < count && schedList[j1 + 1].Class == curClassId) j1++;
      i = j1;
    }
  }
  return -1;
}
private static bool DayInSched(List<SchedLookup> dayTimeList, byte day, byte start, byte end)
{
  foreach(SchedLookup dayTime in dayTimeList)
    if(day == dayTime.Day && TimeOverlap(start, end, dayTime.Start, dayTime.End))
      return true;
  return false;
}
private static bool DayInSched(List<ClassSched> dayTimeList, byte day, byte start, byte end)
{
  foreach(ClassSched dayTime in dayTimeList)
    if(day == dayTime.Day && TimeOverlap(start, end, dayTime.Start, dayTime.End))
      return true;
  return false;
}
private static bool TimeOverlap(byte check_start, byte check_end, byte start, byte end)
{
  // True when either range's start lies inside the other's half-open range, or either end lies
  // inside the other's range open at its start. Ranges that only touch do not overlap: 8-10
  // against 10-12 is false, while 9-11 against 10-12 is true. Unscheduled rows with 0-0 never
  // overlap anything.
  if(!(check_start < start || check_start >= end) || !(check_end <= start || check_end > end) || !(start < check_start || start >= check_end) || !(end <= check_start || end > check_end))
    return true;
  return false;
}
public static uint GetEnrollNo(TConnection conn, uint sub, ushort period)
{
  // A missing row gives null, which Convert.ToUInt32 turns into 0, meaning no enrollment.
  return Convert.ToUInt32(conn.ExecScalar(ResourceStrings.LookupString(31707),
    TConnection.Parameter(ResourceStrings.LookupString(31517), MySqlDbType.UInt32, sub),
    TConnection.Parameter(ResourceStrings.LookupString(31513), MySqlDbType.UInt16, period)
  ));
}
public static uint GetEnrollNo(MySqlCommand cm, uint sub, ushort period)
{
  return Convert.ToUInt32(TConnection.NewScalar(cm, ResourceStrings.LookupString(31504),
    TConnection.Parameter(ResourceStrings.LookupString(31570), MySqlDbType.UInt32, sub),
    TConnection.Parameter(ResourceStrings.LookupString(31566), MySqlDbType.UInt16, period)
  ));
}
public static uint GetEnrollNoCache(MySqlCommand cm, uint sub, ushort period)
{
  return Convert.ToUInt32(TConnection.NewScalar(cm, ResourceStrings.LookupString(31561),
    TConnection.Parameter(ResourceStrings.LookupString(31371), MySqlDbType.UInt32, sub),
    TConnection.Parameter(ResourceStrings.LookupString(31367), MySqlDbType.UInt16, period)
  ));
}
/// <summary>
/// Creates the enrollment record of a student for the period or updates the existing one.
/// </summary>
public static EnrollNoCreated NewEnrollNo(TConnection conn, uint sub, ushort period, ushort course, ushort curr, byte dept, byte level, byte year, ushort section, byte graduating, ushort user)
{
  MySqlParameter pSub = TConnection.Parameter(ResourceStrings.LookupString(31486), MySqlDbType.UInt32, sub);
  MySqlParameter pPeriod = TConnection.Parameter(ResourceStrings.LookupString(31482), MySqlDbType.UInt16, period);
  MySqlParameter pCourse = TConnection.Parameter(ResourceStrings.LookupString(31477), MySqlDbType.UInt16, course);
  MySqlParameter pCurr = TConnection.Parameter(ResourceStrings.LookupString(31468), MySqlDbType.UInt16, curr);
  MySqlParameter pDept = TConnection.Parameter(ResourceStrings.LookupString(31465), MySqlDbType.UByte, dept);
  MySqlParameter pLevel = TConnection.Parameter(ResourceStrings.LookupString(31458), MySqlDbType.UByte, level);
  MySqlParameter pYear = TConnection.Parameter(ResourceStrings.LookupString(31453), MySqlDbType.UByte, year);
  MySqlParameter pSection = TConnection.Parameter(ResourceStrings.LookupString(31446), MySqlDbType.UInt16, section);
  MySqlParameter pGraduating = TConnection.Parameter(ResourceStrings.LookupString(31438), MySqlDbType.UByte, graduating);
  MySqlParameter pUser = TConnection.Parameter(ResourceStrings.LookupString(31429), MySqlDbType.UInt16, user);
  uint enrollNo = GetEnrollNo(conn, sub, period);
  bool created = false;
  // A new enrollment is inserted with today's date and the user. The cached lookup for this
  // student and period is evicted so it is read again.
  if(enrollNo == 0)
  {
    MySqlParameter pDate = TConnection.Parameter(ResourceStrings.LookupString(31294), MySqlDbType.Int32, TDateTime.NowInt());
    conn.ExecNonQuery(ResourceStrings.LookupString(31291), out long idIns, out int countIns,
      pSub, pPeriod, pDate, pCourse, pCurr, pDept, pLevel, pYear, pSection, pGraduating, pUser);
    enrollNo = (uint)idIns;
    created = true;
    Lookup.GetEnrollNoCache.Delete(new SubPeriodRec() { Sub = sub, Period = period }, true);
  }
  else
  {
    MySqlParameter pEnrollNo = TConnection.Parameter(ResourceStrings.LookupString(32250), MySqlDbType.UInt32, enrollNo);
    // For an existing enrollment only course, curriculum, department, level, year, section and
    // graduating are passed; date and user are not.
    conn.ExecNonQuery(ResourceStrings.LookupString(32243), pCourse, pCurr, pDept, pLevel, pYear, pSection, pGraduating, pEnrollNo);
  }
  // Evicted in both branches so the cached record matches the row.
  Lookup.EnrollNoCache.Delete(enrollNo, true);
  return new EnrollNoCreated() { EnrollNo = enrollNo, Created = created };
}
#endregion

#region ExportClassList
public static void GetStudClasses(TConnection conn, uint sub, ushort period, out string classIds, out string errorMsg)
{
  uint enrollNo = 0;
  using(new PooledReader(conn, out MySqlDataReader dr, Lookup.SQL_EnrollNoValidateWindowSel,
    TConnection.Parameter("Sub", MySqlDbType.UInt32, sub), TConnection.Parameter("Period", MySqlDbType.UInt16, period)
  ))
    if(dr.Read())
    {
      enrollNo = dr.GetUInt32(0);
      // Each failure returns an empty id list along with the message.
      if(dr.GetByte(1) > 0)
      {
        errorMsg = "This is a preenlisted window.";
        classIds = string.Empty;
        return;
      }
      if(dr.GetByte(2) == 0)
      {
        errorMsg = "Student is not validated.";
        classIds = string.Empty;
        return;
      }
    }
  // No row was found for the student and period.
  if(enrollNo == 0)
  {
    errorMsg = "This student have not enrolled yet.";
    classIds = string.Empty;
    return;
  }
  // Merged classes appear as their merge target ids. The list is cached per enrollment.
  var studClasses = TLookup.ObjectCache.GetOrAddX(new LookupObject() { Id = enrollNo, ObjectIndex = Lookup.Object_EnrolledClasses }, (c, o) => GetEnrolledClasses(c, enrollNo));
  classIds = string.Empty;
  foreach(var classId in studClasses)
    classIds += ",`" + classId.ToString();
  if(classIds.Length > 0)
    classIds = classIds.Substring(1);
  errorMsg = string.Empty;
}
/// <summary>
/// Get enrolled classes.
/// </summary>
public static List<uint> GetEnrolledClasses(MySqlCommand cm, uint enrollNo)
{
  var studClasses = new List<uint>();
  cm.CommandText = Lookup.SQL_EnrollNoEnrolledClassSel;
  // cm is reused, so earlier parameters are cleared before the single EnrollNo parameter is added.
  cm.Parameters.Clear();
  cm.Parameters.Add(TConnection.Parameter("EnrollNo", MySqlDbType.UInt32, enrollNo));
  using(MySqlDataReader dr = cm.ExecuteReader())
    while(dr.Read())
    {
      uint mergein = dr.GetUInt32(1);
      // A class merged into another is reported as its merge target, so several classes merged
      // into one target produce repeated ids.
      studClasses.Add(mergein == 0 ? dr.GetUInt32(0) : mergein);
    }
  return studClasses;
}
/// <summary>
/// Retrieve all the students of a class.
/// </summary>
public static List<StudentRec> RetrieveClassStudents(TConnection conn, uint classId, string mergeIn)
{
  ClassMergeCond(classId, mergeIn, out string cond, out MySqlParameter parClass, "d.");
  return RetrieveClassStudents(conn, cond, parClass);
}
public static List<StudentRec> RetrieveClassStudents(TConnection conn, string cond, MySqlParameter parClass)
{
  List<StudentRec> studList = new List<StudentRec>();
  CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;
  CacheUIntKey<SubjectCacheRec> subjectCache = Lookup.SubjectCache;
  using(new PooledReaderCommand(conn, out MySqlDataReader dr, out MySqlCommand cm, Lookup.SQL_ClassEnrollClassSubSel + cond, parClass))
  {
    while(dr.Read())
    {
      uint sub = dr.GetUInt32(0);
      SubCacheRec sRec = subCache.GetOrAdd(cm, sub);
      string formattedMiddle = sRec.Name.ToString().TrimEnd();
      ushort course = dr.GetUInt16(3);
      ushort curr = dr.GetUInt16(4);
      ushort subjectId = dr.GetUInt16(5);
      byte validated = dr.GetByte(6);
      byte cancelled = dr.GetByte(7);
      SubjectCacheRec subjRec = subjectCache.GetOrAdd(cm, subjectId);
      studList.Add(new StudentRec()
      {
        sub = sub, code = sRec.Code, name = formattedMiddle,
        courseCode = TLookup.GetString(cm, Lookup.Table_Course, Lookup.Field_Code, course), sex = dr.GetByte(1),
        classId = dr.GetUInt32(2), courseId = course, currId = curr, subject = subjectId, form9 = subjRec.Form9,
        validated = validated, cancelled = cancelled
      });
    }
  }
  return studList;
}
public static List<string[]> RetrieveClassStudentsFields(TConnection conn, string cond, MySqlParameter parClass, string addFields, string orderBy)
{
  List<string[]> studList = new List<string[]>();
  CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;

  using(new PooledReaderCommand(conn, out MySqlDataReader dr, out MySqlCommand cm, Lookup.SQL_SubSelect + addFields + Lookup.SQL_EnrollNoSubSubClassJoin + cond + orderBy, parClass))
  {
    // Layout: fields[0] is the student code, fields[1] the formatted name, and fields[2] onward
    // hold reader columns 1 to FieldCount-2, shifted by one. The last column is the cancel type,
    // and the one before it decides the "( " prefix. For example, with 6 columns, columns 1 to 4
    // land in fields 2 to 5.
    int numFields = dr.FieldCount - 1, cancelFieldIndex = dr.FieldCount - 2, fieldCountPlus = dr.FieldCount;
    while(dr.Read())
    {
      string[] fields = new string[fieldCountPlus];
      uint sub = dr.GetUInt32(0);
      SubCacheRec sRec = subCache.GetOrAdd(cm, sub);
      fields[0] = sRec.Code;
      for(int i = 1; i < numFields; i++) fields[i + 1] = dr[i].ToString();
      byte cancelled = dr.GetByte(numFields);
      string middle = sRec.Name.TrimEnd();
      // Cancelled rows get the prefix indexed by their cancel type. Otherwise, a flag value other
      // than 1 marks the name with "( ".
      fields[1] = cancelled == 0 ? dr.GetByte(cancelFieldIndex) == 1 ? middle : "( " + middle : Program.CancelTypePrefix[cancelled] + middle;
      studList.Add(fields);
    }
  }
  return studList;
}
/// <summary>
/// Each filter is added only when its value is non-zero, and its parameter is appended to pars in
/// the same order.
/// </summary>
public static void MasterListWhere(ushort period, byte level, byte dept, ushort course, byte year, bool detail, out string cond, out List<MySqlParameter> pars)
{
  cond = string.Empty;
  pars = new List<MySqlParameter>();
  TString.AddAnd(ref cond, Lookup.SQL_ClassPeriodCurrYear, true, pars, MySqlDbType.UInt16, period, false);
  TString.AddAnd(ref cond, Lookup.SQL_ClassLevelCourseYearNo, level != 0, pars, MySqlDbType.UByte, level, false);
  TString.AddAnd(ref cond, ResourceStrings.LookupString(29136), dept != 0, pars, MySqlDbType.UByte, dept, false);
  TString.AddAnd(ref cond, Lookup.SQL_ClassCourse, course != 0, pars, MySqlDbType.UInt16, course, false);
  TString.AddAnd(ref cond, Lookup.SQL_ClassColYear, year != 0, pars, MySqlDbType.UByte, year, false);
  TString.AddAnd(ref cond, Lookup.SQL_ClassClassSectionNoC, true, false);
  TString.AddAnd(ref cond, Lookup.SQL_SubjectsClassSelDet, detail, false);
}
public static List<MasterListRec> GetMasterList(TConnection conn, ushort period, byte level, byte dept, ushort course, byte year)
{
  MasterListWhere(period, level, dept, course, year, false, out string cond, out List<MySqlParameter> pars);
  CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;
  List<MasterListRec> results = new List<MasterListRec>();
  using(new PooledReaderCommand(conn, out MySqlDataReader dr, out MySqlCommand cm, Lookup.SQL_ClassUniqueSubSection + cond, pars.ToArray()))
  {
    while(dr.Read())
    {
      uint sub = dr.GetUInt32(0);
      ushort courseId = dr.GetUInt16(1);
      byte yearLevel = dr.GetByte(2);
      SubCacheRec sRec = subCache.GetOrAdd(cm, sub);
      results.Add(new MasterListRec() {
        Sub = sub,
        Code = sRec.Code,
        Name = sRec.Name,
        Course = TLookup.GetString(cm, Lookup.Table_Course, Lookup.Field_Code, courseId),
        Year = yearLevel
      });
    }
  }
  return results; 
}
public struct MasterListRec
{
  public uint Sub;
  public string Code;
  public string Name;
  public string Course;
  public byte Year;
}
public static List<string[]> RetrieveEnrollmentList(TConnection conn, RequestEnrollmentList data)
{
  // A '$' in AddFields switches to the alternative field list and adds the matching join.
  if(data.AddFields.Contains('$'))
  {
    data.AddFields = data.AddFields.Replace(Lookup.SQL_EnrollNoMasterlistOldAdd, Lookup.SQL_EnrollNoMasterlistNewAdd + string.Format(Lookup.SQL_SubjectYearNoMax, (byte)10, (byte)9, (byte)7, (byte)6, (byte)5, (byte)4, (byte)3));
    data.Join += Lookup.SQL_EnrollNoMasterlistNewJoin;
  }
  string cond = string.Empty;
  List<MySqlParameter> pars = new List<MySqlParameter>();
  TString.AddAnd(ref cond, Lookup.SQL_ClassPeriodCurrYearn, true, pars, MySqlDbType.UInt16, data.Period, false);
  TString.AddAnd(ref cond, Lookup.SQL_ClassLevelCourseYearNo, data.Level != 0, pars, MySqlDbType.UByte, data.Level, false);
  TString.AddAnd(ref cond, ResourceStrings.LookupString(29338), data.Dept != 0, pars, MySqlDbType.UByte, data.Dept, false);
  TString.AddAnd(ref cond, Lookup.SQL_ClassCourse, data.Course != 0, pars, MySqlDbType.UInt16, data.Course, false);
  TString.AddAnd(ref cond, ResourceStrings.LookupString(29436), data.Year != 0, pars, MySqlDbType.UByte, data.Year, false);
  TString.AddAnd(ref cond, Lookup.SQL_ClassClassSection, data.Section != 0, pars, MySqlDbType.UInt16, data.Section, false);
  cond += data.StatusCond;

  bool isUseLRN = data.ColLRN != 0;
  List<string[]> studList = new List<string[]>();
  List<uint> subs = new List<uint>();
  MySqlDataReader dr;
  MySqlCommand cm;

  //Retrieve Units data
  Dictionary<uint, ushort> classUnits = new Dictionary<uint, ushort>();
  bool retrieveAddUnit = data.RetrieveUnits == 1, zeroUnit = data.ZeroUnit;
  // Units are loaded per enrollment detail, with the same filters plus an optional subject. A
  // repeated detail id would make Add throw.
  if(retrieveAddUnit)
  {
    string unitCond = cond;
    TString.AddAnd(ref unitCond, Lookup.SQL_EnrollNoSubjectAnd, data.Subject != 0, pars, MySqlDbType.UInt16, data.Subject, false);
    using(new PooledReader(conn, out dr, Lookup.SQL_EnrollNoEnrolledClassSubjectUnitsFrom + unitCond + Lookup.SQL_EnrollNoEnrolledClassSubjecUnitstOrderBy, pars.ToArray()))
      while(dr.Read()) classUnits.Add(dr.GetUInt32(0), dr.GetUInt16(1));
  }

  #region Retrieve Students
  string addFields = retrieveAddUnit ? Lookup.SQL_EnrollNoSubjectUnitFields : string.Empty;
  addFields += data.AddFields;
  if(data.InitPwd == 1) addFields += Lookup.SQL_EnrollNoInitPwd;
  TString.AddAnd(ref cond, Lookup.SQL_SubCitizenshipAnd + data.Citizenship.ToString(), data.Citizenship != 0, false);
  CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;
  // LRN and strand overwrite result columns ColLRN-3 and ColLRN-2.
  int colLrn = data.ColLRN - 3;
  int colShs = colLrn + 1;
  using(new PooledReaderCommand(conn, out dr, out cm, 
    Lookup.SQL_EnrollNoEnrolledClassSubject + addFields + Lookup.SQL_EnrollNoMasterlistFrom + data.Join + Lookup.SQL_ClassSubjectWhere + cond + data.OrderBy, pars.ToArray()))
  {
    // Result layout: index 0 is the code, 1 is "name, middle name", 2 is sex, then reader columns
    // 1 to FieldCount-2 start at index 3. The last reader column is the enrollment detail id and
    // is not copied. For example, 8 columns give an array of 9 entries.
    int numFields = dr.FieldCount - 1, secSubConstant = dr.FieldCount - 1;
    int extraFields = secSubConstant + 2;
    while(dr.Read())
    {
      string[] result = new string[extraFields];
      uint sub = dr.GetUInt32(0);
      for(int i = 1; i < secSubConstant; i++) result[i + 2] = dr[i].ToString();
      SubCacheRec sRec = subCache.GetOrAdd(cm, dr.GetUInt32(0));
      // A student missing from the cache leaves code, name, sex and the LRN columns empty.
      if(sRec != null)
      {
        result[0] = sRec?.Code;
        result[1] = sRec?.Name + ", " + sRec?.MiddleName;
        result[2] = sRec?.Sex.ToString();
        if(isUseLRN)
        {
          result[colLrn] = sRec.Lrn.ToString();
          result[colShs] = TLookup.GetString(cm, Lookup.Table_Strand, Lookup.Field_Code, sRec.ShsStrand);
        }
      }
      else
      {
        result[0] = result[1] = result[2] = string.Empty;
        if(isUseLRN)
          result[colLrn] = result[colShs] = string.Empty;
      }
      uint enrollDet = dr.GetUInt32(numFields);
      bool include = classUnits.TryGetValue(enrollDet, out ushort units);
      // zeroUnit takes precedence and keeps only rows with no units entry or zero units. With
      // units loaded, the count goes to result[5] and only rows with an entry are kept. Otherwise
      // every row is kept. subs stays index-aligned with studList.
      if(zeroUnit)
      {
        if(units == 0)
        {
          studList.Add(result);
          subs.Add(sub);
        }
      }
      else if(retrieveAddUnit)
      {
        result[5] = units.ToString();
        if(include)
        {
          studList.Add(result);
          subs.Add(sub);
        }
      }
      else
      {
        studList.Add(result);
        subs.Add(sub);
      }
    }
  }
  #endregion

  #region initial_pwd
  if(data.InitPwd == 1)
  {
    // The password column's position is the number of commas in addFields plus 4.
    int pwdIndex = addFields.Count(a => a == ',') + 4;
    MySqlParameter pSub = TConnection.Parameter(Lookup.Field_Sub, MySqlDbType.VarChar, string.Empty);
    MySqlParameter pPwd = TConnection.Parameter(Lookup.Field_Pwd, MySqlDbType.VarChar, string.Empty);
    // Iterates backwards so that RemoveAt leaves earlier rows, and their subs[r] entries, aligned.
    // Rows that already have a value are dropped. The rest get a new six-digit password, stored
    // hashed and returned in plain text in the row.
    using(new PooledCommand(conn, out cm))
    for(int r = studList.Count - 1; r >= 0; r--)
    {
      string[] row = studList[r];
      if(row[pwdIndex].Length == 0)
      {
        string p = TRandom.GetDigits(6);
        row[pwdIndex] = p;
        pSub.Value = row[0];
        pPwd.Value = TSecurity.Hash256(p);
        TConnection.NewNonQuery(cm, Lookup.SQL_SubUpdatePwd, pSub, pPwd);
        // The cached student record is evicted after its password changes.
        Lookup.SubCache.Delete(subs[r], true);
      }
      else
        studList.RemoveAt(r);
    }
  }
  #endregion

  return studList;
}

#endregion
#region ClassMergeCond
public static void ClassMergeCond(uint classId, string mergeIn, out string cond, out MySqlParameter parClass, string alias = "d.")
{
  // An empty mergeIn filters by the single class parameter. Otherwise mergeIn is placed inside an
  // IN list that is closed here.
  cond = mergeIn.Length == 0 ? alias + Lookup.SQL_ClassClassIdC : alias + Lookup.SQL_ClassMergeInIn + mergeIn + "')";
  parClass = TConnection.Parameter(Lookup.Field_Class, MySqlDbType.UInt32, classId);
}
#endregion
}//Class
}//Ns
