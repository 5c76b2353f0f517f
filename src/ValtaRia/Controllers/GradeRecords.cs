using System;
using System.Collections.Generic;
using MySqlConnector;
using TWebApi;

namespace ValtaRia.Controllers
{
    // Request and record classes, bundles and SQL names that the GradeController pieces use.
    public partial class GradeController
    {
        /// <summary>
        /// Static, so one value is shared by every GradeController instance and every request.
        /// </summary>
        private static string CachedText;

        #region SQL NAMES (GradeController.ClassGrades.cs)

        private const string Table_Class = "Class", Table_ClassGrade = "ClassGrade", Table_Subject = "Subject", Table_Form137 = "Form137",
            Table_Form9 = "Form9", Table_Period = "Period", Table_PreClass = "PreClass";
        /// <summary>
        /// Field_Period, Field_DefaultTerm and Field_Class_Period all hold "Period", so changing
        /// one of them leaves the others naming the old column.
        /// </summary>
        private const string Field_Id = "Id", Field_Level = "Level", Field_Period = "Period", Field_Rank = "Rank", Field_Sequence = "Sequence",
            Field_DefaultTerm = "Period", Field_ActiveTerm = "ActiveTerm", Field_Class_Id = "Class", Field_Class_Period = "Period",
            Field_Class_Subject = "Subject", Field_ClassGrade_Subject = Table_ClassGrade, Field_ClassGrade_Class = "Class", Field_ClassGrade_Sub = "Sub",
            Field_Subject_Id = "Subject", Field_Subject_Sub = "Sub", Field_Form9Id = "Form9", Field_Form137_Class = "Class",
            Field_Form137_Subject = "Subject", Field_Form137_Units = "Units";

        // Permanent record (GradeController.PermanentRecord.cs): @id01 is the student, @id02 the level.
        private const string SqlString_Permanent_Elem = "select kinder_prog_rep,eccd_checklist,kinder_cert,kinder_school,pept_passer,pept_rating,date,others,specify,test_center,remark,adm_to_grade,last_sch_yr from permelem where id=@id01;",
            SqlString_Permanent_Jhs = "select elem_completer,elem_gen_avg,elem_citation,elem_school,pept_passer,pept_rating,als_passer,als_rating,date,others,specify,test_center,remark,adm_to_grade,last_sch_yr from permjhs where id=@id01;",
            SqlString_Permanent_Shs = "select hs_completer,hs_gen_avg,jhs_completer,jhs_gen_avg,grad_date,school,pept_passer,pept_rating,als_passer,als_rating,date,others,specify,test_center,adm_to_grade,last_sch_yr from permshs where id=@id01;",
            SqlString_Permanent1 = "select year,period,section,adviser from enroll where id=@id01 and level=@id02 order by period;",
            SqlString_Permanent2 = "select year,period,section,adviser from enrollredo where id=@id01 and level=@id02 order by period;",
            SqlString_Permanent3 = "select distinct school from gradeimp where id=@id01 and school<>0;";

        #endregion

        #region REQUESTS

        public class RequestGradeEntryMonitor { public ushort Period; public byte Level; public byte Dept; public ushort Inst; public byte TermNo; }
        public class RequestGradeEntryTerms { public ushort Period; public byte Level; }
        public class RequestSavePermEligibility { public string TableName; public uint Sub; public RequestParam[] Pars; }
        public class RequestPermanentRecord { public uint Sub; public byte Level; }
        public class RequestLockClass { public uint ClassId; public byte Lock; public uint UserId; public ushort Period; public string ClassCode; }
        public class RequestGradeReqIn { public uint Id; public byte Status; public ushort UserId; }
        public class RequestGsSysLevel { public byte System; public byte Level; }
        public class RequestCheckPrereq { public uint Sub; public ushort Subject; }
        public class RequestCreditSubject { public uint ControlNo; public uint Subject; public uint Sub; public ushort Credited; public ushort User; }
        public class RequestYearSec { public uint Sub; public byte Level; public ushort Year; public ushort Period; }
        public class RequestLearnProfLevels { public ushort Period; public byte Level; public string Cond; public string GField; }
        public class RetrieveGradesJHS { public uint Sub; public ushort Year; public byte Level; }
        public class RetrieveGradesSHS { public uint Sub; public ushort Year; public byte Core; public byte Level; }
        /// <summary>
        /// Each section id is a ushort, 0 to 65535; an empty array carries no sections.
        /// </summary>
        public class RequestRetrieveClassesRec { public ushort[] Sections; public ushort Inst; public ushort Period; public ushort Subject; public byte Dept; public byte MapehDet; }
        public class RequestClassGrades { public uint classId; public string mergeIn; public int count; public string fields; public uint pClassId; }
        public class RequestPeriodGrades { public ushort Period; public byte Level; public ushort Course; public string Cond; }
        public class RequestInstPeriodGrades { public ushort Period; public ushort Inst; }
        public class RequestClassScores { public uint ClassId; public byte TermNo; }
        public class RequestInsertParentSubject { public ushort Period; public ushort Subject; }
        public class RequestTestItemAnalysis
        {
            public ushort Period; public byte Level; public ushort Inst; public uint Compet; public ushort Subject;
            public uint Test; public uint Sub; public byte Dept; public ushort Section; public byte Year;
        }

