using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Http;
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
#region Currload
/// <summary>
/// Determines the curriculum year level of a student and the unfinished subjects to take.
/// </summary>
public static byte CurrYear(MySqlCommand cm, uint sub, byte level, ushort curr, byte term, byte autoEval, byte regular, byte maxUnits, bool checkHigherLevel, out bool graduating, out bool finishedAll)
{
  var gDet = new Dictionary<uint, byte>();
  var gImp = new Dictionary<uint, byte>();
  var unfinishedSubjects = new List<ushort>();
  var equiv = Program.GetEquiv(cm);
  var currDict = new Dictionary<ushort, List<SubjectTermUnits>[]>();

  MySqlParameter pSub = TConnection.Parameter(Lookup.Field_Sub, MySqlDbType.UInt32, sub);
  MySqlParameter pCurr = TConnection.Parameter(Lookup.Field_Curr, MySqlDbType.UInt16, curr);
  MySqlParameter pLevel = TConnection.Parameter(Lookup.Field_Level, MySqlDbType.UByte, level);
  object oldest = TConnection.NewScalar(cm, Lookup.SQL_StudSubStudeLevelCurrCountSel, pSub, pLevel);
  // With no row, the starting year is 1.
  byte oldYear = oldest == null ? (byte)1 : Convert.ToByte(oldest);
  return CurrYear(cm, term, sub, curr, oldYear, autoEval == 1, currDict, equiv, gDet, gImp, regular, maxUnits, checkHigherLevel, unfinishedSubjects, out graduating, out finishedAll);
}
public static byte CurrYear(MySqlCommand cm, byte term, uint sub, ushort curr, byte oldYear,
  bool autoEval, Dictionary<ushort, List<SubjectTermUnits>[]> currDict, ConcurrentDictionary<ushort, List<ushort>> equiv, Dictionary<uint, byte> gdet, Dictionary<uint, byte> gimp,
  byte regular, byte maxUnits, bool checkHigherLevel, List<ushort> unfinishedSubjects, out bool graduating, out bool finishedAll)
{
  // The containers are cleared so callers can reuse them across students.
  gdet.Clear();
  gimp.Clear();
  unfinishedSubjects.Clear();
  finishedAll = false;
  graduating = false;
  bool irregular = regular == (byte)StudRegular.Irregular;

  MySqlParameter pSub = TConnection.Parameter(Lookup.Field_Sub, MySqlDbType.UInt32, sub);
  using(MySqlDataReader dr = TConnection.NewReader(cm, Lookup.SQL_GradesDetSubjCredit, pSub))
  while(dr.Read())
  {
    ushort subject = dr.GetUInt16(0);
    byte remark = dr.GetByte(1);
    // A passing remark, once stored, is never replaced by a failing one: fail then pass keeps
    // pass, and pass then fail also keeps pass.
    if(gdet.ContainsKey(subject))
    {
      if(Program.Passed((GradeRemark)remark)) gdet[subject] = remark;
    }
    else
      gdet.Add(subject, remark);
  }
  using (MySqlDataReader dr = TConnection.NewReader(cm, Lookup.SQL_GradesImpSubjCredit, pSub))
  while(dr.Read())
  {
    uint key = dr.GetUInt32(0);
    byte remark = dr.GetByte(1);
    if(gimp.ContainsKey(key))
    {
      if(Program.Passed((GradeRemark)remark)) gimp[key] = remark;
    }
    else
      gimp.Add(key, remark);
  }
  Dictionary<ushort, uint> credit = GetCreditedSubject(cm, sub);

  List<SubjectTermUnits>[] curriculum = GetCurrDet(cm, currDict, curr);
  if(curriculum == null || curriculum.Length == 0) return 0;

  int finished = 0, allSubjects = 0;
  int lastLevel = curriculum.Length - 1;
  // The curriculum array is indexed by year, so the starting year is clamped to the highest year
  // present.
  oldYear = Math.Min(oldYear, (byte)lastLevel);
  byte year = oldYear;
  decimal cumulativeUnits = 0.0M;
  CacheUIntKey<SubjectCacheRec> subjCache = Lookup.SubjectCache;
  bool summerClosed = false;
  // Walks up from the starting year and returns the last year visited. It stops after the first
  // year whose finished share is below PromoteYearPercent, or after the first year when
  // checkHigherLevel is false.
  for (byte i = oldYear; i < curriculum.Length; i++)
  {
    var subjTerm = curriculum[i];
    if(subjTerm == null) continue;
    {
      year = i;
      int finishedCurr = 0;
      int allSubjectsCurr = 0;
      foreach(var subjectTermUnits in subjTerm)
      {
        allSubjectsCurr++;
        // Units are stored in hundredths: 300 means 3.00.
        decimal subjectTotal = subjectTermUnits.Units / (decimal)100;
        bool finishedSubject = Finished(equiv, gdet, gimp, credit, subjectTermUnits.Subject);
        //check equivalent subjects
        List<ushort> subjectEquiv;
        if(!finishedSubject && equiv.TryGetValue(subjectTermUnits.Subject, out subjectEquiv))
          foreach(ushort equivSubject in subjectEquiv)
          {
            finishedSubject = Finished(equiv, gdet, gimp, credit, equivSubject);
            if(finishedSubject) break;
          }
        // Unfinished subjects are taken only for the current term, or for any term for irregular
        // students, and only while the total stays within maxUnits.
        if(finishedSubject) finishedCurr++;
        else if(subjectTermUnits.Term == term || irregular)
        {
          // Only the first OJT subject counts its units. Later OJT subjects are added with zero
          // units.
          byte format9 = subjCache.GetOrAdd(cm, subjectTermUnits.Subject).Form9;
          //OJT
          if(format9 != 0 && TLookup.GetByte(cm, Lookup.Table_Form9, Lookup.Field_Type, format9) == (byte)Form9Type.OJT)
          {
            if(summerClosed)
              subjectTotal = 0;
            else
              summerClosed = true;
          }
          if(cumulativeUnits + subjectTotal <= maxUnits)
          {
            cumulativeUnits += subjectTotal;
            unfinishedSubjects.Add(subjectTermUnits.Subject);
          }
        }
      }
      finished += finishedCurr;
      allSubjects += allSubjectsCurr;
      // allSubjectsCurr is never 0 here, since every stored year list holds at least one subject.
      double finishedCurrPercent = (double)finishedCurr / (double)allSubjectsCurr;
      if(!checkHigherLevel || finishedCurrPercent < Program.PromoteYearPercent) break;
    }
  }
  // Earlier years, from 1 to oldYear-1, are checked afterwards without a term filter, so they only
  // get the units budget left over.
  if(autoEval)
  {
    for (byte i = 1; i < oldYear; i++)
    {
      var subjTerm = curriculum[i];
      if(subjTerm == null) continue;
      {
        int finishedCurr = 0;
        int allSubjectsCurr = 0;
        foreach(var subjectTermUnits in subjTerm)
        {
          allSubjectsCurr++;
          decimal subjectTotal = subjectTermUnits.Units / (decimal)100;
          bool finishedSubject = Finished(equiv, gdet, gimp, credit, subjectTermUnits.Subject);
          //check equivalent subjects
          List<ushort> subjectEquiv;
          if(!finishedSubject && equiv.TryGetValue(subjectTermUnits.Subject, out subjectEquiv))
            foreach(ushort equivSubject in subjectEquiv)
            {
              finishedSubject = Finished(equiv, gdet, gimp, credit, equivSubject);
              if(finishedSubject) break;
            }
          if(finishedSubject) finishedCurr++;
          else if(cumulativeUnits + subjectTotal <= maxUnits)
          {
            cumulativeUnits += subjectTotal;
            unfinishedSubjects.Add(subjectTermUnits.Subject);
          }
        }
        finished += finishedCurr;
        allSubjects += allSubjectsCurr;
      }
    }
  }
  finishedAll = finished == allSubjects;
  // Graduating means every counted subject is finished or already picked, e.g. 40 counted, 35
  // finished and 5 picked. Only visited years are counted.
  graduating = (finished + unfinishedSubjects.Count) == allSubjects;
  return year;
}
/// <summary>
/// Returns the credited subjects keyed by the credited record.
/// </summary>
public static Dictionary<uint, ushort> GetSubjectCredited(MySqlCommand cm, uint sub)
{
  var credit = new Dictionary<uint, ushort>();
  using(MySqlDataReader dr = TConnection.NewReader(cm, Lookup.SQL_CreditSubjSubjectSel,
    TConnection.Parameter(Lookup.Field_Sub, MySqlDbType.UInt32, sub)
  ))
  while(dr.Read())
    credit[dr.GetUInt32(0)] = dr.GetUInt16(1);
  return credit;
}

