using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using TWebApi;

namespace ValtaRia {
  // Reply bundles of the enrollment and account jobs: their parts travel as Item1..ItemN.
  public class ScheduleListPair<T1, T2> : Tuple<T1, T2> { public ScheduleListPair(T1 a, T2 b) : base(a, b) { } }
  public class EnrollNoCacheBundle<T1, T2, T3, T4> : Tuple<T1, T2, T3, T4> { public EnrollNoCacheBundle(T1 a, T2 b, T3 c, T4 d) : base(a, b, c, d) { } }
  public class EnrolmentRecord<T1, T2, T3, T4, T5> : Tuple<T1, T2, T3, T4, T5> { public EnrolmentRecord(T1 a, T2 b, T3 c, T4 d, T5 e) : base(a, b, c, d, e) { } }
  public class SubNameUnitsBundle<T1, T2, T3, T4, T5, T6> : Tuple<T1, T2, T3, T4, T5, T6> { public SubNameUnitsBundle(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f) : base(a, b, c, d, e, f) { } }
}

namespace ValtaRia.Models {
  /// <summary>
  /// Subjects is typed object because it holds either the enrolled subject list or the id string,
  /// depending on the request's JustIds.
  /// </summary>
  public class EnrolledSubj {
    public uint EnrollNo;
    public byte Validated;
    public object Subjects;
  }
}

namespace ValtaRia.Controllers {
  public partial class EnrollController {
    public class EnrolledSubjRec {
      public ushort Subject;
      public ushort Course;
      public byte Multisect;
      public ushort Period;
      public ushort Section;
      public bool LackReq;
    }

    // Table and column names of PostChangeSubject/PostCancelEnrollment/PostEditValidation (.3): SUB_TAKEN holds the classes
    // of an enrollment (SUB = the enrollment number), as in Lookup.Sql.cs. Field_Subject/Field_FromClass name parameters.
    static class Schedule { public const string Table = "SUB_TAKEN"; }
    static class Class { public const string Field_Class = "CLASS"; }
    static class Subject { public const string Field_Subject = "SUBJECT"; }
    static class Committee { public const string Field_FromClass = "FROM_CLASS"; }
    static class Record { public const string Field_Cancelled = "CANCELLED"; }
    static class PersonDetail { public const string Field_DetailDate = "DETAIL_DATE"; }
    const string Col1Col2 = Enroll.Field_EnrollNo + "=@" + Enroll.Field_EnrollNo;

    public static partial class Enroll2 {
      /// <summary>
      /// This reads setup row 1. Indexes maps each field constant to its position in that row, so
      /// both must come from the same table.
      /// </summary>
      public static AssNotes GetAssNotes(RequestEnrollData2 x) {
        int[] index = TLookup.Indexes[(int)Lookup.Table_Setup];
        string[] setupArr = TLookup.GetRowX(Lookup.Table_Setup, 1);
        return new AssNotes() {
          assTitle = setupArr[index[(int)Lookup.Field_AssTitle]],
          assNote = setupArr[index[(int)Lookup.Field_AssNote]],
          assNoteStud = setupArr[index[(int)Lookup.Field_AssNoteStud]],
          assNoteReg = setupArr[index[(int)Lookup.Field_AssNoteReg]],
          assNoteImp = setupArr[index[(int)Lookup.Field_AssNoteImp]]
        };
      }

      // JustIds 0: the enrolled subjects; else their ids as one string.
      public static Models.EnrolledSubj EnrolledSubj(RequestEnrolledSubj x) {
        // The enrollment number found here keys both subject queries below.
        Enroll.GetEnrollNoEtc(Connection, x.Sub, x.Period, out uint enrollNo, out byte validated);
        return new Models.EnrolledSubj { EnrollNo = enrollNo, Validated = validated,
          Subjects = x.JustIds == 0 ? (object)Enroll.EnrolledSubjects(Connection, enrollNo) : Enroll.GetEnrolledSubjectIds(Connection, enrollNo) };
      }

      /// <summary>
      /// Only Current and Next are passed on, so every other field of the promotion request keeps
      /// its default.
      /// </summary>
      public static void EnlistAll(RequestEnlistAll x) =>
        YearLevelPromotion(new RequestYearLevelPromotion { Current = x.Current, Next = x.Next });
    }
  }
}