        #endregion

        #region RECORDS

        public class PermanentRecElem
        {
            public byte KinderProgRep, EccdCheckList, KinderCert;
            /// <summary>
            /// KinderSchoolId and KinderSchoolAddr are not among the columns
            /// SqlString_Permanent_Elem selects, so their values have to come from another query.
            /// </summary>
            public string KinderSchool, KinderSchoolId, KinderSchoolAddr;
            public byte PeptPasser, PeptRating;
            public int Date;
            public byte Others;
            public string Specify, TestCenter, TestCenterAddr, Remark;
            public byte AdmToGrade;
            public ushort LastSchYr;
        }

        public class PermanentRecJhs
        {
            public byte ElemCompleter, ElemGenAvg;
            public string ElemCitation, ElemSchool, ElemSchoolId, ElemSchoolAddr;
            public byte PeptPasser, PeptRating, AlsPasser, AlsRating;
            public int Date;
            public byte Others;
            public string Specify, TestCenter, TestCenterAddr, Remark;
            public byte AdmToGrade;
            public ushort LastSchYr;
        }

        public class PermanentRecShs
        {
            public byte HsCompleter, HsGenAvg, JhsCompleter, JhsGenAvg;
            public int GradDate;
            public string School, SchoolAddr;
            public byte PeptPasser, PeptRating, AlsPasser, AlsRating;
            public int Date;
            public byte Others;
            public string Specify, TestCenter, TestCenterAddr;
            public byte AdmToGrade;
            public ushort LastSchYr;
        }

        /// <summary>
        /// PeriodYear and PeriodTerm are not among the year, period, section and adviser columns
        /// that Permanent1 and Permanent2 return.
        /// </summary>
        public class PermScholasticRec { public byte Year; public ushort Period; public ushort PeriodYear; public byte PeriodTerm; public string Section; public string Adviser; }

        public class RetrieveClassesRec
        {
            public uint classId;
            public ushort subjectId, sectionId;
            public string classCode, sectionCode, subjectCode, subjectName;
            public ushort units;
            public string mergeIn;
            public byte level;
            public string schedule;
        }

        public class GradeRec
        {
            public uint detId;
            public int date;
            public ushort preGrade;
            public byte preRem;
            public ushort finalPercent, finalGrade;
            public byte finalRemark;
            /// <summary>
            /// grades and remarks are separate arrays, so the type does not tie their lengths
            /// together.
            /// </summary>
            public ushort[] grades;
            public byte[] remarks;
        }

        public class PeriodGradeImp { public uint Sub; public ushort Course, School; public string SubjCode, SubjName; public ushort Grade, Units; public byte Remark, PreRem; }

        public class PeriodGradeRec
        {
            public uint Sub;
            public ushort Course;
            public byte Year;
            /// <summary>
            /// There are four fixed grade and remark pairs; a fifth would need new fields here.
            /// </summary>
            public ushort Subject, Grade1, Grade2, Grade3, Grade4;
            public byte Remark1, Remark2, Remark3, Remark4;
            public ushort Grade, Units;
            public byte Remark, PreRem, Form9Type;
        }