/// <summary>
/// Returns the set of credited subject.
/// </summary>
public static Dictionary<ushort, uint> GetCreditedSubject(MySqlCommand cm, uint sub)
{
  // Later rows for the same subject overwrite earlier ones.
  var credit = new Dictionary<ushort, uint>();
  using(MySqlDataReader dr = TConnection.NewReader(cm, Lookup.SQL_CreditSubjSubjSubSel,
    TConnection.Parameter(Lookup.Field_Sub, MySqlDbType.UInt32, sub)
  ))
  while(dr.Read())
    credit[dr.GetUInt16(0)] = dr.GetUInt32(1);
  return credit;
}

public static List<SubjectTermUnits>[] GetCurrDet(MySqlCommand cm, Dictionary<ushort, List<SubjectTermUnits>[]> currDict, ushort curr)
{
  if(curr == 0) return null;
  List<SubjectTermUnits>[] subjs;
  if(currDict.TryGetValue(curr, out subjs))
    return subjs;

  // Memoized per call in currDict, then loaded from the object cache sorted by year in descending
  // order.
  var currDet = TLookup.ObjectCache.GetOrAdd(cm, new LookupObject() { Id = curr, ObjectIndex = Lookup.Object_CurrDetYearDESCNo }, (c, o) => GetCurrDet(c, (ushort)o.Id, CurrDetOrderBy.YearDESCNo));
  List<SubjectTermUnits> subjTermList = null;
  short oldYear = -1;
  // The first year seen is the highest, so it sizes the array and all lower years fit: years 4
  // down to 1 give length 5, with index 0 unset. A curriculum without rows leaves null, and that
  // null is also stored in currDict.
  foreach(var curriculum in currDet)
  {
    ushort subject = curriculum.Subject;
    byte year = curriculum.Year;
    byte term = curriculum.Term;
    ushort units = curriculum.Units;
    if(year == oldYear)
    {
      subjTermList.Add(new SubjectTermUnits() { Subject = subject, Term = term, Units = units });
    }
    else
    {
      if(subjTermList != null)
      {
        if(subjs == null) subjs = new List<SubjectTermUnits>[oldYear + 1];
        subjs[oldYear] = subjTermList;
        subjTermList = null;
      }
      oldYear = year;      
      subjTermList = new List<SubjectTermUnits>();
      subjTermList.Add(new SubjectTermUnits() { Subject = subject, Term = term, Units = units });
    }
    if(subjTermList != null)
    {
      if(subjs == null) subjs = new List<SubjectTermUnits>[oldYear + 1];
      subjs[oldYear] = subjTermList;
    }
  }
  currDict.Add(curr, subjs);
  return subjs;
}
public struct SubjectTermUnits
{
  public ushort Subject;
  public byte Term;
  public ushort Units;
}
#endregion

