namespace ValtaRia
{
    // SQL text of the enrollment module (Enroll.cs, EnrollClasses.cs, EnrollEvaluation.cs). A bare `?` is a
    // positional parameter (bound in the order the caller passes them), used where the caller names its
    // parameter after a Lookup.Field_ index or a hidden string. Fragments ending in `?Name` feed TString.AddAnd.
    // SUB_TAKEN holds the classes of an enrollment: SUB is the SUB_ENROLL id (as in EnrolledUnitsCache).
    public static partial class Lookup {
        // Enrollment record (SUB_ENROLL e) and its classes (SUB_TAKEN d)
        public static readonly string SQL_EnrollNoEnrolledRegularUpdate = "UPDATE SUB_ENROLL SET REGULAR=? WHERE ID=?";
        /// <summary>
        /// ?EnrollNo is matched against e.SUB, the student column of SUB_ENROLL. Dropped classes
        /// (DROP_DATE not 0) are left out.
        /// </summary>
        public static readonly string SQL_EnrollNoClassIdList = "SELECT d.CLASS FROM SUB_TAKEN d INNER JOIN SUB_ENROLL e ON e.ID=d.SUB WHERE e.SUB=?EnrollNo AND e.PERIOD=?Period AND d.DROP_DATE=0";
        public static readonly string SQL_EnrollNoValidatedCond = "VALIDATED<>0";
        public static readonly string SQL_EnrollNoNotValidatedCond = "VALIDATED=0";
        /// <summary>
        /// Returns NULL for a student with no enrollment rows.
        /// </summary>
        public static readonly string SQL_MaxEnrollCtrlPeriod = "SELECT MAX(PERIOD) FROM SUB_ENROLL WHERE SUB=?";
        /// <summary>
        /// Removes every class of the enrollment, dropped ones included.
        /// </summary>
        public static readonly string SQL_EnrollNoEnrolledClassDelDeletet = "DELETE FROM SUB_TAKEN WHERE SUB=?";
        public static readonly string SQL_EnrollNoEnrolledClassSel = "SELECT d.ID, d.CLASS, c.SCHED, c.ROOM, c.INST FROM SUB_TAKEN d INNER JOIN CLASS c ON c.ID=d.CLASS WHERE d.SUB=?EnrollNo AND d.DROP_DATE=0";
        /// <summary>
        /// With several rows for a student and period, the highest ID wins.
        /// </summary>
        public static readonly string SQL_EnrollNoValidateWindowSel = "SELECT ID, PRE_ENLIST, VALIDATED FROM SUB_ENROLL WHERE SUB=?Sub AND PERIOD=?Period ORDER BY ID DESC LIMIT 1";
        public static readonly string SQL_ClassSubjectByEnrollNoSel = "SELECT c.SUBJECT FROM SUB_TAKEN d INNER JOIN CLASS c ON c.ID=d.CLASS WHERE d.SUB=? AND d.DROP_DATE=0";
        /// <summary>
        /// The first ? is the enrollment id and the second the class id. Units are copied from
        /// CLASS when inserted, and a missing class inserts nothing.
        /// </summary>
        public static readonly string SQL_ClassEnrollClassCtrlNoSchedInInsert = "INSERT INTO SUB_TAKEN (SUB, CLASS, UNITS) SELECT ?, ID, UNITS FROM CLASS WHERE ID=?";
        /// <summary>
        /// Counts current students of the class plus those of classes merged into it. The derived
        /// table lets one positional parameter serve both tests.
        /// </summary>
        public static readonly string SQL_ClassCountCachedClass = "SELECT COUNT(d.ID) FROM SUB_TAKEN d INNER JOIN CLASS c ON c.ID=d.CLASS INNER JOIN (SELECT ? AS ID) p ON c.ID=p.ID OR c.MERGE_IN=p.ID WHERE d.DROP_DATE=0";
        public static readonly string SQL_LearnLoadFinancesDelEnrolled = "DELETE FROM LEARN_LOAD WHERE SUB_ENROLL=?";
        public static readonly string SQL_LearnRequirementsNoClearenceStudSubSel = "SELECT ID FROM LEARN_REQ WHERE SUB=? AND CLEARED=0 LIMIT 1";
        public static readonly string SQL_EnrollCtrlAllSel = "SELECT LEVEL, COURSE, YEAR, `START`, `END`, PERIOD, `TYPE`, DISABLE_STUD FROM ENROLL_CTRL";
        public static readonly string SQL_EnrollMaximumCurrYearTermUnitsSel = "SELECT MAX_UNITS FROM ENROLL_MAX WHERE CURR=?Curr AND YEAR=?Year AND TERM=?Term";

