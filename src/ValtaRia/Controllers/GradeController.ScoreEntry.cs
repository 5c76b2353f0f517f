using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using Jil;
using MySqlConnector;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
  public partial class GradeController: ApiController
  {
   public async Task<IHttpActionResult> Post_AddGrOpt()
   {
    try
    {
     var req=await TWebUtil.RequestJson<RequestAddGrOpt>(Request);

     var par0=TConnection.Parameter("@p0",MySqlDbType.UInt32,req.ClassId);
     var par1=TConnection.Parameter("@p1",MySqlDbType.UByte,req.TermNo);

     object o=Connection.ExecScalar("SELECT cr_id FROM tbl_reg WHERE class_id=@p0 AND mode=0",par0,par1);

     bool modified=false;
     bool reset=req.Reset == 1;
     var entries=new List<CalendarEntry>();

     if(reset)
     {
      // Holds the latest row with nonzero Remark5 until a Remark5 0 row with the same Units2 pairs
      // with it. A newer nonzero row replaces an unpaired one.
      CalendarEntry? pending=null;
      using(new PooledReaderCommand(Connection,out MySqlDataReader rd,out MySqlCommand cm,ResourceStrings.LookupString(115990),par0,par1))
      {
       while(rd.Read())
       {
        var filter=new ActiveEntryFilter();
        filter.Target=new CalendarEntry()
        {
         SubjectId=rd.GetUInt32(0),
         Level4=rd.GetByte(1),
         Code3=rd.GetString(2),
         Units2=rd.GetUInt16(3),
         Remark5=rd.GetByte(4),
        };

        if(filter.Target.Remark5 == 0)
        {
         if(pending == null)
         {
          // Only rows with Units2 above 0 that match an entry already kept run the statement built
          // from their SubjectId. All other unpaired rows are kept.
          if(filter.Target.Units2 > 0 && entries.Exists(filter.MatchesActiveEntry))
           TConnection.NewNonQuery(cm,ResourceStrings.LookupString(115881)+filter.Target.SubjectId.ToString());
          else
           entries.Add(filter.Target);
         }
         else
         if(filter.Target.Units2 == pending.Value.Units2)
         {
          // The merged entry keeps the pending row's SubjectId but takes the current row's Level4,
          // with an empty code and Remark5 0.
          entries.Add(new CalendarEntry()
          {
           SubjectId=pending.Value.SubjectId,
           Level4=filter.Target.Level4,
           Code3=string.Empty,
           Units2=filter.Target.Units2,
           Remark5=0,
          });

          // pid, pno and pgrade are shared by the four statements below, so each value must be set
          // just before the statement that reads it. The first statement pairs the pending id with
          // the current level, and the second swaps them.
          var pid=TConnection.Parameter(ResourceStrings.LookupString(115853),MySqlDbType.UInt32,0);
          var pno=TConnection.Parameter(ResourceStrings.LookupString(115848),MySqlDbType.UByte,0);
          var pgrade=TConnection.Parameter(ResourceStrings.LookupString(115842),MySqlDbType.UInt16,0);

          pid.Value=pending.Value.SubjectId;
          pno.Value=filter.Target.Level4;
          TConnection.NewNonQuery(cm,ResourceStrings.LookupString(115964),pid,pno);

          pid.Value=filter.Target.SubjectId;
          pno.Value=pending.Value.Level4;
          TConnection.NewNonQuery(cm,ResourceStrings.LookupString(115775),pid,pno,
           TConnection.Parameter(ResourceStrings.LookupString(115808),MySqlDbType.VarChar,pending.Value.Code3),
           TConnection.Parameter(ResourceStrings.LookupString(115796),MySqlDbType.UByte,pending.Value.Remark5));

          pid.Value=pending.Value.SubjectId;
          pno.Value=filter.Target.Level4;
          // The scalar is read with pno as just set, so moving the assignment below this line
          // changes which row it reads.
          pgrade.Value=TConvert.ToUShort(TConnection.NewScalar(cm,ResourceStrings.LookupString(115795),par0,par1,pno));
          TConnection.NewNonQuery(cm,ResourceStrings.LookupString(116720),pid,pgrade);

          pno.Value=pending.Value.Level4;
          pgrade.Value=TConvert.ToUShort(TConnection.NewScalar(cm,ResourceStrings.LookupString(115795),par0,par1,pno));
          TConnection.NewNonQuery(cm,ResourceStrings.LookupString(116679),par0,par1,pno,pgrade);

          // Clearing pending lets the next nonzero row start a new pair.
          pending=null;
         }
        }
        else
        {
         pending=filter.Target;
        }
       }
      }
     }

     // The second pass runs on reset, or when the class has no tbl_reg row with mode 0.
     if(o == null || reset)
     {
      using(new PooledReaderCommand(Connection,out MySqlDataReader rd,out MySqlCommand cm,ResourceStrings.LookupString(116578),par0))
      {
       // Rows are handled up to and through the first run with a nonzero fourth column. The first
       // zero row after that run ends the loop, but zero rows before it are still processed.
       bool started=false;
       while(rd.Read())
       {
        var filter=new EntryCodeFilter();
        filter.Code4=rd.GetByte(0);
        // Scales the byte by 100. For example, 7 gives 700, and the largest, 255, gives 25500,
        // which fits a ushort.
        ushort full=(ushort)(rd.GetByte(1)*100);
        byte no=rd.GetByte(2);

        if(rd.GetByte(3) != 0)
         started=true;
        else
        if(started)
         break;

        if(reset)
        {
         // In reset mode a code that already has an entry is updated only when its units differ.
         // Codes with no entry fall through to the insert.
         int idx=entries.FindIndex(filter.MatchesCode);
         if(idx != -1)
         {
          var entry=entries[idx];
          if(entry.Units2 == full) continue;

          modified=true;
          TConnection.NewNonQuery(cm,ResourceStrings.LookupString(116238),
           TConnection.Parameter(ResourceStrings.LookupString(115853),MySqlDbType.UInt32,entry.SubjectId),
           TConnection.Parameter(ResourceStrings.LookupString(116327),MySqlDbType.UInt16,full));
          continue;
         }
        }

        modified=true;
        TConnection.NewNonQuery(cm,ResourceStrings.LookupString(116320),
         TConnection.Parameter("@p0",MySqlDbType.UInt32,req.ClassId),
         TConnection.Parameter("@p1",MySqlDbType.UByte,req.TermNo),
         TConnection.Parameter(ResourceStrings.LookupString(115848),MySqlDbType.UByte,filter.Code4),
         TConnection.Parameter(ResourceStrings.LookupString(116327),MySqlDbType.UInt16,full),
         TConnection.Parameter(ResourceStrings.LookupString(121338),MySqlDbType.UByte,no));
       }
      }
     }

     // Only the second pass sets modified, so writes made while merging in the reset pass alone
     // still return false.
     return Ok(JSON.Serialize(modified));
    }
    catch(Exception ex)
    {
     return new ErrorResult(ex);
    }
   }

   public async Task<IHttpActionResult> Post_InsertScore()
   {
    try
    {
     var req=await TWebUtil.RequestJson<RequestInsertScore>(Request);
     using(var cm=new PooledCommand(Connection,out MySqlCommand cm0))
     {
      Program.SaveScore(cm0,req.GrOpt,req.Sub,req.Score);

      // The same stamp is written with the grade and returned to the client.
      int date_mod=TConvert.ToDateInt(DateTime.Now);

      Program.InsertTermGrade(cm0,req,date_mod,out uint pdet_id,out uint det_id);

      TSql.UserAct(cm0,req.UserId,req.UserType,1,1,req.Sub,$"[錄入] 類別: {req.Period}, 科目: {req.Subject}, 學期(學年): {req.TermNo}, 選項編號: {req.GrOpt}, 分數: {req.Score}, 等第: {req.Grade/100}");

      return Ok(JSON.Serialize(new TripleResult<uint,uint,uint>((uint)date_mod,pdet_id,det_id)));
     }
    }
    catch(Exception ex)
    {
     return new ErrorResult(ex);
    }
   }

   public async Task<IHttpActionResult> Post_UpdateScore()
   {
    try
    {
     var req=await TWebUtil.RequestJson<RequestUpdateScore>(Request);
     using(var cm=new PooledCommand(Connection,out MySqlCommand cm0))
     {
      Program.SaveScore(cm0,req.GrOpt,req.Sub,req.Score);

      int date_mod=TConvert.ToDateInt(DateTime.Now);

      Program.UpdateTermGrade(cm0,req.DetId,req.Grade,req.TermNo,date_mod);

      if(req.GradeTo.Length>0) Program.UpdateAverageGradeTo(cm0,req.GradeTo,req.TermNo,req.PDetId,0);

      TSql.UserAct(cm0,req.UserId,req.UserType,1,2,req.Sub,$"[修改] 類別: {req.Period}, 科目: {req.Subject}, 學期(學年): {req.TermNo}, 選項編號: {req.GrOpt}, 分數: {req.Score}, 等第: {req.Grade/100}");

      return Ok(JSON.Serialize(date_mod));
     }
    }
    catch(Exception ex)
    {
     return new ErrorResult(ex);
    }
   }

   public async Task<IHttpActionResult> Post_InsertGrade()
   {
    try
    {
     var req=await TWebUtil.RequestJson<RequestInsertGrade>(Request);
     int date_mod=TConvert.ToDateInt(DateTime.Now);
     using(var cm=new PooledCommand(Connection,out MySqlCommand cm0))
     {
      ClassCacheRec rec0=Lookup.ClassCache.GetOrAdd(cm0,req.ClassId);
      // A locked class returns before any write or activity log entry is made.
      if(rec0.Locked==1)
       return new InfoResult($"[班別代號: {Enroll.ClassCode(rec0.Code)}] 已鎖定，不可新增或修改成績");

      Program.InsertGrade(cm0,req,date_mod,true,out uint det_id,out uint pdet_id);
      TSql.UserAct(cm0,req.UserId,req.UserType,2,1,req.Sub,$"[錄入] 校內/外: {(req.School==0?0:1)}, 類別: {req.Period}, 科目: {req.Subject}, 學期(學年): {req.TermNo}, 等第: {req.Grade/100F}, 修課情況: {req.Remark}, 原修課情況: {req.PreRem}");
      return Ok(JSON.Serialize(new TripleResult<uint,uint,uint>((uint)date_mod,det_id,pdet_id)));
     }
    }
    catch(Exception ex)
    {
     return new ErrorResult(ex);
    }
   }

   public async Task<IHttpActionResult> Post_UpdateGrade()
   {
    try
    {
     var req=await TWebUtil.RequestJson<RequestUpdateGrade>(Request);
     int date_mod=TConvert.ToDateInt(DateTime.Now);
     using(var cm=new PooledCommand(Connection,out MySqlCommand cm0))
     {
      ClassCacheRec rec0=Lookup.ClassCache.GetOrAdd(cm0,req.ClassId);
      if(rec0.Locked == 1)
       return new InfoResult($"[班別代號: {Enroll.ClassCode(rec0.Code)}] 已鎖定，不可新增或修改成績");

      Program.UpdateGrade(cm0,req,date_mod);
      TSql.UserAct(cm0,req.UserId,req.UserType,2,2,req.Sub,$"[修改] 校內/外: {(req.School==0?0:1)}, 類別: {req.Period}, 科目: {req.Subject}, 學期(學年): {req.TermNo}, 等第: {req.Grade/100F}, 修課情況: {req.Remark}, 原修課情況: {req.PreRem}");
      return Ok(JSON.Serialize(date_mod));
     }
    }
    catch(Exception ex)
    {
     return new ErrorResult(ex);
    }
   }

   /// <summary>
   /// Callers fill every field before calling ConvertAndFilter.
   /// </summary>
   private sealed class CurrEvalContext
   {
    public List<EvalRec> EvalRecs;
    public TWebApi.CacheUIntKey<SubjectCacheRec> SubjectCache;
    public GradeConversionRec GradeConversion;
    public MySqlParameter SubjectParam;
    public MySqlParameter PrereqTermParam;
    public MySqlParameter PrereqLevelParam;
    public bool RemoveFailed;

    internal void ConvertAndFilter(MySqlCommand cm)
    {
     // The rounding setting is read once per call rather than once per record.
     bool nreal=TWebApi.TLookup.GetBoolean(cm,Lookup.Table_Setup,Lookup.Field_NoRoundGrade,(uint)1);

     // The loop walks backwards so RemoveAt(i) never shifts a record that has not been visited
     // yet.
     for(int i=EvalRecs.Count-1;i>=0;--i)
     {
      var rec=EvalRecs[i];
      var sqrec=SubjectCache.GetOrAdd(cm,rec.Subject);

      rec.Grade=Grade.GradeConvert(GradeConversion,rec.School,sqrec.Form9,rec.OrigGrade,rec.GrSys,rec.Period,nreal);

      // The prerequisite lookup runs only for records still at 0. A nonempty result sets the
      // result to 6 and stores the list, while an empty one leaves the record at 0.
      if(rec.EvalResult == 0)   // prereqs has not been evaluated yet
      {
       // SubjectParam is shared, so its value is overwritten for each record.
       SubjectParam.Value=rec.Subject;
       string reqs=Enroll.Prereq(Connection,PrereqTermParam,SubjectParam,PrereqLevelParam);
       if(reqs.Length > 0)
       {
        rec.EvalResult=6;
        rec.PreReqs=reqs;
       }
      }

      var eval=(EvalResult)rec.EvalResult;
      if(RemoveFailed)
      {
       if(eval == EvalResult.Passed || eval == EvalResult.Credited || eval == EvalResult.Equivalent || eval == EvalResult.CreditedEquiv)
       {
        EvalRecs.RemoveAt(i);
       }
      }
     }
    }
   }
  }
}
