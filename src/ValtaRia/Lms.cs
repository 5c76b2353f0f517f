/*
 * Keeps a class's test-answer rows in MySQL consistent and reads the current learning schedule.
 * Answer rows in main.LmsTestAns are keyed by class, test and test item. One test's answers can be
 * copied onto another, which also updates the matching Correct values in main.LmsTestResult. A
 * test's answer row for a class and subject is looked up, or created under a lock. The period in
 * force for a level and course comes from a cached copy of the LearnSched table. MessagePack
 * records and plain field classes carry the results.
 */
using ValtaRia;
using TWebApi;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Http;
using System.Web;
using MySqlConnector;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Net.Http.Headers;
using System.Management;
using Newtonsoft.Json;
using ExcelDataReader;
using System.Data;
using static ValtaRia.Lookup;
#nullable disable
#pragma warning disable CS8600

namespace ValtaRia {
   [MessagePack.MessagePackObject]
   public class TestDetailRec {
      [MessagePack.Key(0)] public  uint TestItem;
      [MessagePack.Key(1)] public  byte Score;
      [MessagePack.Key(2)] public  byte No;
   }

   public static partial class Lms {
      /// <summary>
      /// Reads the Selected field of row meetSchId as a numeric string and calls TLookup.DeleteRow
      /// only when it differs from selected; an equal value leaves the row alone.
      /// </summary>
      public static void SetMeetSchSelected(uint meetSchId, string selected) {
         if (TLookup.GetNumericString(TLookup.GetRowX(Table_MeetSch, meetSchId), Table_MeetSch, Field_Selected) != selected) {
            TLookup.DeleteRow(Table_MeetSch, meetSchId);
         }
      }

      /// <summary>
      /// Makes the answers of test grOptId match those of test testId for the same class. Items
      /// only in grOptId are deleted, items only in testId are inserted, and shared items get
      /// testId's Correct value. The changed Correct values are then pushed to main.LmsTestResult.
      /// </summary>
      public static void CopyTestAns(TConnection conn, uint classId, uint testId, uint grOptId) {
         var prClass = TConnection.Parameter(@"Class", MySqlDbType.UInt32, classId);
         var prTestId = TConnection.Parameter(@"TestId", MySqlDbType.UInt32, testId);
         var prGrOptId = TConnection.Parameter(@"GrOptId", MySqlDbType.UInt32, grOptId);
         // Maps TestItem to (AnsId, Correct) for grOptId. If an item appears twice, the later row
         // wins. Entries left here after the second pass exist only in grOptId.
         var origItem = new Dictionary<uint, Tuple<uint, byte>>();
         using (var _ = new PooledReader(conn, out var reader, @"select AnsId, TestItem, Correct from main.LmsTestAns where Class=@Class and TestId=@GrOptId",
            prClass, prGrOptId)) {
            while (reader.Read()) {
               origItem[reader.GetUInt32(1)] = new Tuple<uint, byte>(reader.GetUInt32(0), reader.GetByte(2));
            }
         }

         // These parameters are created once, and each command sets their Value before it runs.
         var prAnsId = TConnection.Parameter(@"AnsId", MySqlDbType.UInt32, 0);
         var prTestItem = TConnection.Parameter(@"TestItem", MySqlDbType.UInt32, 0);
         var prCorrect = TConnection.Parameter(@"Correct", MySqlDbType.UByte, 0);
         var newAns = new List<Tuple<uint, ushort>>();
         using (new PooledCommand(conn, out var cm)) {
            using (var _ = new PooledReader(conn, out var reader,
               @"select AnsId, TestItem, Correct from main.LmsTestAns where Class=@Class and TestId=@TestId", prClass, prTestId)) {
               while (reader.Read()) {
                  var ansId = reader.GetUInt32(0);
                  var testItem = reader.GetUInt32(1);
                  var correct = reader.GetUInt16(2);
                  // For example, if item 7 has Correct 1 in grOptId and 2 in testId, grOptId's row
                  // is set to 2 and queued for the result update. The entry is then removed either
                  // way, so it is not deleted later.
                  if (origItem.TryGetValue(testItem, out var origTestItem)) {
                     if (origTestItem.Item2 != correct) {
                        prAnsId.Value = origTestItem.Item1;
                        prCorrect.Value = correct;
                        TConnection.NewNonQuery(cm, @"update main.LmsTestAns set Correct=@Correct where AnsId=@AnsId", prCorrect, prAnsId);
                        newAns.Add(new Tuple<uint, ushort>(origTestItem.Item1, correct));
                     }
                     origItem.Remove(testItem);
                  } else {
                     prTestItem.Value = testItem;
                     prCorrect.Value = correct;
                     // The row goes under grOptId with testId's TestItem and Correct. With insert
                     // ignore, a row that would clash with an existing key is skipped instead of
                     // raising an error.
                     TConnection.NewNonQuery(cm, @"insert ignore into main.LmsTestAns(Class, TestId, TestItem, Correct) values(@Class, @GrOptId, @TestItem, @Correct)",
                        prClass, prGrOptId, prTestItem, prCorrect);
                     newAns.Add(new Tuple<uint, ushort>(ansId, correct));
                  }
               }
            }
            // Runs after the reader is closed and applies each queued (AnsId, Correct) pair to the
            // result rows.
            foreach (var row in newAns) {
               prAnsId.Value = row.Item1;
               prCorrect.Value = row.Item2;
               TConnection.NewNonQuery(cm, @"update main.LmsTestResult set Correct=@Correct where AnsId=@AnsId", prCorrect, prAnsId);
            }
            foreach (var row in origItem) {
               prAnsId.Value = row.Value.Item1;
               TConnection.NewNonQuery(cm, @"delete from main.LmsTestAns where AnsId=@AnsId", prAnsId);
            }
         }
      }