        // Classes (CLASS c) and sections
        public static readonly string SQL_ClassEnrollClassCtrlMergeInUpdate = "UPDATE CLASS SET MERGE_IN=0 WHERE ID=?";
        /// <summary>
        /// Dissolved classes are left out.
        /// </summary>
        public static readonly string SQL_ClassClassSel = "SELECT ID, MERGE_IN FROM CLASS WHERE INST=?Inst AND PERIOD=?Period AND DISSOLVED=0";
        public static readonly string SQL_ClassDelClass = "DELETE FROM CLASS WHERE ID=?Class";
        /// <summary>
        /// IFNULL gives '' when the period and dept have no class yet.
        /// </summary>
        public static readonly string SQL_MaxClassNoPeriodDeptSel = "SELECT IFNULL(MAX(CODE),'') FROM CLASS WHERE PERIOD=? AND DEPT=?";
        /// <summary>
        /// The derived table fixes the positional order: id first, then code.
        /// </summary>
        public static readonly string SQL_ClassUpdateClassName = "UPDATE CLASS c INNER JOIN (SELECT ? AS ID, ? AS CODE) p ON c.ID=p.ID SET c.CODE=p.CODE";
        /// <summary>
        /// Existence checks: any one row is enough.
        /// </summary>
        public static readonly string SQL_LearnSubjectsClassIdSel = "SELECT ID FROM LEARN_SUBJ WHERE CLASS=?Class LIMIT 1";
        public static readonly string SQL_StudSYSubjectClassIdSel = "SELECT ID FROM SUB_TAKEN WHERE CLASS=?Class LIMIT 1";
        /// <summary>
        /// Counts pre-enlisted subjects without a class (CLASS=0) for irregular students
        /// (REGULAR=0).
        /// </summary>
        public static readonly string SQL_SubjectTotalListDeptStdtLec = "SELECT l.SUBJECT, COUNT(l.ID) FROM LEARN_SUBJ l INNER JOIN SUB st ON st.ID=l.SUB WHERE st.DEPT=?Dept AND st.REGULAR=0 AND l.CLASS=0 GROUP BY l.SUBJECT";
        public static readonly string SQL_SectionIdCodeListDeptCmp = "SELECT CODE, ID FROM SECTION WHERE DEPT=?Dept";
        public static readonly string SQL_ClassCodeSectionCoursePeriodDept = "SELECT ID, CODE, SECTION, `MODE` FROM CLASS WHERE PERIOD=?Period AND DEPT=?Dept";
        public static readonly string SQL_SectionCourseSubjectOtherUpdate = "UPDATE SECTION SET CODE=?Scode, NAME=?Subject, LEVEL=?Level, DEPT=?Dept, MAXIMUM=?Max, `MODE`=?Mode, CAMPUS=?Campus WHERE ID=?Section";
        public static readonly string SQL_SectionNewCourseOtherInsert = "INSERT INTO SECTION (CODE, NAME, LEVEL, DEPT, MAXIMUM, `MODE`, CAMPUS) VALUES (?Scode, ?Subject, ?Level, ?Dept, ?Max, ?Mode, ?Campus)";
        public static readonly string SQL_ClassCourseSubjectTotalUpdate = "UPDATE CLASS SET DEPT=?, SUBJECT=?, UNITS=?, TF_UNITS=?, LEC_UNITS=?, LAB_UNITS=?, MINIMUM=?, MAXIMUM=?, `MODE`=? WHERE ID=?";
        public static readonly string SQL_ClassIrregularNewCourseSubjectInsert = "INSERT INTO CLASS (CODE, PERIOD, SECTION, DEPT, SUBJECT, UNITS, TF_UNITS, LEC_UNITS, LAB_UNITS, MINIMUM, MAXIMUM, `MODE`) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
        public static readonly string SQL_DeptParentLevelNoFrom = "SELECT ID, NAME, SCHED FROM DEPT";
        /// <summary>
        /// A named parameter binds both uses of ?Dept.
        /// </summary>
        public static readonly string SQL_DeptParentLevelNoDeptCmp = "(ID=?Dept OR PARENT=?Dept)";
        public static readonly string SQL_DeptParentLevelNoCampusCmp = "CAMPUS=?Campus";
        /// <summary>
        /// Starts with " AND", so it follows an existing condition.
        /// </summary>
        public static readonly string SQL_ClassCodeSectionProfCoursePeriodDept = " AND DEPT=?Dept";
        public static readonly string SQL_ClassCourseCampusCmp = "st.CAMPUS=?Campus";
        /// <summary>
        /// Ends in "WHERE ", so the callers' conditions follow and the GROUP BY piece comes last.
        /// </summary>
        public static readonly string SQL_SubjectTotalsDeptCurrLevelFrom = "SELECT cd.SUBJECT, st.YEAR, MAX(s.DEPT), COUNT(st.ID), MAX(s.UNITS), MAX(s.TF_UNITS), MAX(s.LEC_UNITS), MAX(s.LAB_UNITS), MAX(s.LEVEL), MAX(cu.VALIDATED), cd.TERM, MAX(s.MAXIMUM), MAX(st.DEPT) FROM SUB st INNER JOIN CURR cu ON cu.ID=st.CURR INNER JOIN CURR_DET cd ON cd.CURR=st.CURR AND cd.YEAR=st.YEAR INNER JOIN SUBJECT s ON s.ID=cd.SUBJECT WHERE ";
        public static readonly string SQL_SubjectTotalsDeptDeptCmp = "st.DEPT=?Dept";
        public static readonly string SQL_SubjectTotalsDeptYearCurrLevel = "cd.TERM=?Term";
        /// <summary>
        /// Subjects with DEPT 0 are sorted under the student's dept.
        /// </summary>
        public static readonly string SQL_SubjectTotalsDeptCurrLevelGroup = " GROUP BY cd.SUBJECT, st.YEAR, cd.TERM ORDER BY IF(MAX(s.DEPT)=0, MAX(st.DEPT), MAX(s.DEPT)), cd.SUBJECT, st.YEAR";
        public static readonly string SQL_ClassRegularExistingUpdateCreated = "UPDATE CLASS SET DEPT=?, YEAR_NO=?, TOTAL=?, UNITS=?, TF_UNITS=?, LEC_UNITS=?, LAB_UNITS=?, LEVEL=?, MAXIMUM=? WHERE ID=?";
        public static readonly string SQL_ClassRegularNewCourseSubjectTotalInsert = "INSERT INTO CLASS (CODE, PERIOD, SUBJECT, DEPT, YEAR_NO, TOTAL, UNITS, TF_UNITS, LEC_UNITS, LAB_UNITS, LEVEL, MAXIMUM) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

