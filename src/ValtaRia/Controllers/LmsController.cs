/*
 * Serves learning-management endpoints over HTTP: it reads and saves tests, answers, scores and
 * rubrics, lists subjects, classes, videos and meetings for instructors and students, maintains
 * meeting schedules, and copies course content between subjects or tests. Each action parses its
 * JSON body with TWebUtil, runs MySQL statements through the one static TConnection and its pooled
 * command and reader wrappers, and turns any exception into an ErrorResult. Many reads go through
 * TLookup and Lookup caches keyed by id. Actions that change rows behind such a cache delete the
 * matching entry, so the next read reloads it. Rejected input returns an InfoResult message
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using MySqlConnector;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers {
/// <summary>
/// Actions keep nothing in instance fields, so each request depends only on its body, the database
/// and the shared caches.
/// </summary>
public class LmsController:ApiController {
  /// <summary>
  /// One connection object shared by every action and request. Each action takes a pooled command
  /// or reader from it and disposes that wrapper in a finally block, so the wrapper is released on
  /// both success and exception paths.
  /// </summary>
  private static readonly TConnection Conn=new TConnection();

  /// <summary>
  /// Body for TestAns. SubId is matched either as the owning member of an answer sheet or as an
  /// entry in its MemberIds list.
  /// </summary>
  public class RequestTestAns {
    public uint ClassId;
    public uint TestId;
    public uint SubId;
  }

  // Lms/TestAns
  [HttpPost, Route("testans")]
  public async Task<IHttpActionResult> TestAns() {
    try {
      RequestTestAns R=await TWebUtil.RequestJson <RequestTestAns>(Request);
      List <string[]> Query=new List <string[]>();
      MySqlDataReader Q;
      // The like pattern '%,id,%' needs a comma on both sides of the id. A list stored as ",5,7,"
      // therefore matches id 7 but not 77, and an id at an edge without its comma is not found.
      // Rows come back ordered by the test's schedule, then by the answer end date.
      PooledReader Cmd=new PooledReader(Conn,out Q,"  select  a.Id,    ? as LevelType,    b.Url,    b.Name as TestName   from    `lmstestans` a    inner join `lmstest` b on b.Id=a.TestId   where    a.ClassId=?ClassId and a.TestId=?TestId and (a.SubId=?SubId or a.MemberIds like concat('%,',?SubId,',%'))    order by b.SchedId,a.EndDate ",TConnection.Parameter("?ClassId",MySqlDbType.UInt32,R.ClassId),TConnection.Parameter("?TestId",MySqlDbType.UInt32,R.TestId),TConnection.Parameter("?SubId",MySqlDbType.UInt32,R.SubId));
      try {
        // ReadAll copies every row into Query as a string array, so the reader can be released
        // before the result is serialized.
        TSql.ReadAll(Q,Query);
      }finally {
        // The pooled reader is disposed here whether or not ReadAll threw. The outer catch still
        // turns any error into an ErrorResult.
        if (Cmd != null)Cmd.Dispose();
      }
      return TWebUtil.OkJson (Query);
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // TestAns

  /// <summary>
  /// Rubric is the id looked up in the rubric table and used as the criteria cache key. DetId is
  /// the LmsTestDetailAns row whose Score is returned next to the rubric.
  /// </summary>
  public class RequestRubric {
    public byte Rubric;
    public uint DetId;
  }

  // Subject/Rubric
  [HttpPost, Route("rubric")]
  public async Task<IHttpActionResult> GetRubric() {
    try {
      RequestRubric R=await TWebUtil.RequestJson <RequestRubric>(Request);
      MySqlCommand Cmd;
      PooledCommand XcCmd=new PooledCommand(Conn,out Cmd);
      try {
        // The cached rubric row. Its name and type are read from it when the response is built.
        string[] Rec=TLookup.GetRow (Cmd,Lookup.Table_Rubric,R.Rubric);
        // Criteria are cached per rubric id under Object_RubricCrit. The delegate is the loader
        // GetOrAdd is given for that key; it queries through Conn and casts the key id back to
        // byte.
        RubricCritRec[] Query=TLookup.ObjectCache.GetOrAdd <RubricCritRec[]>(Cmd,new LookupObject(){Id = R.Rubric, ObjectIndex = Lookup.Object_RubricCrit}, delegate (MySqlCommand xc,LookupObject xo) {
          return Lookup.GetRubricCrit(Conn,  (byte)xo.Id);
        } );
        // Score is kept as the plain object from GetFieldFromId and serialized as it comes,
        // without conversion.
        object Score=TSql.GetFieldFromId (Cmd,"LmsTestDetailAns","Score",R.DetId);
        return TWebUtil.OkJson (new {Name = TLookup.GetString(Rec,Lookup.Table_Rubric,Lookup.Field_Name), Type = TLookup.GetByte(Rec,Lookup.Table_Rubric,Lookup.Field_Type), Criteria = Query, Score = Score});
      }finally {
        if (XcCmd != null)XcCmd.Dispose();
      }
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // Rubric

  /// <summary>
  /// Test is the test id. TestItem 0 means any item of the test, and any other value narrows the
  /// count to that item.
  /// </summary>
  public class RequestTestAnswered {
    public uint Test;
    public uint TestItem;
  }

  // Student/Lms/TestAnswered
  [HttpPost, Route("testanswered")]
  public async Task<IHttpActionResult> TestAnswered() {
    try {
      RequestTestAnswered R=await TWebUtil.RequestJson <RequestTestAnswered>(Request);
      object S;
      // With no item given, the count covers all answer results of the test. Otherwise the second
      // query adds the item filter.
      if (R.TestItem == 0u) {
        S=Conn.ExecScalar("  select    count(a.Id)   from    `lmstestansresult` a   where    a.TestId=?Test",TConnection.Parameter("?Test",MySqlDbType.UInt32,R.Test));
      }else {
        S=Conn.ExecScalar("select count(a.Id) from LmsTestAnsResult a where a.TestId=?Test and a.TestItemId=?Id",TConnection.Parameter("?Test",MySqlDbType.UInt32,R.Test),TConnection.Parameter("?Id",MySqlDbType.UInt32,R.TestItem));
      }
      // The answer is the string "true" or "false", not a JSON boolean. Any count above zero, for
      // example 3, gives "true".
      return Ok <string>(TConvert.ToLong(S) == 0 ? "false" : "true");
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // TestAnswered

  // Lms/TestItem
  [HttpPost, Route("testitem")]
  public async Task<IHttpActionResult> TestItem() {
    try {
      // The body is a bare JSON number holding the test item id.
      uint R=await TWebUtil.RequestJson <uint>(Request);
      // GetOrAddX takes no command, unlike the GetOrAdd calls elsewhere that reuse an open one.
      TestItemCacheRec I=Lookup.TestItemCache.GetOrAddX(R);
      // Has the same shape as a TestDet entry. A lone item has no test position or awarded score,
      // so score is 0 and no is 1.
      return TWebUtil.OkJson(new TestDetRec() {
        testItem = R,
        qdesc = I.Name,
        qpics = I.Pics,
        qtype = I.QType,
        choices = I.Choices,
        answer = I.Answer,
        rationale = I.Rationale,
        rubric = I.Rubric,
        score = 0,
        no = 1,
      });
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // TestItem

  /// <summary>
  /// Body for TestDet: the test whose items are listed.
  /// </summary>
  public class RequestTestDet {
    public uint TestId;
  }

  // Lms/TestDet
  [HttpPost, Route("testdet")]
  public async Task<IHttpActionResult> TestDet() {
    try {
      RequestTestDet R=await TWebUtil.RequestJson <RequestTestDet>(Request);
      List <TestDetRec> Query=new List <TestDetRec>();
      // ExecAction hands the delegate one command, which both cache loads below reuse.
      Conn.ExecAction(delegate(MySqlCommand xc) {
        // The test's detail rows are cached per test id under Object_TestDet. DeleteTestDet
        // removes this entry after it changes the details.
        List<TestDetailRec> Qd=TLookup.ObjectCache.GetOrAdd <List<TestDetailRec>>(xc,new LookupObject(){Id = R.TestId, ObjectIndex = Lookup.Object_TestDet}, delegate (MySqlCommand xc1,LookupObject xo) {
          return Lms.GetTestDetail(xc1,  xo.Id);
        } );
        CacheUIntKey<TestItemCacheRec> Cache=Lookup.TestItemCache;
        // Each detail row adds one entry: item text, pictures, choices, answer, rationale and
        // rubric come from the item cache, while score and number come from the detail row. Output
        // order follows the cached list.
        foreach (TestDetailRec Qd1 in Qd) {
          TestItemCacheRec I=Cache.GetOrAdd (xc,Qd1.TestItem);
          Query.Add(new TestDetRec() {
            testItem = Qd1.TestItem,
            qdesc = I.Name,
            qpics = I.Pics,
            qtype = I.QType,
            choices = I.Choices,
            answer = I.Answer,
            rationale = I.Rationale,
            rubric = I.Rubric,
            score = Qd1.Score,
            no = Qd1.No
          });
        }
      }
      );
      return TWebUtil.OkJson (Query);
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // TestDet

  /// <summary>
  /// Body for DeleteTestItemDuplicates: the subject whose test items are scanned.
  /// </summary>
  public class RequestDeleteTestItemDuplicates {
    public ushort Subject;
  }

  // Lms/DeleteTestItemDuplicates
  [TWebApi.BasicAuthenticationFilter, HttpPost, Route("deltestitemdupl")]
  public async Task<IHttpActionResult> DeleteTestItemDuplicates() {
    try {
      RequestDeleteTestItemDuplicates R=await TWebUtil.RequestJson <RequestDeleteTestItemDuplicates>(Request);
      // One parameter object is bound to both passes' queries.
      MySqlParameter PSubject=TConnection.Parameter("?Subject",MySqlDbType.UInt16,R.Subject);
      int I=0;
      // Two passes. K=0 scans every item of the subject; K=1 rescans only Active=1 items after the
      // first pass's deletions. Items and Code are reset at the start of each pass.
      for (var K=0; K <= 1; ++K) {
        List <uint> Items=new List <uint>();
        string Code=string.Empty;
        MySqlDataReader QX;
        // Ordering by Code, then Id, puts equal codes next to each other with the lowest Id first.
        PooledReader Cmd=new PooledReader(Conn,out QX,"select Code, Id from `lmstestitem` where SubId=?Subject" + (K == 0 ? string.Empty : " and Active=1") + " order by Code, Id",PSubject);
        try {
          while (QX.Read()) {
            // Codes are compared after trailing spaces are trimmed, so "A1 " and "A1" count as the
            // same code.
            string X=QX.GetString(0).TrimEnd();
            // Only the first row of each code sets Code. Every later row with that code is a
            // candidate. Example: (A,3),(A,5),(A,8),(B,2) gives Items {5,8}; ids 3 and 2 are kept.
            if (X == Code) {
              Items.Add(QX.GetUInt32(1));
            }else {
              Code=X;
            }
          }
        }finally {
          if (Cmd != null)Cmd.Dispose();
        }
        MySqlCommand CmdNest;
        PooledCommand XcCmd=new PooledCommand(Conn,out CmdNest);
        try {
          // A single parameter whose value is swapped per candidate, so the three statements below
          // share it.
          MySqlParameter PItem=TConnection.Parameter("?itemId",MySqlDbType.UInt32,0);
          // The pooled command is cleared first so parameters from earlier use cannot collide with
          // ?itemId.
          CmdNest.Parameters.Clear();
          CmdNest.Parameters.Add(PItem);
          // Check usage
          foreach (uint Id in Items) {
            PItem.Value=Id;
            CmdNest.CommandText="select Id from `lmstestansresult` where TestItemId=?itemId";
            // A duplicate is deleted only when no answer result and no test detail refers to it.
            // Referenced duplicates stay in place.
            if (CmdNest.ExecuteScalar() == null) {
              CmdNest.CommandText="select Id from `lmstestdetail` where TestItemId=?itemId";
              if (CmdNest.ExecuteScalar() == null) {
                CmdNest.CommandText="delete from `lmstestitem` where Id=?itemId";
                CmdNest.ExecuteNonQuery();
                // Drops the item from TestItemCache so TestItem and TestDet stop returning it.
                Lookup.TestItemCache.Delete(Id,true);
                I++;
              }
            }
          }
        }finally {
          if (XcCmd != null)XcCmd.Dispose();
        }
      }
      return Ok <int>(I);
    } catch (Exception E) {
      return new ErrorResult (E);
    }
  } // DeleteTestItemDuplicates

  /// <summary>
  /// Body for DeleteTestDet. Type 1 and Type 2 pick the two cleanup branches; any other value only
  /// clears the cached detail list.
  /// </summary>
  public class RequestDeleteTestDet {
    public uint TestId;
    public byte Type;
  }

  // Lms/DeleteTestDet
  [TWebApi.BasicAuthenticationFilter, HttpPost, Route("deletetestdet")]
  public async Task<IHttpActionResult> DeleteTestDet() {
    try {
      RequestDeleteTestDet R=await TWebUtil.RequestJson <RequestDeleteTestDet>(Request);
      MySqlParameter PTest=TConnection.Parameter("?Test",MySqlDbType.UInt32,R.TestId);
      // Starts at 0; its value is set for each pair in the loops below.
      MySqlParameter PResult=TConnection.Parameter("?ResultId",MySqlDbType.UInt32,0);
      byte T=R.Type;
      // Each tuple is (result id, test item id) and names one answer detail to remove.
      List<Tuple<uint,uint>> P2=new List <Tuple<uint,uint>>();
      if (T == 1) {
        string Code=string.Empty;
        MySqlDataReader QX;
        // a.Id is fixed, so every row has the same code. The first row only sets Code, and each
        // later row adds its pair: with three details, two pairs are collected.
        PooledReader Cmd=new PooledReader(Conn,out QX,"select a.Code, b.TestResultId, b.TestItemId from `lmstest` a inner join `lmstestdetail` b on b.TestId=a.Id where a.Id=?Test order by a.Code",PTest);
        try {
          while (QX.Read()) {
            string X=QX.GetString(0).TrimEnd();
            if (X == Code) {
              P2.Add(new Tuple<uint,uint>(QX.GetUInt32(1),QX.GetUInt32(2)));
            }else {
              Code=X;
            }
          }
        }finally {
          if (Cmd != null)Cmd.Dispose();
        }
        MySqlCommand CmdNest;
        PooledCommand XcCmd=new PooledCommand(Conn,out CmdNest);
        try {
          MySqlParameter PTestItem=TConnection.Parameter("?ItemId",MySqlDbType.UInt32,0);
          // The command is cleared, then bound to exactly the item and result parameters used by
          // the statements in the loop.
          CmdNest.Parameters.Clear();
          CmdNest.Parameters.Add(PTestItem);
          CmdNest.Parameters.Add(PResult);
          // Check usage
          foreach (Tuple<uint,uint> Xc in P2) {
            PResult.Value=Xc.Item1;
            PTestItem.Value=Xc.Item2;
            // Removes the answer detail for the pair. The parent result row is deleted only if
            // that result has no other details left and no detail anywhere still uses the item.
            CmdNest.CommandText="delete from `lmstestansresultdetail` where TestResultId=?ResultId and TestItemId=?ItemId";
            CmdNest.ExecuteNonQuery();
            CmdNest.CommandText="select Id from `lmstestansresultdetail` where TestResultId=?ResultId";
            if (CmdNest.ExecuteScalar() == null) {
              CmdNest.CommandText="select Id from `lmstestansresultdetail` where TestItemId=?ItemId";
              if (CmdNest.ExecuteScalar() == null) {
                CmdNest.CommandText="delete from `lmstestansresult` where Id=?ResultId";
                CmdNest.ExecuteNonQuery();
              }
            }
          }
        }finally {
          if (XcCmd != null)XcCmd.Dispose();
        }
      }else {
        if (T == 2) {
          MySqlDataReader Qx;
          // Reads answers for this test that have DetailsSaved=1.
          PooledReader Cmd=new PooledReader(Conn,out Qx,"select Id, ResultId, ItemId from `lmstestanswer` where TestId=?Test and DetailsSaved=" + "1",PTest);
          try {
            while (Qx.Read()) {
              // Each pair is built from the ResultId and ItemId columns.
              P2.Add(new Tuple<uint,uint>(Qx.GetUInt32(1),Qx.GetUInt32(2)));
            }
          }finally {
            if (Cmd != null)Cmd.Dispose();
          }
          MySqlCommand Cmdx;
          PooledCommand XcCmd=new PooledCommand(Conn,out Cmdx);
          try {
            MySqlParameter PTestItem=TConnection.Parameter("?ItemId",MySqlDbType.UInt32,0);
            // Test, item and result parameters are all bound, because the check query text comes
            // from a resource string.
            Cmdx.Parameters.Add(PTest);
            Cmdx.Parameters.Add(PTestItem);
            Cmdx.Parameters.Add(PResult);
            // Check usage
            foreach (Tuple<uint,uint> Xc in P2) {
              PResult.Value=Xc.Item1;
              PTestItem.Value=Xc.Item2;
              Cmdx.CommandText=ResourceStrings.LookupString(76191);
              // The saved detail is deleted only when the resource-string check returns no row for
              // the current pair.
              if (Cmdx.ExecuteScalar() == null) {
                Cmdx.CommandText="delete from `lmstestansresultdetail` where TestResultId=?ResultId and TestItemId=?ItemId";
                Cmdx.ExecuteNonQuery();
              }
            }
          }finally {
            if (XcCmd != null)XcCmd.Dispose();
          }
        }
      }
      // After either branch, the cached detail list for the test is dropped so TestDet rebuilds it
      // from the tables.
      TLookup.DeleteObject(Lookup.Object_TestDet, R.TestId);
      return Ok <object>(null);
    } catch (Exception E) {
      return new ErrorResult (E);
    }
  } // DeleteTestDet

  // Lms/LmsFacebookComments
  [HttpGet, Route("lmsfbc")]
  public async Task<IHttpActionResult> LmsFacebookComments([FromUri] string id) {
    // Awaits an already completed task so the async method contains an await. All work below runs
    // synchronously.
    try {
      await Task.CompletedTask;
      // N is the request URL up to and including the query, with every "fbc" replaced by "fb". It
      // is embedded in the HTML returned below.
      string N=Request.RequestUri.GetLeftPart(UriPartial.Query).Replace("fbc","fb");
      int I=id.IndexOf('r');
      uint T=uint.Parse(id.Substring(0,I));
      uint P=uint.Parse(id.Substring(I+1));
      string TestName=string.Empty;
      string UrlDesc=string.Empty;
      MySqlCommand Cmd;
      PooledCommand XcCmd=new PooledCommand(Conn,out Cmd);
      try {
        // T is a parsed uint, so the text appended to the query is only digits.
        MySqlDataReader Qd=TConnection.NewReader(Cmd,"select Name,UrlDesc from `lmstest` where Id=" + T.ToString());
        try {
          // If no test row exists, TestName and UrlDesc stay empty and the page is still built.
          if (Qd.Read()){
            TestName=Qd.GetString(0);
            UrlDesc=Qd.GetString(1);
          }
        }finally {
          if (Qd != null)Qd.Dispose();
        }
        string Name=TSql.GetNameFromId(Cmd,"LmsQuestion",P);
        // The HTML comes from resource-string fragments placed between the test name, its
        // description, the question name and the derived URL N.
        return new HtmlResult(ResourceStrings.LookupString(75938) + TestName + ResourceStrings.LookupString(76693) + UrlDesc + ResourceStrings.LookupString(76786) + Name + ResourceStrings.LookupString(76756) + N + ResourceStrings.LookupString(76586));
      }finally {
        if (XcCmd != null)XcCmd.Dispose();
      }
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  }

  /// <summary>
  /// Subject selects the shared resource rows. ClassId 0 means no class rows are added.
  /// </summary>
  public class RequestSubjLms {
    public ushort Subject;
    public uint ClassId;
  }

  // Subject/Lms
  [HttpPost, Route("subjlms")]
  public async Task<IHttpActionResult> SubjLms() {
    try {
      RequestSubjLms R=await TWebUtil.RequestJson <RequestSubjLms>(Request);
      MySqlParameter PSubject=TConnection.Parameter("?SubjectId",MySqlDbType.UInt16,R.Subject);
      MySqlParameter PClassId=TConnection.Parameter("?ClassId",MySqlDbType.UInt32,R.ClassId);
      // Resource rows for the subject are cached per subject id under Object_SubjStud_Subject.
      // Each row is [Url, LevelType, FolderName, LicenseKey].
      List <string[]> Details=TLookup.ObjectCache.GetOrAddX <List<string[]>>(new LookupObject(){Id = R.Subject, ObjectIndex = Lookup.Object_SubjStud_Subject}, delegate (MySqlCommand xc,LookupObject xo) {
        return TSql.QueryAll(xc,"Select	"
        + "  a.Url, a.LevelType, a.FolderName, a.LicenseKey  "
        + "From	"
        + "  `subjectstudent` a  "
        + "Where	"
        + "  a.SubjectId=?SubjectId  "
        + "Order By	"
        + "  a.LevelType, a.Url",PSubject);
      } );
      // When a class is given and has rows of its own, the response lists the subject rows first
      // and the class rows after them.
      if (R.ClassId != 0u) {
        List<string[]> Details2=TLookup.ObjectCache.GetOrAddX <List<string[]>>(new LookupObject(){Id = R.ClassId, ObjectIndex = Lookup.Object_SubjStud_Class}, delegate (MySqlCommand xc,LookupObject xo) {
          return TSql.QueryAll(xc,"Select	"
          + "  a.Url, a.LevelType, a.FolderName, a.LicenseKey  "
          + "From	"
          + "  `subjectstudent` a  "
          + "Where	"
          + "  a.ClassId=?ClassId  "
          + "Order By	"
          + "  a.LevelType, a.Url",PClassId);
        } );
        if (Details2.Count > 0){
          // Builds a new list for the combined rows and points Details at it.
          List <string[]> Spliced=new List <string[]>();
          Spliced.AddRange(Details);
          Spliced.AddRange(Details2);
          Details=Spliced;
        }
      }
      // w maps field enum values to column positions in the cached rows of Table_SubjRes.
      int[] w=TLookup.Indexes[(int)(Lookup.Table_SubjRes)];
      List <string[]> Results=new List <string[]>();
      MySqlCommand Cmd;
      PooledCommand XcCmd=new PooledCommand(Conn,out Cmd);
      try {
        foreach (string[] D in Details) {
          // The row's LevelType (D[1]) is the key into the resource table. Rows with no matching
          // resource are skipped.
          string[] Rec=TLookup.GetRow(Cmd,Lookup.Table_SubjRes,TConvert.FastUInt(D[1]));
          if (Rec == null) {
            continue;
          }
          // Each output row is [Url, resource name, resource url, resource type, LevelType].
          Results.Add(new string[]{
            D[0],
            Rec[w[(int)Lookup.Field_Name]],
            Rec[w[(int)Lookup.Field_Url]],
            Rec[w[(int)Lookup.Field_Type]],
            D[1]
          });
        }
      }finally {
        if (XcCmd != null)XcCmd.Dispose();
      }
      return TWebUtil.OkJson (Results);
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // SubjLms

  /// <summary>
  /// Body for CheckTestAns. It matches the same way as TestAns.
  /// </summary>
  public class RequestCheckTestAns {
    public uint ClassId;
    public uint TestId;
    public uint SubId;
  }

  // Lms/CheckTestAns
  [HttpPost, Route("checktestans")]
  public async Task<IHttpActionResult> CheckTestAns() {
    try {
      RequestCheckTestAns R=await TWebUtil.RequestJson <RequestCheckTestAns>(Request);
      MySqlParameter PClassId=TConnection.Parameter("?ClassId",MySqlDbType.UInt32,R.ClassId);
      MySqlParameter PTestId=TConnection.Parameter("?TestId",MySqlDbType.UInt32,R.TestId);
      MySqlParameter PSubId=TConnection.Parameter("?SubId",MySqlDbType.UInt32,R.SubId);
      // Sets Checked=1 and today's date on every answer sheet of the test and class that the
      // member owns or is listed in. If none match, nothing changes and the call still succeeds.
      Conn.ExecNonQuery("update `lmstestans` set Checked=1, CheckedDate=curdate() where ClassId=?ClassId and TestId=?TestId and (SubId=?SubId or memberIds like concat('%,',?SubId,',%'))",PClassId,PTestId,PSubId);
      return Ok <object>(null);
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // CheckTestAns

  /// <summary>
  /// Per-student entry in the TestScores response: answer date, checked flag, score and count.
  /// </summary>
  public struct CheckedScore {
    public int Date;
    public byte Checked;
    public ushort Score;
    public ushort Count;
  }

  /// <summary>
  /// Body for TestScores. MergeIn is passed to ClassMergeCond together with ClassId.
  /// </summary>
  public class RequestTestScores {
    public uint ClassId;
    public string MergeIn;
    public uint TestId;
  }

  // Lms/TestScores
  [HttpPost, Route("testscores")]
  public async Task<IHttpActionResult> TestScores() {
    try {
      RequestTestScores R=await TWebUtil.RequestJson <RequestTestScores>(Request);
      MySqlParameter PTestId=TConnection.Parameter("?TestId",MySqlDbType.UInt32,R.TestId);
      // NoItems in the response is the item count from the cached test row.
      ushort Count=TLookup.GetUShortX(Lookup.Table_Test,Lookup.Field_Count,R.TestId);
      var Checks=new Dictionary <uint,CheckedScore> ();
      string Cond;
      MySqlParameter PMerge;
      // ClassMergeCond returns an SQL fragment in Cond and its parameter in PMerge. Cond is
      // appended directly after the class filter below.
      Enroll.ClassMergeCond(R.ClassId, R.MergeIn, out Cond, out PMerge, ResourceStrings.LookupString(76313));
      MySqlDataReader Q;
      // Lists the class's active students, leaving out any whose learner code also appears on a
      // StudType 2 record. Each is left-joined to its answer for the test. A student without an
      // answer still yields a row, with Checked and Count set to 0 by IfNull.
      PooledReader Cmd=new PooledReader(Conn,out Q,"select SubjId, Date, IfNull(Checked, 0) as Checked, Score, IfNull(Count, 0) as Count from (select b.Id as SubjId from `student` b where b.CurrentClassId=?ClassId" + Cond + "  and b.Id not in (select x.StudId from `student` x where b.LearnerCode=x.LearnerCode and x.StudType=2)" + "  and b.Inactive=0) a  left outer join  (select TestId, SubId, Date, Checked, Score, Count from `lmstestans` where TestId=?TestId) b  on b.SubId=a.SubjId",PMerge,PTestId);
      try {
        while (Q.Read()) {
          // Keyed by student id, so a student with several answer rows keeps only the last one
          // read.
          Checks[Q.GetUInt32(0)]=new CheckedScore() {
            Date = Q.GetInt32(1),
            Checked = Q.GetByte(2),
            Score = Q.GetUInt16(3),
            Count = Q.GetUInt16(4)
          };
        }
      }finally {
        if (Cmd != null)Cmd.Dispose();
      }
      return TWebUtil.OkJson (new {NoItems = Count, Results = Checks});
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // TestScores

  /// <summary>
  /// Body for RebuildLMSCache. Only the value "TestBank" is accepted.
  /// </summary>
  public class RequestRebuildLMSCache {
    public string Par;
  }

  /// <summary>
  /// Needs basic authentication. Rebuilds file caches from the test bank table and returns how many
  /// entries were written.
  /// </summary>
  [TWebApi.BasicAuthenticationFilter, HttpPost, Route("rebuildlmscache")]
  public async Task<IHttpActionResult> RebuildLMSCache() {
    try {
      RequestRebuildLMSCache R=await TWebUtil.RequestJson <RequestRebuildLMSCache>(Request);
      if (R.Par != "TestBank") {
        return new InfoResult ("Invalid parameter");
      }
      // Two rebuilds from lmstestbank in the application database: one from testbankdetail into
      // the Answers folder, one from testbankcontent into the TestBank folder. Their counts are
      // added together.
      uint Count=TFile.RebuildCache(Conn,TApp.Database + ".lmstestbank","testbankdetail",Path.Combine(TApp.AppDir, @"DataBank\TestBank\Answers"));
      Count+=TFile.RebuildCache(Conn,TApp.Database + ".lmstestbank","testbankcontent",Path.Combine(TApp.AppDir, @"DataBank\TestBank"));
      // The total is serialized with Jil and sent as a JSON string payload.
      return Ok <string>(Jil.JSON.Serialize<uint>(Count));
    } catch (Exception E) {
      return new ErrorResult (E);
    }
  }

  /// <summary>
  /// Body for InstSubj: instructor id and learning period.
  /// </summary>
  public class RequestInstSubj {
    public ushort Inst;
    public ushort Period;
  }

  // Lms/InstSubj
  [HttpPost, Route("instsubj")]
  public async Task<IHttpActionResult> InstSubj() {
    try {
      RequestInstSubj R=await TWebUtil.RequestJson <RequestInstSubj>(Request);
      // The parameter names and the query text in this action come from resource strings.
      MySqlParameter PInst=TConnection.Parameter(ResourceStrings.LookupString(77113),MySqlDbType.UInt16,R.Inst);
      MySqlParameter PPeriod=TConnection.Parameter(ResourceStrings.LookupString(77106),MySqlDbType.UInt16,R.Period);
      CacheUIntKey<SubjectCacheRec> Cache=Lookup.SubjectCache;
      List <ushort> Subjects=new List <ushort>();
      List <ushort> Parents=new List <ushort>();
      MySqlDataReader Q;
      MySqlCommand Cmd;
      // One pooled object supplies both the open reader Q and a separate command Cmd, so the cache
      // lookups inside the loop do not disturb the reader.
      PooledReaderCommand XcCmd=new PooledReaderCommand(Conn,out Q,out Cmd,ResourceStrings.LookupString(77101),PInst,PPeriod);
      try {
        while (Q.Read()) {
          ushort Id=Q.GetUInt16(0);
          // A subject already listed is skipped without a cache lookup. A parent id is never put
          // in Subjects, so a repeated parent is checked again and can appear twice in Parents.
          if (Subjects.IndexOf(Id) == -1) {
            SubjectCacheRec Subj=Cache.GetOrAdd(Cmd,Id);
            // Parent subjects whose Form9 type is 2 are saved for expansion into their children.
            // Other parents are dropped, and every non-parent is listed directly.
            if (Subj.IsParent == 1) {
              if (TLookup.GetByte(Cmd,Lookup.Table_Form9,Lookup.Field_Type,Subj.Form9) == 2) {
                Parents.Add(Id);
              }
            }else {
              Subjects.Add(Id);
            }
          }
        }
      }finally {
        if (XcCmd != null)XcCmd.Dispose();
      }
      // Add the children of merged subjects
      if (Parents.Count > 0) {
        // One parameter is reused for every parent, with its value changed before each child
        // query.
        MySqlParameter PParent=TConnection.Parameter(ResourceStrings.LookupString(77121),MySqlDbType.UInt16,0);
        MySqlCommand CmdX;
        PooledCommand XcCmdX=new PooledCommand(Conn,out CmdX);
        try {
          foreach (ushort Parent in Parents) {
            PParent.Value=Parent;
            // A new reader per parent on the same pooled command. It is disposed before the next
            // parent's reader opens.
            MySqlDataReader Qc=TConnection.NewReader(CmdX,ResourceStrings.LookupString(76984),PParent);
            try {
              while (Qc.Read()) {
                ushort Child=Qc.GetUInt16(0);
                // Children already in the list are not added again. The result is the direct
                // subjects in read order, then any new children in parent order.
                if (Subjects.IndexOf(Child) == -1) {
                  Subjects.Add(Child);
                }
              }
            }finally {
              if (Qc != null)Qc.Dispose();
            }
          }
        }finally {
          if (XcCmdX != null)XcCmdX.Dispose();
        }
      }
      return TWebUtil.OkJson (Subjects);
    } catch (Exception E) {
      return new ErrorResult (E);
    }
  } // InstSubj

  /// <summary>
  /// One subject in the InstSubjClasses response: id, trimmed name and the class sections that
  /// teach it.
  /// </summary>
  public class InstSubjClassesRec {
    public ushort Id3;
    public string name;
    public List<ClassSectionRec> classes;
  }

  public class RequestInstSubjClasses {
    public ushort Inst;
    public ushort Period;
  }

  // Instructor/Subjects/Classes
  [HttpPost, Route("instsubjcls")]
  public async Task<IHttpActionResult> InstSubjClasses() {
    try {
      RequestInstSubjClasses R=await TWebUtil.RequestJson <RequestInstSubjClasses>(Request);
      MySqlParameter PPeriod=TConnection.Parameter("?Period",MySqlDbType.UInt16,R.Period);
      MySqlParameter PInst=TConnection.Parameter("?InstId",MySqlDbType.UInt16,R.Inst);
      CacheUIntKey<SubjectCacheRec> Cache=Lookup.SubjectCache;
      // Collect all instructor's subj-sec pairs
      List <InstSubjClassesRec> SubList=new List <InstSubjClassesRec>();
      // Rows for merged parent subjects, held as (subject id, section id, section code, class
      // code). They are resolved into child subjects after the main read.
      List <Tuple<ushort,ushort,string,string>> ScList=new List <Tuple<ushort,ushort,string,string>>();
      MySqlDataReader XqResult;
      MySqlCommand Cmd;
      // Rows are ordered by subject, then class code, then class id descending.
      PooledReaderCommand XcResult=new PooledReaderCommand(Conn,out XqResult,out Cmd,"select a.SubjId, a.ClassId, a.ClassCode, a.SectionId from `lmsschannualinst` a inner join `subject` b on b.Id=a.SubjId where a.InstId=?InstId and a.LearnTermId=?Period and b.IsParent=0 and b.Inactive=0 and a.Inactive=0 order by a.SubjId, a.ClassCode, a.ClassId desc",PInst,PPeriod);
      try {
        // P keeps the last class id handled. Consecutive rows with the same class id are skipped,
        // so each run of one class is handled once.
        uint P=0;
        while (XqResult.Read()) {
          ushort I=XqResult.GetUInt16(0);
          var PrevSubj=I;
          uint I1=XqResult.GetUInt32(1);
          if (I1 != P) {
            P=I1;
            SubjectCacheRec Subj=Cache.GetOrAdd(Cmd,I);
            byte T=Subj.IsParent;
            byte Mg=Subj.Form9;
            var Type=(Form9Type)(TLookup.GetByte(Cmd,Lookup.Table_Form9,Lookup.Field_Type,Mg));
            // Sorting by the two tests: Merged with T=0 is skipped; Averaged with T=1 is skipped;
            // Merged with T=1 goes to ScList; every other pairing goes straight into SubList.
            if (Type != Form9Type.MergedSubjects || T != 0) {
              if (Type != Form9Type.AveragedSubjects || T != 1) {
                string Cl=XqResult.GetString(2);
                ushort S2=XqResult.GetUInt16(3);
                string Sec=TLookup.GetString(Cmd,Lookup.Table_Section,Lookup.Field_Code,S2);
                if (Type == Form9Type.MergedSubjects && T == 1) {
                  ScList.Add(new Tuple<ushort,ushort,string,string>(
                    I,
                    S2,
                    Sec,
                    Cl
                  ));
                }else {
                  var ev=new ClassSectionRec() {
                    classId = I1,
                    classCd = Cl,
                    secCode = Sec
                  };
                  // Finds the subject's entry. The first class creates it and later classes are
                  // appended to it.
                  int J=SubList.FindIndex((InstSubjClassesRec a) => a.Id3 == PrevSubj);
                  if (J == -1) {
                    SubList.Add(new InstSubjClassesRec() {
                      Id3 = I,
                      name = Subj.Name.TrimEnd(),
                      classes = new List <ClassSectionRec> {ev}
                    });
                  }else {
                    SubList[J].classes.Add(ev);
                  }
                }
              }
            }
          }
        }
      }finally {
        if (XcResult != null)XcResult.Dispose();
      }
      if (ScList.Count > 0){
        MySqlParameter XqRep=TConnection.Parameter("?SubId",MySqlDbType.UInt16,0);
        // SubCount is the size of the list before this stage, so the class search below only looks
        // at entries from that point on.
        int SubCount=SubList.Count;
        MySqlCommand XcCmd;
        PooledCommand CmdX=new PooledCommand(Conn,out XcCmd);
        try {
          foreach (Tuple<ushort,ushort,string,string> Xc in ScList){
            // Comma-separated ids of the parent's representing subjects, cached per subject under
            // Object_SubjectChildren.
            string Rep=TLookup.ObjectCache.GetOrAdd<string>(XcCmd,new LookupObject(){Id = Xc.Item1, ObjectIndex = Lookup.Object_SubjectChildren}, delegate (MySqlCommand xc,LookupObject xo) {
              return Grade.GetSubjectChildren(xc, (ushort)(xo.Id));
            } );
            // A parent with no representing subjects ends the whole request with this message, and
            // no partial list is returned.
            if (Rep.Length == 0){
              return new InfoResult ("Subject #" + Xc.Item1.ToString() + " has no representing subjects");
            }
            foreach (string Xc1 in Rep.Split(',')){
              // ushort.Parse throws on an empty or non-numeric entry, and the catch turns that
              // into ErrorResult. A representing subject already in the list is not added again.
              ushort RepId=ushort.Parse(Xc1);
              if (SubList.Exists((InstSubjClassesRec a) => a.Id3 == RepId) == false) {
                SubList.Add(new InstSubjClassesRec() {
                  Id3 = RepId,
                  name = Cache.GetOrAdd(XcCmd,RepId).Name.TrimEnd(),
                  classes = new List <ClassSectionRec>()
                });
              }
            }
            // The tuple's section id goes into the ?SubId parameter.
            XqRep.Value=Xc.Item2;
            // The cached id list is placed inside the in (...) clause. It selects active classes
            // in the same period and section whose MergeId is one of those subjects.
            MySqlDataReader Pd=TConnection.NewReader(XcCmd,"select Id, MergeId, obj_seccd, objcd" + "  From `lmsschannualinst`" + "  Where	" + "    LearnTermId=?Period  " + "    and SectionId=?SubId" + "    and Inactive=0"  + "    and MergeId in (" + Rep + ")",PPeriod,XqRep);
            try {
              while (Pd.Read()){
                uint ClassId=Pd.GetUInt32(0);
                // The row's MergeId is read as the subject id to match against the list entries.
                ushort SubId=Pd.GetUInt16(1);
                for (int J=SubCount; J < SubList.Count; J++){
                  if (SubList[J].Id3 == SubId){
                    SubList[J].classes.Add(new ClassSectionRec() {
                      classId = ClassId,
                      secCode = Xc.Item3,
                      classCd = Xc.Item4
                    });
                    // Each row is added to the first matching entry only.
                    break;
                  }
                }
              }
            }finally {
              if (Pd != null)Pd.Dispose();
            }
          }
        }finally {
          if (CmdX != null)CmdX.Dispose();
        }
      }
      return TWebUtil.OkJson (SubList);
    } catch (Exception E) {
      return new ErrorResult (E);
    }
  } // InstSubjClasses

  /// <summary>
  /// Body for TestSelStuds. Subs is a comma-separated list of member ids to include in the
  /// meeting's test.
  /// </summary>
  public class RequestTestSelectStudents {
    public uint MeetSch;
    public uint Class;
    public uint Test;
    public string Subs;
  }

  // Lms/TestSelectStudents
  [HttpPost, Route("testselstuds")]
  public async Task<IHttpActionResult> TestSelStuds() {
    try {
      RequestTestSelectStudents R=await TWebUtil.RequestJson <RequestTestSelectStudents>(Request);
      MySqlParameter PClass=TConnection.Parameter("?ClassId",MySqlDbType.UInt32,R.Class);
      MySqlParameter PTest=TConnection.Parameter("?TestId",MySqlDbType.UInt32,R.Test);
      MySqlParameter PSub=TConnection.Parameter("?SubId",MySqlDbType.UInt32,0);
      // Members who already have an answer sheet for this class and test.
      HashSet <uint> Ids=new HashSet <uint>();
      MySqlDataReader Q;
      PooledReader Cmd=new PooledReader(Conn,out Q,"select SubId from `lmstestans` where ClassId=?ClassId and TestId=?TestId",PClass,PTest);
      try {
        while (Q.Read()){
          Ids.Add(Q.GetUInt32(0));
        }
      }finally {
        if (Cmd != null)Cmd.Dispose();
      }
      // From here on, ?ClassId holds R.MeetSch in every query that uses PClass.
      PClass.Value=R.MeetSch;
      // Fill with missing subjects
      int Added=0;
      MySqlCommand CmdX;
      PooledCommand XcCmd=new PooledCommand(Conn,out CmdX);
      try {
        // Subs is split on commas. A null Subs, or an empty or non-numeric entry such as the one
        // after a trailing comma, throws and returns ErrorResult.
        foreach (string Xc in R.Subs.Split(',')) {
          uint Id=uint.Parse(Xc);
          // Members without a sheet get one copied from the lmsmeetsch row: limit, chance values,
          // essay chance and a fixed ItemsArrange text. The not-exists clause keeps a second sheet
          // from being inserted. Added counts every attempt.
          if (Ids.Contains(Id) == false) {
            Added++;
            PSub.Value=Id;
            TConnection.NewNonQuery(CmdX,"insert into `lmstestans`" + "  (Id, ClassId, SubId, TestId, `Limit`, `M-Chance`, ItemsArrange, EssayChance)" + "  select Id, ClassId, SubId, Test, `Limit`, Chance, '6,0,0,0,2', EssayChance from `lmsmeetsch`" + "  where Id=?ClassId and SubId=?SubId and Test=?TestId and not exists" + "  (select a.Id from `lmstestans` a where a.ClassId=?ClassId and a.TestId=?TestId and a.SubId=?SubId)",PClass,PTest,PSub);
          }
        }
      }finally {
        if (XcCmd != null)XcCmd.Dispose();
      }
      // Only when at least one member was attempted: the selection flags are set, and the cached
      // selected-member list for the meeting is dropped so JoinMeet reloads it.
      if (Added > 0) {
        Conn.ExecNonQuery("update `lmstest` set IsSelectStudents=1 where Id=?ClassId",PClass);
        Lms.SetMeetSchSelected(R.MeetSch,"membersSelected");
        TLookup.DeleteObject(Lookup.Object_MeetSchSel, R.MeetSch);
      }
      // The number of attempted additions is returned as JSON text.
      return Ok <string>(Jil.JSON.Serialize <int>(Added));
    } catch (Exception E) {
      return new ErrorResult (E);
    }
  } // TestSelStuds

  /// <summary>
  /// Body for SubjTestItem. The item must belong to the given subject.
  /// </summary>
  public class RequestSubjTestItem {
    public ushort Subject;
    public uint TestItem;
  }

  // Lms/SubjTestItem
  [HttpPost, Route("subjtestitem")]
  public async Task<IHttpActionResult> SubjTestItem() {
    try {
      RequestSubjTestItem R=await TWebUtil.RequestJson <RequestSubjTestItem>(Request);
      MySqlParameter PSubject=TConnection.Parameter("?Subject",MySqlDbType.UInt16,R.Subject);
      MySqlParameter PTestItem=TConnection.Parameter("?Id",MySqlDbType.UInt32,R.TestItem);
      // The parameters are named, so passing them in a different order from the SQL text does not
      // matter.
      object S=Conn.ExecScalar("select Name from `lmstestitem` where SubId=?Subject and Id=?Id",PTestItem,PSubject);
      // TConvert.ToString turns the scalar into text, which is sent as a JSON string.
      return Ok <string>(Jil.JSON.Serialize <string>(TConvert.ToString(S)));
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // SubjTestItem

  /// <summary>
  /// One video entry in the LearnSubj response.
  /// </summary>
  public class IdNameClassIdRec {
    public ushort Id2;
    public string name;
    public uint classId;
  }

  /// <summary>
  /// Body for LearnSubj. Sub is matched against either the subject or the class of an enlistment.
  /// </summary>
  public class RequestLearnSubj {
    public uint Sub;
    public byte Level;
    public byte Course;
  }

  // Student/Lms/LearnSubj
  [HttpPost, Route("learnsubj")]
  public async Task<IHttpActionResult> LearnSubj() {
    try {
      RequestLearnSubj R=await TWebUtil.RequestJson <RequestLearnSubj>(Request);
      // Zero level or course is rejected before any database access.
      if (R.Level == 0 || R.Course == 0) {
        return new InfoResult ("Invalid parameters");
      }
      ushort Period;
      byte NotActive;
      // LearnPeriod returns Period 0 when nothing matches and NotActive 1 when the period is not
      // yet open. The checks below handle these cases in that order.
      Lms.LearnPeriod(Conn,R.Level,R.Course, out Period,out NotActive);
      if (Period == 0) {
        return new InfoResult ("Invalid request for level=5/12 and course=2/4");
      }
      if (NotActive == 1) {
        return new InfoResult ("The learning period is not yet open, wait for it or contact your instructor");
      }
      MySqlParameter PSubj=TConnection.Parameter("?SubjId",MySqlDbType.UInt32,R.Sub);
      MySqlParameter PPeriod=TConnection.Parameter("?Period",MySqlDbType.UInt16,Period);
      uint ClassId=0;
      string Name=string.Empty;
      MySqlDataReader Qp;
      // Only the first matching enlistment row is read. It supplies the class and subject name, or
      // a rejection.
      PooledReader Cmd=new PooledReader(Conn,out Qp,"select a.ClassId, b.Type, a.Inactive, c.Name from `student` a inner join `class` b on b.Id=a.ClassId inner join `subject` c on c.Id=a.SubjectId where a.StudId=?User and (a.SubjectId=?SubjId or a.ClassId=?SubjId)",PSubj,PPeriod);
      try {
        if (Qp.Read()){
          ClassId=Qp.GetUInt32(0);
          // A class type above 0 is refused, and so is an enlistment with a nonzero Inactive flag.
          if (Qp.GetByte(1) > 0) {
            return new InfoResult ("Only for primary or high school students");
          }
          if (Qp.GetByte(2) != 0) {
            return new InfoResult ("Your current class/subject enlistment is not yet approved by the admin office");
          }
          Name=Qp.GetString(3);
        }
      }finally {
        if (Cmd != null)Cmd.Dispose();
      }
      // ClassId stays 0 when no enlistment row was read.
      if (ClassId == 0){
        return new InfoResult ("You don't have an active enlistment for this subject");
      }
      var Arr=new List <IdNameClassIdRec>();
      // PSubj is reused to hold the class id, so the videos are listed for the enlisted class.
      PSubj.Value=ClassId;
      MySqlDataReader Qv;
      PooledReader CmdV=new PooledReader(Conn,out Qv,"select Id, Name, ClassId from `lmsvideo` where SubjId=?SubjId and Inactive=0",PSubj);
      try {
        while (Qv.Read()){
          Arr.Add(new IdNameClassIdRec() {
            Id2 = Qv.GetUInt16(0),
            name = Qv.GetString(1),
            classId = Qv.GetUInt32(2)
          });
        } 
      }finally {
        if (CmdV != null)CmdV.Dispose();
      }
      // id is the learning period and name is the enlisted subject name.
      return Ok <string>(Jil.JSON.Serialize(new {id = Period, name = Name, list = Arr}));
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // LearnSubj

  /// <summary>
  /// Body for CheckScores. DateFrom and DateTo are date ints compared with Between, so both ends
  /// are included.
  /// </summary>
  public class RequestCheckScores {
    public uint Sub;
    public byte Level;
    public byte Course;
    public int DateFrom;
    public int DateTo;
  }

  /// <summary>
  /// One test row in the CheckScores response.
  /// </summary>
  public struct CheckScoresRec {
    public string ClassCode;
    public string SectionCode;
    public string SubjCode;
    public string SubjName;
    public string InstName;
    public string TestName;
    public int Date;
    public byte Type;
    public uint Test;
    public byte ShowScore;
    public uint ClassId;
    public string MergeIn;
  }

  // Student/Lms/CheckScores
  [HttpPost, Route("checkscores")]
  public async Task<IHttpActionResult> CheckScores() {
    try {
      RequestCheckScores R=await TWebUtil.RequestJson <RequestCheckScores>(Request);
      MySqlParameter PFrom=TConnection.Parameter("?DateFrom",MySqlDbType.Int32,R.DateFrom);
      MySqlParameter PTo=TConnection.Parameter("?DateTo",MySqlDbType.Int32,R.DateTo);
      if (R.Level == 0 || R.Course == 0) {
        return new InfoResult ("Invalid parameters");
      }
      ushort Period;
      byte NotActive;
      Lms.LearnPeriod(Conn,R.Level,R.Course, out Period,out NotActive);
      if (Period == 0) {
        return new InfoResult ("Invalid query for level=5/12 and course=2/4");
      }
      if (NotActive == 1) {
        return new InfoResult ("The learning period is not yet open, wait for it or contact your instructor");
      }
      // GetStudClasses returns the member's class ids for the period as a comma list, or an error
      // text. A non-empty error ends the request first.
      Enroll.GetStudClasses(Conn,R.Sub,Period, out string Classes, out string Error);
      if (Error.Length > 0) {
        return new InfoResult (Error);
      }
      if (Classes.Length == 0) {
        return new InfoResult ("You are not yet enlisted with an active class in this learning period");
      }
      var Arr=new List <CheckScoresRec>();
      MySqlDataReader Q;
      // Classes is placed in the in (...) clause. Rows are ordered by class code, subject code,
      // then newest date.
      PooledReader Cmd=new PooledReader(Conn,out Q,"select a.obj_seccd as ClassCode, a.seccd as SecCode, a.objcd as SubjCode, a.objtitle as SubjName, d.FamilyName as InstName, b.Name as TestName, a.Date, b.Type,  a.TestId as Test, b.ShowScore, a.ClassId, a.MergeIn from `lmsschannualinst` c inner join `student` a on a.SectionId=c.SectionId and a.LearnTermId=c.LearnTermId and a.ObjectId=c.SubjId  left outer join `lmstestans` a1 on a1.ClassId=a.ClassId and a1.SubId=a.Id left outer join `lmstest` b on b.Id=a1.TestId  inner join `instructor` d on d.Id=c.InstId where  a.LearnTermId=?Period and a.Id=?UserId and a.Inactive=0 and c.Inactive=0 and a.ClassId in (" + Classes + ") and a.ObjectId=?SubjId and a.Date Between ?DateFrom and ?DateTo  and b.Status >= 4 order by a.obj_seccd,a.objcd, a.Date desc",PFrom,PTo);
      try {
        while (Q.Read()){
          uint MergeIn=Q.GetUInt32(11);
          // TestName is read through the indexer and ToString, so a DBNull from the outer join
          // becomes an empty string. MergeIn 0 becomes "" and any other value becomes its decimal
          // text.
          Arr.Add(new CheckScoresRec() {
            ClassCode  = Q.GetString (0),
            SectionCode= Q.GetString (1),
            SubjCode   = Q.GetString (2),
            SubjName   = Q.GetString (3).TrimEnd(),
            InstName   = Q.GetString (4).TrimEnd(),
            TestName   = Q[5].ToString().TrimEnd(),
            Date       = Q.GetInt32  (6),
            Type       = Q.GetByte   (7),
            Test       = Q.GetUInt32 (8),
            ShowScore  = Q.GetByte   (9),
            ClassId    = Q.GetUInt32(10),
            MergeIn    = MergeIn==0 ? string.Empty : MergeIn.ToString(),
          });
        }
      }finally {
        if (Cmd != null)Cmd.Dispose();
      }
      return Ok <string>(Jil.JSON.Serialize <List<CheckScoresRec>>(Arr));
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // CheckScores

  /// <summary>
  /// A class and its section as listed under a subject.
  /// </summary>
  public struct ClassSectionRec {
    public uint classId;
    public string classCd;
    public string secCode;
  }

  /// <summary>
  /// Body for CheckTasks: the instructor and an inclusive date range.
  /// </summary>
  public class RequestCheckTasks {
    public ushort InstId;
    public int DateFrom;
    public int DateTo;
  }

  /// <summary>
  /// One task row in the CheckTasks response.
  /// </summary>
  public struct CheckTasksRec {
    public string ClassCode;
    public string SectionCode;
    public string SubjCode;
    public string SubjName;
    public string TestName;
    public int Date;
    public byte Start;
    public byte End;
    public byte Type;
    public uint Test;
    public byte ShowScore;
    public uint ClassId;
    public string MergeIn;
  }

  // Instructor/Lms/CheckTasks
  [HttpPost, Route("checktasks")]
  public async Task<IHttpActionResult> CheckTasks() {
    try {
      RequestCheckTasks R=await TWebUtil.RequestJson <RequestCheckTasks>(Request);
      MySqlParameter PFrom=TConnection.Parameter("?DateFrom",MySqlDbType.Int32,R.DateFrom);
      MySqlParameter PTo=TConnection.Parameter("?DateTo",MySqlDbType.Int32,R.DateTo);
      List <CheckTasksRec> Arr=new List <CheckTasksRec> ();
      MySqlParameter PInst=TConnection.Parameter("?InstId",MySqlDbType.UInt16,R.InstId);
      MySqlDataReader Q;
      MySqlCommand Cmd;
      // The instructor's tasks dated within the range, joined to lmstest for ShowScore. Rows are
      // ordered by class code, subject code, then newest date.
      PooledReaderCommand XcCmd=new PooledReaderCommand(Conn,out Q,out Cmd,"select a.ClassCode, a.Section, a.SubjCode, a.SubjName, a.TestName, a.TestDate, a.TimeStart, a.TimeEnd, " + " a.TestType,  a.TestId,   b.ShowScore, a.ClassId, a.MergedClasses" + "  From `lmsschtask` a inner join `lmstest` b on a.TestId=b.Id" + "  where a.TestDate Between ?DateFrom and ?DateTo and a.InstId=?InstId" + " order by a.ClassCode, a.SubjCode, a.TestDate desc",PFrom,PTo,PInst);
      try {
        while (Q.Read()){
          // MergedClasses 0 gives ""; otherwise GetMergedClasses resolves the value through the
          // pooled command while the reader stays open.
          uint MergeIn=Q.GetUInt32(12);
          Arr.Add(new CheckTasksRec() {
            ClassCode=Q.GetString   (0),
            SectionCode=Q.GetString (1),
            SubjCode  = Q.GetString (2),
            SubjName  = Q.GetString (3).TrimEnd(),
            TestName  = Q[4].ToString().TrimEnd(),
            Date      = Q.GetInt32  (5),
            Start     = Q.GetByte   (6),
            End       = Q.GetByte   (7),
            Type      = Q.GetByte   (8),
            Test      = Q.GetUInt32 (9),
            ShowScore = Q.GetByte   (10),
            ClassId   = Q.GetUInt32 (11),
            MergeIn   = MergeIn==0 ? string.Empty : Enroll.GetMergedClasses(Cmd,MergeIn),
          });
        }
      }finally {
        if (XcCmd != null)XcCmd.Dispose();
      }
      return Ok <string>(Jil.JSON.Serialize <List<CheckTasksRec>>(
        Arr)
      );
    } catch (Exception E) {
      return new ErrorResult (E);
    }
  } // CheckTasks

  /// <summary>
  /// The body is a bare answer-result id. The response is its Attach value, or "" when the scalar
  /// is null.
  /// </summary>
  [HttpPost, Route("ansdocfile")]
  public async Task<IHttpActionResult> AnsDocFile() {
    try {
      uint Ans=await TWebUtil.RequestJson <uint>(Request);
      MySqlParameter PAns=TConnection.Parameter("?Ans",MySqlDbType.UInt32,Ans);
      // The table is named with the application database prefix, so the query runs against that
      // database.
      object Dat=Conn.ExecScalar(
        "select Attach from `" + TApp.Database + "`." + "lmsansresult where Id=?Ans",PAns);
      return TWebUtil.OkJson (Dat == null ? string.Empty : Dat.ToString ());
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // AnsDocFile

  public class RequestLearnPeriod {
    public byte Level;
    public ushort Course;
  }

  // Lms/LearnPeriod
  [HttpPost, Route("learnperiod")]
  public async Task<IHttpActionResult> LearnPeriod() {
    try {
      RequestLearnPeriod R=await TWebUtil.RequestJson <RequestLearnPeriod>(Request);
      // Today's date as the int form the schedule's Start and End are stored in.
      int I=TConvert.ToDateInt(DateTime.Now);
      // The schedule list is cached under the fixed Id 1 and loaded with the argument "1".
      var Query=TLookup.ObjectCache.GetOrAddX<List<Lms.LearnEnlistBillSchedRec>>(new LookupObject(){Id = 1, ObjectIndex = Lookup.Object_LearnSched}, delegate (MySqlCommand xc,LookupObject xo) {
        return Lms.GetLearnEnlistBillSched(xc, "1");
      } );
      // Column map for period rows, used to read the period name.
      int[] w=TLookup.Indexes[(int)(Lookup.Table_Period)];
      MySqlCommand Cmd;
      PooledCommand XcCmd=new PooledCommand(Conn,out Cmd);
      try {
        // The first entry wins if it matches the level, has the requested course or course 0
        // (which matches any course), and has Start <= today <= End. If nothing matches, the body
        // is null.
        foreach (Lms.LearnEnlistBillSchedRec Q in Query){
          if (Q.Level == R.Level) {
            if (Q.Course == R.Course || Q.Course == 0) {
              if (Q.Start <= I && Q.End >= I) {
                var P=TLookup.GetRow(Cmd,Lookup.Table_Period,Q.Period);
                return TWebUtil.OkJson (new {id = Q.Period, name = TLookup.GetString(P,w,Lookup.Field_Name), disable = Q.DisableStud});
              }
            }
          }
        }
      }finally {
        if (XcCmd != null)XcCmd.Dispose();
      }
      return Ok <object>(null);
    } catch (Exception E) {
      return new ErrorResult (E);
    }
  } // LearnPeriod

  /// <summary>
  /// Body for SaveTestScore. Rubrics is a comma list of criterion ids.
  /// </summary>
  public class RequestSaveTestScore {
    public uint Id;
    public ushort Score;
    public string Rubrics;
  }

  /// <summary>
  /// Writes a detail answer's score and, when criteria are given, its rubric selections.
  /// </summary>
  [HttpPost, Route("savetestscore")]
  public async Task<IHttpActionResult> SaveTestScore() {
    try {
      RequestSaveTestScore R=await TWebUtil.RequestJson <RequestSaveTestScore>(Request);
      MySqlParameter PId=TConnection.Parameter("?Id",MySqlDbType.UInt32,R.Id);
      MySqlParameter PScore=TConnection.Parameter("?Score",MySqlDbType.UInt16,R.Score);
      Conn.ExecNonQuery("update `lmstestdetailans` set Score=?Score where TestDetailId=?Id",PScore,PId);
      // An empty Rubrics skips the rubric write. A null Rubrics throws on Length and returns
      // ErrorResult.
      if (R.Rubrics.Length > 0) {
        MySqlParameter PRub=TConnection.Parameter("?Rubrics",MySqlDbType.VarChar,R.Rubrics);
        // find_in_set matches each criterion id in the list. REPLACE INTO writes one (DetId,
        // ItemNo) row per criterion, and a row with the same key is removed before the insert.
        Conn.ExecNonQuery("replace into `lmstestdetailrubric` (DetId, RubCrit)" + " select ?Id, ItemNo from `lmsrubriccrit` where find_in_set(Id, ?Rubrics)",PId,PRub);
      }
      return Ok <object>(null);
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // SaveTestScore

  /// <summary>
  /// One item's save data: Id, question type and score. It is decoded from the Data string.
  /// </summary>
  public class RequestSaveTestDetRec {
    public uint Id;
    public byte QType;
    public byte Score;
  }
  /// <summary>
  /// Body for SaveTestDet. Data holds the item record in the form GetJsonXar reads, and AnsDoc is
  /// the answer document.
  /// </summary>
  public class RequestSaveTestDet {
    public string Data;
    public string AnsDoc;
  }

  [HttpPost, Route("savetestdet")]
  public async Task<IHttpActionResult> SaveTestDet() {
    try {
      // Parsed with RequestPlainJson, then Data is decoded a second time into the record.
      RequestSaveTestDet R=await TWebUtil.RequestPlainJson <RequestSaveTestDet>(Request);
      var Item=TWebUtil.GetJsonXar<RequestSaveTestDetRec>(R.Data);
      MySqlParameter PId=TConnection.Parameter("?Id",MySqlDbType.UInt32,Item.Id);
      MySqlParameter PAnsDoc=TConnection.Parameter("?AnsDoc",MySqlDbType.VarChar,R.AnsDoc);
      MySqlParameter PScore=TConnection.Parameter("?Score",MySqlDbType.UByte,Item.Score);
      // QType 10 writes the score and document to lmstestanswer, only when DetailsSaved=1. Other
      // types write both to the lmstestansresultdetail row with that Id.
      if (Item.QType == 10) {
        Conn.ExecNonQuery("update `lmstestanswer` set Score=?Score where DetailsSaved=1 and Id=?Id",PScore,PId);
        Conn.ExecNonQuery("update `lmstestanswer` set AnsDoc=?AnsDoc where DetailsSaved=1 and Id=?Id",PAnsDoc,PId);
      }else {
        Conn.ExecNonQuery("update `lmstestansresultdetail` set AnsDoc=?AnsDoc, Score=?Score" + " where Id=?Id",PAnsDoc,PScore,PId);
      }
      return TWebUtil.OkNull();
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // SaveTestDet

  /// <summary>
  /// One answer save. TestAns 0 means no answer sheet exists yet; Class, Test, Sub and Total are
  /// used to create one.
  /// </summary>
  public class RequestSaveTestAnsRec {
    public uint Class;
    public uint Test;
    public byte Total;
    public uint Sub;
    public uint TestAns;
    public uint TestItem;
    public byte QType;
    public byte Score;
  }

  /// <summary>
  /// Body for SaveTestAns, with the same Data and AnsDoc layout as SaveTestDet.
  /// </summary>
  public class RequestSaveTestAns {
    public string Data;
    public string AnsDoc;
  }

  [HttpPost, Route("savetestans")]
  public async Task<IHttpActionResult> SaveTestAns() {
    try {
      RequestSaveTestAns R=await TWebUtil.RequestPlainJson <RequestSaveTestAns>(Request);
      var Query=TWebUtil.GetJsonXar<RequestSaveTestAnsRec>(R.Data);
      uint TestAnsId=Query.TestAns;
      // With no sheet id, NewTestAnsId supplies one. It is returned as anstest so later saves can
      // pass it back.
      if (TestAnsId == 0) {
        TestAnsId=Lms.NewTestAnsId(Conn,Query.Class,Query.Test,Query.Sub,Query.Total);
      }
      MySqlParameter PAnsDoc=TConnection.Parameter("?AnsDoc",MySqlDbType.VarChar,R.AnsDoc);
      MySqlParameter PScore=TConnection.Parameter("?Score",MySqlDbType.UByte,Query.Score);
      MySqlParameter PTestAnsId=TConnection.Parameter("?TestAnsId",MySqlDbType.UInt32,TestAnsId);
      MySqlParameter PTestItemId=TConnection.Parameter("?ItemId",MySqlDbType.UInt32,Query.TestItem);
      long GSeqNo;
      int Pos;
      uint ResultId;
      // Save
      if (Query.QType == 10) {
        // GSeqNo receives the id ExecNonQuery reports for the replaced row.
        Conn.ExecNonQuery("replace into `lmstestansresult` (TestAnsId, TestItemId, Score, CanvasEdited)" + " values (?TestAnsId, ?ItemId, ?Score, 1)",out GSeqNo,out Pos,PTestAnsId,PTestItemId,PScore);
        ResultId=(uint)GSeqNo;
        // When that id is 0, the result id is read back by sheet and item.
        if (ResultId == 0) {
          ResultId=System.Convert.ToUInt32(Conn.ExecScalar("select Id from `lmstestansresult` where TestAnsId=?TestAnsId and TestItemId=?ItemId",PTestAnsId,PTestItemId));
        }
        // PTestAnsId is reused to carry the result id, because the update's where clause uses
        // ?TestAnsId.
        PTestAnsId.Value=ResultId;
        Conn.ExecNonQuery("update `lmstestansresult` set AnsDoc=?AnsDoc where Id=?TestAnsId",PTestAnsId,PAnsDoc);
      }else {
        // Other question types save the answer document and score as a detail row under the given
        // sheet id, marked DetailsSaved=1.
        Conn.ExecNonQuery("replace into `lmstestansresultdetail` (TestResultId, TestItemId, AnsDoc, Score, DetailsSaved)" + " values (?TestAnsId, ?ItemId, ?AnsDoc, ?Score, 1)",out GSeqNo,out Pos,PTestAnsId,PTestItemId,PAnsDoc,PScore);
        ResultId=(uint)GSeqNo;
        if (ResultId == 0) {
          ResultId=System.Convert.ToUInt32(Conn.ExecScalar("select Id from `lmstestansresult` where TestAnsId=?TestAnsId and TestItemId=?ItemId",PTestAnsId,PTestItemId));
        }
      }
      // anstest is the sheet id and anstestd the saved result id.
      return TWebUtil.OkJson (new {anstest = TestAnsId, anstestd = ResultId});
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // SaveTestAns

  // Lms/TestTime
  [HttpPost, Route("testtime")]
  public async Task<IHttpActionResult> TestTime() {
    try {
      // Awaits a completed task only so the async method has an await.
      await Task.CompletedTask;
      DateTime Now=DateTime.Now;
      int CurDate=TConvert.ToDateInt(Now);
      // Seconds since midnight. Example: 13:05:09 gives 13*3600 + 5*60 + 9 = 47109.
      int CurTime=Now.Hour * 3600 + Now.Minute * 60 + Now.Second;
      return Ok<string>(Jil.JSON.Serialize(new {date = CurDate, time = CurTime}));
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // TestTime

  /// <summary>
  /// Body for SetMeet: the meeting schedule id, its class, Base and Url.
  /// </summary>
  public class RequestSetMeet {
    public uint Id;
    public uint ClassId;
    public byte Base;
    public string Url;
  }

  /// <summary>
  /// Updates a meeting's Base and Url and drops the caches that hold them.
  /// </summary>
  [HttpPost, Route("setmeet")]
  public async Task<IHttpActionResult> SetMeet() {
    try {
      RequestSetMeet R=await TWebUtil.RequestJson <RequestSetMeet>(Request);
      MySqlParameter PId=TConnection.Parameter("?Id",MySqlDbType.UInt32,R.Id);
      MySqlParameter PBase=TConnection.Parameter("?Base",MySqlDbType.UByte,R.Base);
      MySqlParameter PUrl=TConnection.Parameter("?Url",MySqlDbType.VarChar,R.Url);
      // The cached schedule row is dropped after the update so MeetUrl and MeetActive read the new
      // values.
      Conn.ExecNonQuery("update `lmsmeetsch` set Base=?Base, Url=?Url where Id=?Id",PId,PBase,PUrl);
      TLookup.DeleteRow(Lookup.Table_MeetSch,R.Id);
      // A nonzero Base runs a second update keyed by the class id, then drops the class caches
      // that JoinMeet reads Base and Url from.
      if (R.Base != 0) {
        PId.Value=R.ClassId;
        Conn.ExecNonQuery("update `lmsmeetsch` set Base=0, Url='' where Id=?Id and Url=?Url",PId,PBase,PUrl);
        Lookup.ClassCache.Delete (R.ClassId,true);
        Lookup.ClassCountCache.Delete (R.ClassId,true);
      }
      return Ok<object>(null);
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // SetMeet

  // For classes only
  [HttpPost, Route("meeturl")]
  public async Task<IHttpActionResult> MeetUrl() {
    try {
      uint R=await TWebUtil.RequestJson <uint>(Request); // LmsSchSchedId
      // Column map for the meeting schedule rows.
      int[] w=TLookup.Indexes[(int)(Lookup.Table_MeetSch)];
      string[] Sch=TLookup.GetRowX(Lookup.Table_MeetSch,R);
      // Url is trimmed of trailing spaces. Base is returned as stored.
      return TWebUtil.OkJson (new
      {
        Base = TLookup.GetByte(Sch,w,Lookup.Field_Base),
        Url  = TLookup.GetString(Sch,w,Lookup.Field_Url).TrimEnd()
      });
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // MeetUrl

  [HttpPost, Route("meetactive")]
  public async Task<IHttpActionResult> MeetActive() {
    try {
      uint R=await TWebUtil.RequestJson <uint>(Request);
      int[] w=TLookup.Indexes[(int)(Lookup.Table_MeetSch)];
      // A Base of 0 reports 0; any other value, for example 3, reports 1.
      int Active=TLookup.GetByte(TLookup.GetRowX(Lookup.Table_MeetSch,R),w,Lookup.Field_Base)==0 ? 0 : 1;
      return TWebUtil.OkJson (Active);
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // MeetActive

  /// <summary>
  /// Body for JoinMeet. UserType picks the instructor or student branch, Type picks the date
  /// window, and Cond is appended to the query text.
  /// </summary>
  public class RequestJoinMeet {
    public uint UserId;
    public byte UserType;
    public byte Level;
    public ushort Course;
    public byte Type;
    public string Cond;
  }

  /// <summary>
  /// One meeting row for an instructor, including the join URL and merge id.
  /// </summary>
  public struct JoinMeetInstRec {
    public uint Id;
    public uint ClassId;
    public string SectionCode;
    public string SubjCode;
    public string SubjName;
    public int Date;
    public byte Start;
    public byte End;
    public byte Base;
    public string Url;
    public byte Type;
    public uint Test;
    public string TestName;
    public uint MergeIn;
  }
  /// <summary>
  /// One meeting row for a student. It carries the instructor name, and Url and MergeIn are always
  /// blank.
  /// </summary>
  public struct JoinMeetRec {
    public uint Id;
    public uint ClassId;
    public string SectionCode;
    public string SubjCode;
    public string SubjName;
    public string InstName;
    public int Date;
    public byte Start;
    public byte End;
    public byte Base;
    public string Url;
    public byte Type;
    public uint Test;
    public string TestName;
    public uint MergeIn;
  }

  /// <summary>
  /// Lists meetings for an instructor or a student within a date window, together with the current
  /// date and time.
  /// </summary>
  [HttpPost, Route("joinmeet")]
  public async Task<IHttpActionResult> JoinMeet() {
    try {
      RequestJoinMeet R=await TWebUtil.RequestJson <RequestJoinMeet>(Request); // Student, Instructor
      DateTime Now=DateTime.Now;
      // Seconds since midnight, sent back as "to".
      int CurTime=Now.Hour * 3600 + Now.Minute * 60 + Now.Second;
      int CurDate=TConvert.ToDateInt(Now);
      int FromDate=CurDate;
      int ToDate=CurDate;
      // None covers today through today+90. Each LastN case subtracts N-1, so the window spans N
      // values including today; Last7Days gives CurDate-6 through CurDate. Other types leave both
      // ends at today.
      switch ((OnlineTaskType)(R.Type)){
        case OnlineTaskType.None:
          ToDate=FromDate + 90;
          break;
        case OnlineTaskType.Last7Days:
          FromDate -=  6;
          break;
        case OnlineTaskType.Last15Days:
          FromDate -= 14;
          break;
        case OnlineTaskType.Last30Days:
          FromDate -= 29;
          break;
        case OnlineTaskType.Last60Days:
          FromDate -= 59;
          break;
        case OnlineTaskType.Last90Days:
          FromDate -= 89;
          break;
      }
      MySqlParameter PFrom=TConnection.Parameter("?DateFrom",MySqlDbType.Int32,FromDate);
      MySqlParameter PTo=TConnection.Parameter("?DateTo",MySqlDbType.Int32,ToDate);
      switch ((UserType)R.UserType){
        case UserType.Instructor:
          var Instr=new List <JoinMeetInstRec>();
          MySqlParameter PInst=TConnection.Parameter("?InstId",MySqlDbType.UInt16,R.UserId);
          CacheUIntKey<ClassCacheRec> Cache=Lookup.ClassCache;
          CacheUIntKey<SubjectCacheRec> Stc=Lookup.SubjectCache;
          int[] w1=TLookup.Indexes[(int)(Lookup.Table_MeetSch)];
          int[] w2=TLookup.Indexes[(int)(Lookup.Table_Section)];
          int[] w3=TLookup.Indexes[(int)(Lookup.Table_Test)];
          MySqlDataReader Rec;
          MySqlCommand Cmd;
          // Status 2 meetings in the window for classes taught by the instructor. R.Cond is
          // appended to the text as given.
          PooledReaderCommand XcCmd=new PooledReaderCommand(Conn,out Rec,out Cmd,"select a.Id "
             + " From `lmsmeetsch` a inner join `lmsschannualinst` b on a.ClassId=b.ClassId"
             + " where b.InstId=?InstId and a.Date between ?DateFrom and ?DateTo and a.Status=2"
             + R.Cond,PInst,PFrom,PTo);
          try {
            while (Rec.Read()){
              var MeetId=Rec.GetUInt32(0);
              string[] Rows=TLookup.GetRow(Cmd,Lookup.Table_MeetSch,MeetId);
              // The class id is read from the cached schedule row, using the column map.
              uint ClassId=TConvert.FastUInt(Rows[w1[(int)(Lookup.Field_Class)]]);
              ClassCacheRec SchAnnualInstSch=Cache.GetOrAdd(Cmd,ClassId);
              // Meetings whose class has no cache entry are left out.
              if (SchAnnualInstSch != null) {
                string[] Section=TLookup.GetRow(Cmd,Lookup.Table_Section,SchAnnualInstSch.Section);
                SubjectCacheRec Subj=Stc.GetOrAdd(Cmd,SchAnnualInstSch.Subject);
                uint TestId=TConvert.FastUInt(Rows[w1[(int)(Lookup.Field_Test)]]);
                string[] Test=TLookup.GetRow(Cmd,Lookup.Table_Test,TestId);
                byte MeetType=TConvert.FastByte(Rows[w1[(int)(Lookup.Field_Type)]]);
                byte MeetBase=TConvert.FastByte(Rows[w1[(int)(Lookup.Field_Base)]]);
                string MeetUrl=Rows[w1[(int)(Lookup.Field_Url)]];
                // A type 1 meeting with no Base of its own takes the class's Base plus 100, along
                // with the class URL. Example: class Base 3 gives 103.
                if (MeetType==1 && MeetBase==0){
                   MeetBase=(byte)(SchAnnualInstSch.Base+100);
                   MeetUrl =SchAnnualInstSch.Url;
                }
                Instr.Add(new JoinMeetInstRec() {
                  Id          = MeetId,
                  ClassId     = ClassId,
                  SectionCode = TLookup.GetString(Section,w2,Lookup.Field_Code),
                  SubjCode    = Subj.Code,
                  SubjName    = Subj.Name,
                  Date        = TConvert.FastInt(Rows[w1[(int)(Lookup.Field_Date)]]),
                  Start       = TConvert.FastByte(Rows[w1[(int)(Lookup.Field_Start)]]),
                  End         = TConvert.FastByte(Rows[w1[(int)(Lookup.Field_End)]]),
                  Type        = MeetType,
                  Base        = MeetBase,
                  Url         = MeetUrl,
                  Test        = TestId,
                  TestName    = TLookup.GetString(Test,w3,Lookup.Field_Name),
                  MergeIn     = SchAnnualInstSch.MergeIn,
                });
              }
            }
          }finally {
            if (XcCmd != null)XcCmd.Dispose();
          }
          // "from" carries today's date int and "to" the seconds since midnight. The same pairing
          // is used for students.
          return TWebUtil.OkJson (new
          {
            from   = CurDate,
            to     = CurTime,
            meeting= Instr
          });
        case UserType.Student: {
          // Students go through the same level, course, period and enlistment checks as
          // CheckScores, with the same messages.
          if (R.Level==0 || R.Course==0){ return new InfoResult ("Invalid parameters"); }
          ushort Period;
          byte NotActive;
          Lms.LearnPeriod(Conn,R.Level,R.Course, out Period,out NotActive);
          if (Period==0){ return new InfoResult ("Invalid query for level=5/12 and course=2/4"); }
          if (NotActive==1){ return new InfoResult ("The learning period is not yet open, wait for it or contact your instructor"); }
          Enroll.GetStudClasses(Conn,R.UserId,Period, out string Classes, out string Error);
          if (Error.Length>0){ return new InfoResult (Error); }
          if (Classes.Length==0){ return new InfoResult ("You are not yet enlisted with an active class in this learning period"); }
          var StudList=new List <JoinMeetRec>();
          CacheUIntKey<ClassCacheRec> Cache1=Lookup.ClassCache;
          CacheUIntKey<SubjectCacheRec> Stc1=Lookup.SubjectCache;
          int[] w11=TLookup.Indexes[(int)(Lookup.Table_MeetSch)];
          int[] w22=TLookup.Indexes[(int)(Lookup.Table_Section)];
          int[] w33=TLookup.Indexes[(int)(Lookup.Table_Test)];
          int[] w44=TLookup.Indexes[(int)(Lookup.Table_Inst)];
          MySqlDataReader Q1;
          MySqlCommand Cmd1;
          // Classes is placed in the in (...) clause. The rest of the text comes from a resource
          // string, then R.Cond. Only the from-date parameter is bound.
          PooledReaderCommand XcCmd1=new PooledReaderCommand(Conn,out Q1,out Cmd1,
            "select a.Id " +
            "  From `lmsmeetsch` a inner join `lmsschannualinst` b on  a.ClassId=b.ClassId " +
            " where  b.LearnTermId=?Period" +
            "   and  b.ClassId in (" + Classes + ResourceStrings.LookupString(80746) +
            R.Cond,PFrom);
          try {
            while (Q1.Read()){
              uint MeetId=Q1.GetUInt32(0);
              string[] Rows=TLookup.GetRow(Cmd1,Lookup.Table_MeetSch,MeetId);
              // A meeting with Selected=1 is shown only to members in its cached id list.
              // BinarySearch needs that list in ascending order, and a negative result skips the
              // meeting. TestSelStuds drops this list.
              if (TConvert.FastByte(Rows[w11[(int)(Lookup.Field_Selected)]])==1){
                if (TLookup.ObjectCache.GetOrAdd<List<uint>>(Cmd1,new LookupObject(){Id = MeetId, ObjectIndex = Lookup.Object_MeetSchSel}, delegate (MySqlCommand xc,LookupObject xo) {
                  return TSql.QueryIds(xc,ResourceStrings.LookupString(79926),TConnection.Parameter(ResourceStrings.LookupString(79996),MySqlDbType.UInt32,MeetId));
                } ).BinarySearch(R.UserId)<0){ continue; }
              }
              uint ClassId=TConvert.FastUInt(Rows[w11[(int)(Lookup.Field_Class)]]);
              var SchAnnualInstSch=Cache1.GetOrAdd(Cmd1,ClassId);
              if (SchAnnualInstSch != null) {
                string[] Section=TLookup.GetRow(Cmd1,Lookup.Table_Section,SchAnnualInstSch.Section);
                SubjectCacheRec Subj=Stc1.GetOrAdd(Cmd1,SchAnnualInstSch.Subject);
                uint TestId=TConvert.FastUInt(Rows[w11[(int)(Lookup.Field_Test)]]);
                string[] Test=TLookup.GetRow(Cmd1,Lookup.Table_Test,TestId);
                ushort TeacherId=TConvert.FastUShort(Rows[w11[(int)(Lookup.Field_Inst)]]);
                string[] Teacher=TLookup.GetRow(Cmd1,Lookup.Table_Inst,TeacherId);
                // Students get an empty Url and MergeIn 0. InstName comes from the instructor row
                // named by the meeting.
                StudList.Add(new JoinMeetRec() {
                  Id           = MeetId,
                  ClassId      = ClassId,
                  SectionCode  = TLookup.GetString(Section,w22,Lookup.Field_Code),
                  SubjCode     = Subj.Code,
                  SubjName     = Subj.Name,
                  Date         = TConvert.FastInt(Rows[w11[(int)(Lookup.Field_Date)]]),
                  Start        = TConvert.FastByte(Rows[w11[(int)(Lookup.Field_Start)]]),
                  End          = TConvert.FastByte(Rows[w11[(int)(Lookup.Field_End)]]),
                  Type         = TConvert.FastByte(Rows[w11[(int)(Lookup.Field_Type)]]),
                  Base         = TConvert.FastByte(Rows[w11[(int)(Lookup.Field_Base)]]),
                  Url          = string.Empty,
                  Test         = TestId,
                  TestName     = TLookup.GetString(Test,w33,Lookup.Field_Name),
                  MergeIn      = 0,
                  InstName     = TLookup.GetString(Teacher,w44,Lookup.Field_Name)
                });
              }
            }
          }finally {
            if (XcCmd1 != null)XcCmd1.Dispose();
          }
          return TWebUtil.OkJson (new
          {
            from    = CurDate,
            to      = CurTime,
            meeting = StudList
          });
        }
        // Any other user type returns a null body.
        default:
          return Ok<object>(null);
      }
    } catch (Exception E) {
      return new ErrorResult (E);
    }
  } // JoinMeet

  /// <summary>
  /// Body for SaveMeetSch. ClassAtt keys the attendance row, and Ignore=1 skips the conflict
  /// checks.
  /// </summary>
  public class RequestSaveMeetSch {
    public uint ClassAtt;
    public uint ClassId;
    public ushort SectionId;
    public ushort InstId;
    public int Date;
    public byte Day;
    public byte Status;
    public uint Test;
    public byte Total;
    public byte Start;
    public byte End;
    public byte Ignore;
  }

  /// <summary>
  /// Optionally adds a meeting schedule after checking for conflicts, then writes an attendance
  /// row.
  /// </summary>
  [HttpPost, Route("savemeetsch")]
  public async Task<IHttpActionResult> SaveMeetSch() {
    try {
      RequestSaveMeetSch R=await TWebUtil.RequestJson <RequestSaveMeetSch>(Request);
      MySqlParameter PClass=TConnection.Parameter("?ClassId",MySqlDbType.UInt32,R.ClassId);
      MySqlParameter PStatus=TConnection.Parameter("?Status",MySqlDbType.UByte,R.Status);
      MySqlParameter PTotal=TConnection.Parameter("?Total",MySqlDbType.UByte,R.Total);
      MySqlParameter PDate=TConnection.Parameter("?Date",MySqlDbType.Int32,R.Date);
      // Meeting, Drill, Quiz and Exam count as tests; PreTest, Experiment, Assignment and Project
      // count as assignments. Any other status only writes the attendance row.
      CalendarType Status=(CalendarType)(R.Status);
      bool WithTest=
      Status == CalendarType.Meeting || Status == CalendarType.Drill || Status == CalendarType.Quiz || Status == CalendarType.Exam;
      bool WithAssg=Status == CalendarType.PreTest
      || Status == CalendarType.Experiment || Status == CalendarType.Assignment || Status == CalendarType.Project;
      MySqlCommand Cmd;
      PooledCommand XcCmd=new PooledCommand(Conn,out Cmd);
      try {
        if (WithTest || WithAssg) {
          MySqlParameter PSection=TConnection.Parameter("?SectionId",MySqlDbType.UInt16,R.SectionId);
          MySqlParameter PInst=TConnection.Parameter("?InstId",MySqlDbType.UInt16,R.InstId);
          MySqlParameter PStart=TConnection.Parameter("?StartTime",MySqlDbType.UByte,R.Start);
          MySqlParameter PEnd=TConnection.Parameter("?EndTime",MySqlDbType.UByte,R.End);
          // Conflicts are checked only for test statuses with a start above 0 and Ignore 0.
          if (WithTest && R.Start > 0 && R.Ignore==0) {
            object I=TConnection.NewScalar(Cmd,"select Id from `lmsmeetsch` where SectionId=?SectionId and (Status > 2)",PSection);
            // The section check runs only when that scalar is non-null and converts to false,
            // which for a numeric id means 0.
            if (I != null && System.Convert.ToBoolean(I) == false) {
              // Looks for a section schedule (InstNo=0) at the same date and times. Status 6 also
              // requires the same test.
              uint Id=System.Convert.ToUInt32(TConnection.NewScalar(Cmd,"select Id from `lmsmeetsch` where InstNo=0 and SectionId=?SectionId and Date=?Date and StartTime=?StartTime and EndTime=?EndTime" + (R.Status == 6 ? " and Test=" + R.Test.ToString() : string.Empty) + ResourceStrings.LookupString(80486),PSection,PDate,PStart,PEnd));
              if (Id != 0) {
                string C=TSql.GetCodeFromId(Cmd,ResourceStrings.LookupString(80720),Id); // InstNo=0: by section
                // A conflict comes back as a JSON string with OK status, not as an error, and
                // nothing is inserted.
                return Ok<string>(Jil.JSON.Serialize <string>("Conflict with class schedule #" + Enroll.ClassCode(C) + ", or requires another test quiz"));
              }
            }
            // The same search by instructor (InstNo=1) runs even when the section check was
            // skipped.
            uint Id1=System.Convert.ToUInt32(TConnection.NewScalar(Cmd,"select Id from `lmsmeetsch` where InstNo=1 and  InstId=?InstId and Date=?Date and StartTime=?StartTime and EndTime=?EndTime" + (R.Status == 6 ? " and Test=" + R.Test.ToString() : string.Empty) + ResourceStrings.LookupString(81238),PInst,PDate,PStart,PEnd));
            if (Id1 != 0) {
              string C=TSql.GetCodeFromId(Cmd,ResourceStrings.LookupString(80720),Id1); // InstNo=1: by instructor
              return Ok<string>(Jil.JSON.Serialize <string>("Conflict with class schedule #" + Enroll.ClassCode(C) + ResourceStrings.LookupString(81114)));
            }
          }
          // Add new class schedule
          MySqlParameter PTest=TConnection.Parameter("?Test",MySqlDbType.UInt24,R.Test);
          // The new schedule is always stored with InstNo 0.
          TConnection.NewNonQuery(Cmd,"insert into `lmsmeetsch`" + "  (ClassId, InstId, Date, StartTime, EndTime, InstNo, Status, Test)" + "  values(?ClassId, ?InstId, ?Date, ?StartTime, ?EndTime, 0, ?Status, ?Test)",PClass,PInst,PDate,PStart,PEnd,PStatus,PTest);
        }
        // PClass is reused after the insert, so the attendance row is keyed by ClassAtt.
        PClass.Value=R.ClassAtt;
        // REPLACE INTO overwrites a row with the same key. Day is placed in the text as digits for
        // Start, and Status is stored in Stop.
        TConnection.NewNonQuery(Cmd,"replace into `lmsschatt`(ClassId, `Date`, Start, Stop, Total)" + "  values (?ClassId, ?Date, " + R.Day.ToString() + ", ?Status, ?Total)",PClass,PDate,PStatus,PTotal);
      }finally {
        if (XcCmd != null)XcCmd.Dispose();
      }
      return Ok<object>(null);
    } catch (Exception E) {
      return new ErrorResult (E);
    } 
  } // SaveMeetSch

  /// <summary>
  /// Body for CopyLms. Modules and Tests pick which parts to copy, and Overwrite=1 deletes target
  /// data instead of refusing.
  /// </summary>
  public class RequestCopyLms {
    public ushort SubjectFrom;
    public ushort SubjectTo;
    public uint UserId;
    public byte UserType;
    public byte Modules;
    public byte Tests;
    public byte Overwrite;
  }

  // Lms/CopyLms
  [BasicAuthenticationFilter, HttpPost, Route("copylms")]
  public async Task<IHttpActionResult> CopyLms() {
    try {
      RequestCopyLms R=await TWebUtil.RequestJson <RequestCopyLms>(Request);
      MySqlParameter PSubjectFrom=TConnection.Parameter("?FromSubject",MySqlDbType.UInt16,R.SubjectFrom);
      MySqlParameter PSubjectTo=TConnection.Parameter("?ToSubject",MySqlDbType.UInt16,R.SubjectTo);
      string[] Q=null;
      string[] Q1=null;
      // Reads Q and Q1 when it is invoked, so each section assigns both arrays first. It returns a
      // message for the first table that already has rows for the target subject, or null if none
      // do.
      Func<InfoResult> Cond=delegate() {
        MySqlCommand CmdC;
        using (new PooledCommand(Conn,out CmdC)){
          for (int I=0; I < Q.Length; I++) {
            // The table names come from the fixed arrays above. "limit 1" makes this a plain
            // existence test.
            if (TConnection.NewScalar(CmdC,"select Id From `" + Q[I] + "` where SubId=?ToSubject limit 1",PSubjectTo) != null) {
              return new InfoResult (string.Format("Target subject already has your submitted {0} Forcing deletion/overwrite of existing data",Q1[I]));
            }
          }
        }
        return null;
      };
      // Modules=1: without overwrite, any forum or chat data on the target stops the request. With
      // overwrite, comments and chat logs are removed before the forums they refer to.
      if (R.Modules == 1) {
        MySqlCommand Cmd;
        PooledCommand XcCmd=new PooledCommand(Conn,out Cmd);
        try {
          if (R.Overwrite == 0) {
            Q=new []{
              "LmsForum",
              "LmsChatRoom",
              "LmsChatLog"
            };
            Q1=new []{
              "forum",
              "chat room",
              "chat log"
            };
            InfoResult E=Cond.Invoke();
            if (E != null) {
              return E;
            }
          }else {
            TConnection.NewNonQuery(Cmd,"delete from `lmscomment` where ForumId in (select Id from `lmsforum` where SubjId=?ToSubject)",PSubjectTo);
            TConnection.NewNonQuery(Cmd,"delete from `lmschatlog` where ForumId in (select Id from `lmsforum` where SubjId=?ToSubject)",PSubjectTo);
            TConnection.NewNonQuery(Cmd,"delete from `lmsforum` where SubjId=?ToSubject",PSubjectTo);
          }
          // Video history and comments are removed before the videos, whichever overwrite choice
          // was made.
          TConnection.NewNonQuery(Cmd,"delete from `lmsvideohist` Where VideoId in (select Id from `lmsvideo` where SubjId=?ToSubject)",PSubjectTo,PSubjectFrom);
          TConnection.NewNonQuery(Cmd,"delete from `lmscomment` Where VideoId in (select Id from `lmsvideo` where SubjId=?ToSubject)",PSubjectTo,PSubjectFrom);
          TConnection.NewNonQuery(Cmd,"delete from `lmsvideo` where SubjId=?ToSubject",PSubjectTo,PSubjectFrom);
        }finally {
          if (XcCmd != null)XcCmd.Dispose();
        }
      }
      // Tests=1 follows the same rule, checking the three test tables first.
      if (R.Tests == 1) {
        MySqlCommand Cmd;
        PooledCommand XcCmd=new PooledCommand(Conn,out Cmd);
        try {
          if (R.Overwrite == 0) {
            Q=new []{
              "LmsTestResult",
              "LmsTestDetailAns",
              "LmsTestDetail"
            };
            Q1=new []{
              "test",
              "test items",
              "test question"
            };
            InfoResult E=Cond.Invoke();
            if (E != null) {
              return E;
            }
          }else {
            // Comments, offline tests and answer sheets are removed before the answer results.
            // Answer results are matched through answer sheet ids, since those lead back to the
            // target's tests.
            TConnection.NewNonQuery(Cmd,"delete from `lmscomment` where VideoId in (select Id from `lmstest` where SubId=?ToSubject)",PSubjectTo);
            TConnection.NewNonQuery(Cmd,"delete from `lmstestoffline` where TestId in (select Id from `lmstest` where SubId=?ToSubject)",PSubjectTo);
            TConnection.NewNonQuery(Cmd,"delete from `lmstestans` where TestId in (select Id from `lmstest` where SubId=?ToSubject)",PSubjectTo);
            TConnection.NewNonQuery(Cmd,"delete from `lmsansresult` where TestAnsId in (select Id from `lmstestans` where TestId in (select Id from `lmstest` where SubId=?ToSubject))",PSubjectTo);
          }
          // The copy statements come from resource strings and run under write lock 14. CopyTest
          // takes the same lock number.
          TUtil.LockInt.WriteLock(14, () => {
            TConnection.NewNonQuery(Cmd,ResourceStrings.LookupString(81711));
            TConnection.NewNonQuery(Cmd,ResourceStrings.LookupString(81682),PSubjectTo,PSubjectFrom);
            TConnection.NewNonQuery(Cmd,ResourceStrings.LookupString(81572));
            TConnection.NewNonQuery(Cmd,ResourceStrings.LookupString(81545),PSubjectTo,PSubjectFrom);
            TConnection.NewNonQuery(Cmd,ResourceStrings.LookupString(78291));
            TConnection.NewNonQuery(Cmd,ResourceStrings.LookupString(78136),PSubjectTo,PSubjectFrom);
            TConnection.NewNonQuery(Cmd,ResourceStrings.LookupString(78007),PSubjectTo);
          });
        }finally {
          if (XcCmd != null)XcCmd.Dispose();
        }
      }
      // The copy is logged as a user action with both subject ids written into a resource format
      // string.
      TSql.UserAct(Conn,R.UserId,R.UserType,92,1,0,string.Format(ResourceStrings.LookupString(79058),R.SubjectFrom,R.SubjectTo));
      return Ok <object>(null);
    } catch (Exception E) {
      return new ErrorResult (E);
    }
  } // CopyLms

  /// <summary>
  /// Body for CopyTest: the source test, the target subject and test, and the user who is logged.
  /// </summary>
  public class RequestCopyTest {
    public uint TestFrom;
    public ushort SubjTo;
    public uint TestTo;
    public uint UserId;
    public byte UserType;
  }

  // Lms/CopyTest
  [BasicAuthenticationFilter, HttpPost, Route("copytest")]
  public async Task<IHttpActionResult> CopyTest() {
    try {
      RequestCopyTest R=await TWebUtil.RequestJson <RequestCopyTest>(Request);
      MySqlParameter PSubjectFrom=TConnection.Parameter("?FromTest",MySqlDbType.UInt32,R.TestFrom);
      MySqlParameter PSubjTo=TConnection.Parameter("?SubjTo",MySqlDbType.UInt16,R.SubjTo);
      MySqlParameter PTo=TConnection.Parameter("?ToTest",MySqlDbType.UInt32,R.TestTo);
      StringBuilder Buf=new StringBuilder();
      StringBuilder Buff=new StringBuilder();
      MySqlDataReader Q;
      // Collects the source test's detail ids and nonzero item ids as comma-prefixed lists.
      PooledReader XcQ=new PooledReader(Conn,out Q,"select Id, ItemId from `lmstestdetail` where TestId=?FromTest",PSubjectFrom);
      try {
        while (Q.Read()){
          uint TestId=Q.GetUInt32(0);
          uint TestItemId=Q.GetUInt32(1);
          // Each id is prefixed by a comma, and Remove(0, 1) strips the first one later: ",4,9"
          // becomes "4,9".
          Buf.Append("," + TestId.ToString());
          if (TestItemId != 0) {
            Buff.Append("," + TestItemId.ToString());
          }
        }
      }finally {
        if (XcQ != null)XcQ.Dispose();
      }
      // Runs under the same write lock 14 as CopyLms.
      TUtil.LockInt.WriteLock(14, () => {
        MySqlCommand Cmd;
        using (new PooledCommand(Conn,out Cmd)){
          // Items are copied only if some detail had a nonzero item. Details are copied only if
          // the test had any.
          if (Buff.Length > 0) {
            TConnection.NewNonQuery(Cmd,ResourceStrings.LookupString(79051));
            TConnection.NewNonQuery(Cmd,ResourceStrings.LookupString(78894) + Buff.Remove(0, 1).ToString() + ResourceStrings.LookupString(78922),PSubjTo);
          }
          if (Buf.Length > 0) {
            TConnection.NewNonQuery(Cmd,ResourceStrings.LookupString(78920));
            TConnection.NewNonQuery(Cmd,ResourceStrings.LookupString(79789) + Buf.Remove(0, 1).ToString() + ResourceStrings.LookupString(78922),PSubjTo);
            TConnection.NewNonQuery(Cmd,ResourceStrings.LookupString(79489),PSubjectFrom,PTo);
          }
        }
      }
      );
      // The action log records the target subject and target test.
      TSql.UserAct(Conn,R.UserId,R.UserType,110, 1, 0, string.Format("From {0} to {1}",R.SubjTo, R.TestTo));
      return Ok <object>(null);
    } catch (Exception E) {
      return new ErrorResult (E);
    }
  } // CopyTest

  /// <summary>
  /// Body for LicLms.
  /// </summary>
  public class RequestLicLms {
    public ushort Id;
    public byte   Type;
  }

  // Lms/LicLms
  [HttpPost,Route("liclms")]
  public async Task<IHttpActionResult> LicLms() {
  try {
    // The body is parsed, so a malformed body ends in ErrorResult.
    await TWebUtil.RequestJson <RequestLicLms> (Request);
    string    resultTr;
    // Checks the stored LicLms setup value with TSecurity.LicenseKey against this machine's CPU
    // info. A pass returns 1 and anything else returns 0.
    int Result=TSecurity.LicenseKey(TLookup.GetStringX(Lookup.Table_Setup, Lookup.Field_LicLms, 1), string.Empty, "TESTKEY", TApp.CpuInfo, false, out resultTr) ? 1 : 0;
    return Ok<int>(Result);
  } catch (Exception E){
    return new ErrorResult (E);
  }
  } // LicLms
}
} // ValtaRia.Controllers