#region Evaluate
/// <summary>
/// Returns if the given subject is finished... (according to the Grading system)
/// </summary>
public static EvalResult EvaluateInternal(Dictionary<uint, ushort> creditDict, Dictionary<ushort, bool> currDict,
  ConcurrentDictionary<ushort, List<ushort>> equivDict, ushort subject, GradeRemark remark, bool ignoreCurr, out ushort currSubj)
{
  // Checks run in this order: the subject itself (or any subject when ignoreCurr is set), an
  // equivalent in the curriculum, the credited target, then an equivalent of that target. A
  // Credited remark with no match still counts, with currSubj 0.
  if(ignoreCurr || currDict.ContainsKey(subject))
  {
    currSubj = subject;
    return EvalPassed(EvalResult.Passed, remark);
  }
  List<ushort> equivList;
  if(equivDict.TryGetValue(subject, out equivList))
    foreach(ushort equiv in equivList)
      if(currDict.ContainsKey(equiv))
      {
        currSubj = equiv;
        return EvalPassed(EvalResult.Equivalent, remark);
      }
  ushort currTargetSubject;
  if(creditDict.TryGetValue(subject, out currTargetSubject))
  {
    if(currDict.ContainsKey(currTargetSubject))
    {
      currSubj = currTargetSubject;
      return EvalPassed(EvalResult.Credited, remark);
    }
    else if(equivDict.TryGetValue(currTargetSubject, out equivList))
      foreach(ushort equiv in equivList)
        if(currDict.ContainsKey(equiv))
        {
          currSubj = equiv;
          return EvalPassed(EvalResult.CreditedEquiv, remark);
        }
  }
  currSubj = 0;
  if(remark == GradeRemark.Credited)
    return EvalPassed(EvalResult.Credited, remark);
  return EvalResult.None;
}
/// <summary>
/// Returns if the given subject is finished for external institution... (according to the Grading system)
/// </summary>
public static EvalResult EvaluateExternal(Dictionary<uint, ushort> creditDict, Dictionary<ushort, bool> currDict,
  ConcurrentDictionary<ushort, List<ushort>> equivDict, uint subject, GradeRemark remark, bool ignoreCurr, out ushort currSubj)
{
  // External subjects reach the curriculum only through a credit mapping. With ignoreCurr they
  // count as Credited, with no curriculum subject.
  if(ignoreCurr)
  {
    currSubj = 0;
    return EvalPassed(EvalResult.Credited, remark);
  }
  ushort currTargetSubject;
  if(creditDict.TryGetValue(subject, out currTargetSubject))
  {
    if(currDict.ContainsKey(currTargetSubject))
    {
      currSubj = currTargetSubject;
      return EvalPassed(EvalResult.Credited, remark);
    }
    List<ushort> equivList;
    if(equivDict.TryGetValue(currTargetSubject, out equivList))
      foreach(ushort equiv in equivList)
        if(currDict.ContainsKey(equiv))
        {
          currSubj = equiv;
          return EvalPassed(EvalResult.CreditedEquiv, remark);
        }
  }
  currSubj = 0;
  if(remark == GradeRemark.Credited)
    return EvalPassed(EvalResult.Credited, remark);
  return EvalResult.None;
}
private static bool Finished(ConcurrentDictionary<ushort, List<ushort>> equiv, Dictionary<uint, byte> gDet, Dictionary<uint, byte> gImp, Dictionary<ushort, uint> credit, ushort subject)
{
  byte gRemark;
  uint finalGrade;
  bool finishedSubject = false;
  // A subject with a credited record is judged by that record's remark, imported grade first, and
  // its own grade is not consulted.
  if(credit.TryGetValue(subject, out finalGrade))
  {
    finishedSubject = gImp.TryGetValue(finalGrade, out gRemark) ? Program.Passed((GradeRemark)gRemark) : gDet.TryGetValue(finalGrade, out gRemark) ? Program.Passed((GradeRemark)gRemark) : false;
  }
  else
  {
    finishedSubject = gDet.TryGetValue(subject, out gRemark) ? Program.Passed((GradeRemark)gRemark) : false;
  }
  return finishedSubject;
}
private static EvalResult EvalPassed(EvalResult evalResult, GradeRemark remark)
{
  // A passing remark keeps the given result. Failed maps to Failed, and any other remark to None.
  if(Program.GradeRemarkPassed[(int)remark]) return evalResult;
  if(remark == GradeRemark.Failed) return EvalResult.Failed;
  return EvalResult.None;
}
/// <summary>
/// Returns the codes of the prerequisites of a subject that the student has not passed.
/// </summary>
public static string Prereq(TConnection conn, MySqlParameter parSub, MySqlParameter parSubject, MySqlParameter parCurr)
{
  var probList = new List<(ushort, PreReqType)>();
  bool anyPassed = false;
  MySqlParameter pPre = TConnection.Parameter(Lookup.Field_PreReq, MySqlDbType.UInt16, 0);
  using(new PooledReaderCommand(conn, out MySqlDataReader dr, out MySqlCommand cm, Lookup.SQL_PrereqSorted, parSubject, parCurr))
  {
    while(dr.Read())
    {
      ushort preReq = dr.GetUInt16(0);
      PreReqType preType = (PreReqType)dr.GetByte(1);
      pPre.Value = preReq;
      bool passed = Passed(conn, cm, parSub, pPre);
      // Every PreReq must be passed. A PreAny group is met by a single pass: the first pass
      // removes the PreAny failures listed so far and stops later ones from being added, so row
      // order matters.
      switch(preType)
      {
        case PreReqType.PreReq: if(!passed) probList.Add((preReq, preType)); break;
        case PreReqType.PreAny:
          if(passed)
          {
            anyPassed = true;
            probList.RemoveAll(a => a.Item2 == PreReqType.PreAny);
          }
          else if(!anyPassed)
            probList.Add((preReq, preType));
          break;
      }
    }
    StringBuilder sb = new StringBuilder();
    PreReqType lastType = PreReqType.None;
    foreach(var prob in probList)
    {
      // The first separator is always ", " because lastType starts as None, which is why two
      // characters are stripped. Missing PreReq A plus missing PreAny B and C give "A, B / C".
      sb.Append(lastType == PreReqType.PreAny ? " / " : ", ");
      sb.Append(Lookup.SubjectCache.GetOrAdd(cm, prob.Item1).Code);
      lastType = prob.Item2;
    }
    return sb.Length == 0 ? string.Empty : sb.ToString(2, sb.Length - 2);
  }
}
public static bool Passed(TConnection conn, MySqlCommand cm, MySqlParameter parSub, MySqlParameter parSubject, bool checkEquiv = true)
{
  if(TConnection.NewScalar(cm, Lookup.SQL_StudentCreditedSubject + Program.PassedGradeRemarks + Lookup.SQL_DetGradesOr, parSub, parSubject) != null) return true;
  if(TConnection.NewScalar(cm, Lookup.SQL_StudCreditedSubjectCredited, parSub, parSubject) != null) return true;
  // Equivalents are checked one level deep. The recursive call passes false, so cyclic equivalents
  // cannot recurse.
  if(checkEquiv)
  {
    MySqlParameter pEquiv = TConnection.Parameter(Lookup.Field_SubjectEquiv, MySqlDbType.UInt16, 0);
    using(new PooledReader(conn, out MySqlDataReader dr, Lookup.SQL_SubjectEquivSubjectSect, parSubject))
    while(dr.Read())
    {
      pEquiv.Value = dr.GetUInt16(0);
      if(Passed(conn, cm, parSub, pEquiv, false)) return true;
    }
  }
  return false;
}
public static bool Passed(GradeRemark remark, EvalResult evalResult)
{
  // Requires a passing remark and a non-zero result value.
  return Program.GradeRemarkPassed[(int)remark] && (uint)evalResult != 0;
}
#endregion
}//Class
}//Ns