        // Pre-enlisted subjects (LEARN_SUBJ l) and the class schedule search of RetrieveClassCount
        public static readonly string SQL_ClassSubjectSubCurrCodeSel = "SELECT l.SUBJECT, s.CODE, s.NAME, l.REG_ONLY, l.MAX_UNITS, l.CLASS FROM LEARN_SUBJ l INNER JOIN SUBJECT s ON s.ID=l.SUBJECT WHERE l.PERIOD=? AND l.SUB=? ORDER BY s.CODE";
        public static readonly string SQL_ClassSub4CurrCodeSel = "SELECT s.CODE, s.NAME, l.`DATE`, l.ID, l.SUBJECT, l.CLASS FROM LEARN_SUBJ l INNER JOIN SUBJECT s ON s.ID=l.SUBJECT WHERE l.PERIOD=? AND l.SUB=? ORDER BY s.CODE";
        /// <summary>
        /// The LEFT JOIN keeps classes with no schedule rows, their DAY, START and END being NULL.
        /// </summary>
        public static readonly string SQL_ClassSchedSectionSubjectSel = "SELECT c.ID, c.SUBJECT, c.SECTION, t.`DAY`, t.`START`, t.`END` FROM CLASS c LEFT JOIN SUB_SCHED t ON t.CLASS=c.ID WHERE ";
        public static readonly string SQL_ClassSchedSectionSubjectOrderBy = " ORDER BY c.SECTION, c.SUBJECT, c.ID";
        /// <summary>
        /// These pieces end in "=", so the value is pasted in after them as literal text.
        /// </summary>
        public static readonly string SQL_ClassPeriodCurrYearMajorNoSubjectsCanceledNClassCond = "c.DISSOLVED=0 AND c.PERIOD=";
        /// <summary>
        /// Opens the IN list; the caller adds the ids and the closing parenthesis.
        /// </summary>
        public static readonly string SQL_ClassSubjectIdIn = " AND c.SUBJECT IN (";
        public static readonly string SQL_ClassCampus = "c.CAMPUS=";
        public static readonly string SQL_ClassCourse = "c.COURSE=";
        public static readonly string SQL_ClassCurr = "c.CURR=";
        public static readonly string SQL_ClassYearNo = "c.YEAR_NO=";
        public static readonly string SQL_ClassSectionNo = " AND c.SECTION_NO=";
        public static readonly string SQL_ClassColMajor = "c.MAJOR=";
        public static readonly string SQL_ClassClassSectionSel = "SELECT c.ID FROM CLASS c WHERE ";
        /// <summary>
        /// Course 0 is always in the list; the caller adds the rest and ")".
        /// </summary>
        public static readonly string SQL_ClassValidatedCourseAND = " AND c.COURSE IN (0,";