        public class PeriodInstGradeImp
        {
            public uint Sub;
            public ushort Course, Subject;
            public string SubjCode, SubjName;
            public ushort School;
            public string Schedule;
            public byte IsImported;
            public ushort Units;
            public byte Remark, RemarkWhat;
        }

        public class TestItemAnalysisRec { public uint TestItem; public uint TestId; public byte Score; public int Count; }

        #endregion

        #region BUNDLES (serialized in argument order)

        public class TripleResult<T1, T2, T3>
        {
            public T1 Item1; public T2 Item2; public T3 Item3;
            /// <summary>
            /// Declaring this constructor removes the implicit parameterless one, so every instance
            /// is built with all items supplied; the same holds for the other bundle classes.
            /// </summary>
            public TripleResult(T1 item1, T2 item2, T3 item3) { Item1 = item1; Item2 = item2; Item3 = item3; }
        }

        public class GradeEvalBundle<T1, T2, T3, T4>
        {
            public T1 Item1; public T2 Item2; public T3 Item3; public T4 Item4;
            public GradeEvalBundle(T1 item1, T2 item2, T3 item3, T4 item4) { Item1 = item1; Item2 = item2; Item3 = item3; Item4 = item4; }
        }

        public class PermanentRecordBundle<T1, T2, T3, T4, T5>
        {
            public T1 Item1; public T2 Item2; public T3 Item3; public T4 Item4; public T5 Item5;
            public PermanentRecordBundle(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5) { Item1 = item1; Item2 = item2; Item3 = item3; Item4 = item4; Item5 = item5; }
        }

        public class ReportCriteria<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>
        {
            public T1 Item1; public T2 Item2; public T3 Item3; public T4 Item4; public T5 Item5; public T6 Item6;
            public T7 Item7; public T8 Item8; public T9 Item9; public T10 Item10; public T11 Item11; public T12 Item12;
            public ReportCriteria(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7, T8 item8, T9 item9, T10 item10, T11 item11, T12 item12)
            {
                Item1 = item1; Item2 = item2; Item3 = item3; Item4 = item4; Item5 = item5; Item6 = item6;
                Item7 = item7; Item8 = item8; Item9 = item9; Item10 = item10; Item11 = item11; Item12 = item12;
            }
        }

        /// <summary>
        /// Adds no members. The constructor passes all twelve values to the base unchanged, so only
        /// the type name differs from ReportCriteria.
        /// </summary>
        public class ReportCriteriaVariant<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> : ReportCriteria<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>
        {
            public ReportCriteriaVariant(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7, T8 item8, T9 item9, T10 item10, T11 item11, T12 item12)
                : base(item1, item2, item3, item4, item5, item6, item7, item8, item9, item10, item11, item12) { }
        }

        #endregion

        #region PREDICATES AND DELEGATES

        // Entries of one grading option are told apart by their number (Level4).
        private sealed class ActiveEntryFilter
        {
            public CalendarEntry Target;
            /// <summary>
            /// Only Level4 is compared; the SubjectId, Code3, Units2 and Remark5 of Target play no
            /// part. The signature fits Predicate&lt;CalendarEntry&gt;.
            /// </summary>
            public bool MatchesActiveEntry(CalendarEntry entry) => entry.Level4 == Target.Level4;
        }

        private sealed class EntryCodeFilter
        {
            public byte Code4;
            /// <summary>
            /// Makes the same test as ActiveEntryFilter, but against a lone byte rather than a
            /// whole entry.
            /// </summary>
            public bool MatchesCode(CalendarEntry entry) => entry.Level4 == Code4;
        }

        private sealed class CachedDelegates
        {
            /// <summary>
            /// The class keeps no state apart from this field, so one instance serves all callers;
            /// it is created when the type is initialized.
            /// </summary>
            public static readonly CachedDelegates Instance = new CachedDelegates();

            /// <summary>
            /// The cast keeps only the low 16 bits of an integral Id in an unchecked context, so
            /// 70000 becomes 4464 and 65536 becomes 0.
            /// </summary>
            public List<Enroll.CurrDetRec> LoadCurriculumDetails(MySqlCommand cm, LookupObject obj) => Enroll.GetCurrDet(cm, (ushort)obj.Id, CurrDetOrderBy.YearTermNo);

            public int GetStartIndex(GradeStart rec) => rec.Start;
        }

        #endregion
    }
}