      /// <summary>
      /// Uses the caller's command, so it replaces its text and parameters. Joining with LmsTestAns
      /// can repeat a detail row once per answer row. A row is skipped only when its TestItem
      /// equals the previous row's. Because testItem starts at 0, a first row with TestItem 0 is
      /// also skipped.
      /// </summary>
      public static List<TestDetailRec> GetTestDetail(MySqlCommand cm, uint testId) {
         var result = new List<TestDetailRec>();
         uint testItem = 0;
         cm.CommandText =
            @"select d.TestItem, d.Score, d.No from main.LmsTestDet d join main.LmsTestAns a on a.TestItem=d.TestItem where TestId=@TestId order by No";
         cm.Parameters.Clear();
         cm.Parameters.Add(TConnection.Parameter(@"TestId", MySqlDbType.UInt32, testId));
         using (var reader = cm.ExecuteReader()) {
            while (reader.Read()) {
               var _testItem = reader.GetUInt32(0);
               if (_testItem != testItem) {
                  testItem = _testItem;
                  result.Add(new TestDetailRec {TestItem = _testItem, Score = reader.GetByte(1), No = reader.GetByte(2)});
               }
            }
         }
         return result;
      }


      /// <summary>
      /// One schedule row. Start and End hold dates in the integer form made by TConvert.ToDateInt,
      /// and Course 0 acts as a wildcard in LearnPeriod.
      /// </summary>
      [MessagePack.MessagePackObject]
      public class LearnEnlistBillSchedRec {
         [MessagePack.Key(0)] public byte Level;
         [MessagePack.Key(1)] public ushort Course;
         [MessagePack.Key(2)] public int Start;
         [MessagePack.Key(3)] public int End;
         [MessagePack.Key(4)] public ushort Period;
         [MessagePack.Key(5)] public byte DisableStud;
      }