        // Class lists and master lists
        public static readonly string SQL_ClassClassIdC = "CLASS=?";
        /// <summary>
        /// Opens a quoted list; the caller appends the ids and closes it with "')".
        /// </summary>
        public static readonly string SQL_ClassMergeInIn = "CLASS=d.CLASS AND FIND_IN_SET(d.CLASS,'";
        /// <summary>
        /// Ends in "AND ", so the caller's conditions follow.
        /// </summary>
        public static readonly string SQL_ClassEnrollClassSubSel = "SELECT e.SUB, st.SEX, d.CLASS, e.COURSE, e.CURR, c.SUBJECT, e.VALIDATED, e.CANCELLED FROM SUB_TAKEN d INNER JOIN SUB_ENROLL e ON e.ID=d.SUB INNER JOIN SUB st ON st.ID=e.SUB INNER JOIN CLASS c ON c.ID=d.CLASS WHERE d.DROP_DATE=0 AND ";
        public static readonly string SQL_SubSelect = "SELECT e.SUB";
        /// <summary>
        /// Continues a SELECT begun with SQL_SubSelect plus the caller's columns.
        /// </summary>
        public static readonly string SQL_EnrollNoSubSubClassJoin = ", e.VALIDATED, e.CANCELLED FROM SUB_TAKEN d INNER JOIN SUB_ENROLL e ON e.ID=d.SUB INNER JOIN SUB st ON st.ID=e.SUB WHERE d.DROP_DATE=0 AND ";
        public static readonly string SQL_ClassPeriodCurrYear = "e.PERIOD=?Period";
        public static readonly string SQL_ClassPeriodCurrYearn = "e.PERIOD=?Period";
        public static readonly string SQL_ClassLevelCourseYearNo = "e.LEVEL=?Level";
        public static readonly string SQL_ClassColYear = "e.YEAR=?Year";
        public static readonly string SQL_ClassClassSection = "e.SECTION=?Section";
        public static readonly string SQL_ClassClassSectionNoC = "e.CANCELLED=0";
        public static readonly string SQL_SubjectsClassSelDet = "d.DROP_DATE=0";
        public static readonly string SQL_ClassUniqueSubSection = "SELECT DISTINCT e.SUB, e.COURSE, e.YEAR FROM SUB_ENROLL e INNER JOIN SUB_TAKEN d ON d.SUB=e.ID INNER JOIN CLASS c ON c.ID=d.CLASS WHERE ";
        public static readonly string SQL_EnrollNoMasterlistOldAdd = ",$";
        public static readonly string SQL_EnrollNoMasterlistNewAdd = ",co.CODE,";
        /// <summary>
        /// string.Format fills seven level values. Without classes at those levels, the year falls
        /// back to e.YEAR.
        /// </summary>
        public static readonly string SQL_SubjectYearNoMax = "IFNULL((SELECT MAX(c2.YEAR_NO) FROM SUB_TAKEN d2 INNER JOIN CLASS c2 ON c2.ID=d2.CLASS WHERE d2.SUB=e.ID AND c2.LEVEL IN ({0},{1},{2},{3},{4},{5},{6})),e.YEAR)";
        public static readonly string SQL_EnrollNoMasterlistNewJoin = " LEFT JOIN COURSE co ON co.ID=e.COURSE";
        public static readonly string SQL_EnrollNoSubjectAnd = "c.SUBJECT=?Subject";
        public static readonly string SQL_EnrollNoEnrolledClassSubjectUnitsFrom = "SELECT d.ID, c.UNITS FROM SUB_TAKEN d INNER JOIN SUB_ENROLL e ON e.ID=d.SUB INNER JOIN SUB st ON st.ID=e.SUB INNER JOIN CLASS c ON c.ID=d.CLASS WHERE ";
        public static readonly string SQL_EnrollNoEnrolledClassSubjecUnitstOrderBy = " ORDER BY d.ID";
        public static readonly string SQL_EnrollNoSubjectUnitFields = ",c.UNITS";
        public static readonly string SQL_EnrollNoInitPwd = ",st.INIT_PWD";
        public static readonly string SQL_SubCitizenshipAnd = "st.CITIZENSHIP=";
        public static readonly string SQL_EnrollNoEnrolledClassSubject = "SELECT e.SUB";
        public static readonly string SQL_EnrollNoMasterlistFrom = ",d.ID FROM SUB_TAKEN d INNER JOIN SUB_ENROLL e ON e.ID=d.SUB INNER JOIN SUB st ON st.ID=e.SUB INNER JOIN CLASS c ON c.ID=d.CLASS";
        public static readonly string SQL_ClassSubjectWhere = " WHERE d.DROP_DATE=0 AND ";
        /// <summary>
        /// Positional order: student code first, then the password hash.
        /// </summary>
        public static readonly string SQL_SubUpdatePwd = "UPDATE SUB s INNER JOIN (SELECT ? AS CODE, ? AS PWD) p ON s.CODE=p.CODE SET s.PASSWORDH=p.PWD";