      /// <summary>
      /// Returns the first cached schedule row that matches the level, has the same course or
      /// Course 0, and has Start ≤ today ≤ End. Rows are ordered by Start descending, then End, so
      /// the window that started most recently wins. A wildcard row can come before a
      /// course-specific one.
      /// </summary>
      public static void LearnPeriod(TConnection conn, byte level, ushort course, out ushort period, out byte disableStud) {
         // The list is loaded once through the object cache under Id 1 and Object_LearnSched.
         // Later calls reuse it rather than querying again.
         var bill = TLookup.ObjectCache.GetOrAddX<List<LearnEnlistBillSchedRec>>(new LookupObject { Id = 1, ObjectIndex = Object_LearnSched},
            (cm, _) => GetLearnEnlistBillSched(cm, @"LearnSched"));
         var now = TConvert.ToDateInt(DateTime.Now);
         foreach (var item in bill) {
            if (item.Level == level) {
               if (item.Course == course || item.Course == 0) {
                  if (item.Start <= now && item.End >= now) {
                     period = item.Period;
                     disableStud = item.DisableStud;
                     return;
                  }
               }
            }
         }
         // No matching row gives period 0 and disableStud 0.
         period = disableStud = 0;
      }

      /// <summary>
      /// tableName is placed directly into the SQL text, so it must name a table in main that has
      /// these six columns.
      /// </summary>
      public static List<LearnEnlistBillSchedRec> GetLearnEnlistBillSched(MySqlCommand cm, string tableName) {
         var result = new List<LearnEnlistBillSchedRec>();
         cm.CommandText = @"select Level, Course, Start, End, Period, DisableStud from main." + tableName + @" order by Start desc, End";
         using (var reader = cm.ExecuteReader()) {
            while (reader.Read()) {
               result.Add(new LearnEnlistBillSchedRec {Level = reader.GetByte(0), Course=reader.GetUInt16(1), Start = reader.GetInt32(2), End = reader.GetInt32(3), Period = reader.GetUInt16(4), DisableStud = reader.GetByte(5)});
            }
         }
         return result;
      }

      /// <summary>
      /// Returns the AnsId for the class, test and subject, inserting a row with today's date and
      /// the given total if none exists.
      /// </summary>
      public static uint NewTestAnsId(TConnection conn, uint classId, uint testId, uint subId, byte total) {
         return TUtil.LockInt.UpgradeableReadLock(12, (TLock _lock) => {
            var prClass = TConnection.Parameter(@"Class", MySqlDbType.UInt32, classId);
            var prTestId = TConnection.Parameter(@"TestId", MySqlDbType.UInt24, testId);
            var prSubjectId = TConnection.Parameter(@"SubjectId", MySqlDbType.UInt32, subId);
            var prTotal = TConnection.Parameter(@"Total", MySqlDbType.UByte, total);
            var prDate = TConnection.Parameter(@"Date", MySqlDbType.Int32, TConvert.ToDateInt(DateTime.Now));
            // The read lock covers this lookup. A result of 0 is treated as no row.
            var ansId = Convert.ToUInt32(conn.ExecScalar(@"select AnsId from main.LmsTestAns where Class=@Class and TestId=@TestId and Subject=@SubjectId",
               prClass, prTestId, prSubjectId));
            if (ansId != 0) {
               return ansId;
            }
            using (_lock.WriteLock()) {
               conn.ExecNonQuery(@"insert into main.LmsTestAns(Date,Class,TestId,Subject,Total) values(@Date,@Class,@TestId,@SubjectId,@Total)",
                  out var lastInsertedId, out var afrows,
                  prClass, prTestId, prSubjectId, prTotal, prDate);
               return (uint)lastInsertedId;
            }
         });
      }
   }
   public class RequestEnrollmentList {
      public ushort Period;
      public byte Level;
      public byte Dept;
      public ushort Course;
      public byte Year;
      public ushort Section;
      public ushort Subject;
      public ushort Citizenship;
      public byte RetrieveUnits;
      public bool ZeroUnit;
      public byte InitPwd;
      public byte ColLRN;
      public string StatusCond;
      public string AddFields;
      public string Join;
      public string OrderBy;
   }
   public class ClassCount {
      public uint Class;
      public uint MergeIn;
      public ushort Section;
      public ushort Subject;
      public ushort Maximum;
      public ushort Count;
      public bool Open;
   }

   public class CountEnrolled {
      public uint Class;
      public ushort Maximum;
      public ushort Count;
   }

   public class SubjectIndex {
      public ushort Subject;
      public int Index;
   }
}