        // Curriculum and evaluation
        public static readonly string SQL_CurrDetSub = "SELECT SUBJECT, YEAR, TERM, UNITS, OPTIONAL FROM CURR_DET WHERE CURR=?";
        public static readonly string SQL_CurrDetSubSel = "SELECT SUBJECT FROM CURR_DET WHERE CURR=?";
        /// <summary>
        /// The year of the earliest period at that level.
        /// </summary>
        public static readonly string SQL_StudSubStudeLevelCurrCountSel = "SELECT YEAR FROM SUB_ENROLL WHERE SUB=? AND LEVEL=? ORDER BY PERIOD LIMIT 1";
        public static readonly string SQL_GradesDetSubjCredit = "SELECT SUBJECT, REMARK FROM GRADES_DET WHERE SUB=?";
        public static readonly string SQL_GradesImpSubjCredit = "SELECT ID, REMARK FROM GRADES_IMP WHERE SUB=?";
        public static readonly string SQL_CreditSubjSubjectSel = "SELECT GRADES_IMP, SUBJECT FROM CREDIT_SUBJ WHERE SUB=?";
        public static readonly string SQL_CreditSubjSubjSubSel = "SELECT SUBJECT, GRADES_IMP FROM CREDIT_SUBJ WHERE SUB=?";
        public static readonly string SQL_PrereqSorted = "SELECT PRE_REQ, `TYPE` FROM PREREQ WHERE SUBJECT=? AND CURR=? ORDER BY `TYPE`, PRE_REQ";
        /// <summary>
        /// Left open after "IN ("; SQL_DetGradesOr closes it.
        /// </summary>
        public static readonly string SQL_StudentCreditedSubject = "SELECT ID FROM GRADES_DET WHERE SUB=? AND SUBJECT=? AND REMARK IN (";
        public static readonly string SQL_DetGradesOr = ") LIMIT 1";
        public static readonly string SQL_StudCreditedSubjectCredited = "SELECT ID FROM CREDIT_SUBJ WHERE SUB=? AND SUBJECT=? LIMIT 1";
        public static readonly string SQL_SubjectEquivSubjectSect = "SELECT EQUIV FROM SUBJECT_EQUIV WHERE SUBJECT=?";
    }
}
