/*
 * Registers the lookup schema and a set of per-entity caches with TWebApi.TLookup, then fills
 * those caches from MySQL on demand. Readonly statics give numeric identities to cache keys,
 * object kinds, tables and fields. Initialize builds a table-to-fields map and a field-name list
 * from them and hands both to TLookup.Initialize, together with callbacks that route delete and
 * clear requests by cache key. Only after that await completes does it build the eleven local
 * caches, each with a loader that runs parameterised SQL through TConnection; until then those
 * static fields are null. GetRubricCrit and GetRubricLevel assemble rubric criteria with their
 * levels, keeping the level arrays in TLookup.ObjectCache.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValtaRia;
using TWebApi;

namespace ValtaRia
{
    public static partial class Lookup {
        /// <summary>
        /// Keys 0 to 2 belong to the three caches that TLookup manages itself. They are passed to
        /// TLookup.Initialize as its id, code and object cache keys, and no cache built in this
        /// class uses them.
        /// </summary>
        static public readonly CacheKey CacheKey_IdCache = (CacheKey)0;
        static public readonly CacheKey CacheKey_CodeCache = (CacheKey)1;
        static public readonly CacheKey CacheKey_ObjectCache = (CacheKey)2;

        /// <summary>
        /// Keys 3 to 13 identify the caches created at the end of Initialize. Each cache
        /// constructor receives its key cast to int, and the callbacks given to TLookup.Initialize
        /// cast that int back to CacheKey to choose which cache to delete from or clear. A new key
        /// needs its own number, or one branch of those if-chains would match two caches.
        /// </summary>
        static public readonly CacheKey CacheKey_SubCache = (CacheKey)3;
        static public readonly CacheKey CacheKey_SubjectCache = (CacheKey)4;
        static public readonly CacheKey CacheKey_TestItemCache = (CacheKey)5;
        /// <summary>
        /// ClassCache is keyed by class id, while ClassCountCache on the next line is keyed by
        /// subject id, although both loaders query the CLASS table.
        /// </summary>
        static public readonly CacheKey CacheKey_ClassCache = (CacheKey)6;
        static public readonly CacheKey CacheKey_ClassCountCache = (CacheKey)7;
        static public readonly CacheKey CacheKey_EnrollNoCache = (CacheKey)8;
        /// <summary>
        /// PrevBalCache and InstLoadUnitsCache are keyed by a record packed into a ulong. Their
        /// single-entry deletes are therefore handled by the second callback in Initialize rather
        /// than the first.
        /// </summary>
        static public readonly CacheKey CacheKey_PrevBalCache = (CacheKey)9;
        static public readonly CacheKey CacheKey_DiscountCache = (CacheKey)10;
        static public readonly CacheKey CacheKey_EnrolledUnitsCache = (CacheKey)11;
        static public readonly CacheKey CacheKey_InstLoadUnitsCache = (CacheKey)12;
        /// <summary>
        /// GetEnrollNoCache maps a student and period to a SUB_ENROLL id, and EnrollNoCache maps
        /// such an id to its enrolment row, so the two can be used one after the other.
        /// </summary>
        static public readonly CacheKey CacheKey_GetEnrollNoCache = (CacheKey)13;

        /// <summary>
        /// Object indexes share the TableIndex type with the Table_ constants and reuse the same
        /// numbers: Object_TestDet and Table_Setup are both 0. Which list a value means depends on
        /// where it is used, as in the ObjectIndex of the LookupObject key built in GetRubricCrit.
        /// The value -1 lies below every valid index.
        /// </summary>
        static public readonly TableIndex Object_None = (TableIndex)(-1);
        static public readonly TableIndex Object_TestDet = (TableIndex)0;
        static public readonly TableIndex Object_CurrDetYearTermNo = (TableIndex)1;
        static public readonly TableIndex Object_CurrDetYearDESCNo = (TableIndex)2;
        static public readonly TableIndex Object_SubjStud_Subject = (TableIndex)3;
        static public readonly TableIndex Object_SubjStud_Class = (TableIndex)4;
        static public readonly TableIndex Object_EnlistSched = (TableIndex)5;
        static public readonly TableIndex Object_EnrollSched = (TableIndex)6;
        static public readonly TableIndex Object_LearnSched = (TableIndex)7;
        static public readonly TableIndex Object_BillSched = (TableIndex)8;
        static public readonly TableIndex Object_ShowGrades = (TableIndex)9;
        static public readonly TableIndex Object_MeetSchSel = (TableIndex)10;
        static public readonly TableIndex Object_EnrolledClasses = (TableIndex)11;
        static public readonly TableIndex Object_ExamDet = (TableIndex)12;
        static public readonly TableIndex Object_ExamAnsDet = (TableIndex)13;
        static public readonly TableIndex Object_InstEvalSched = (TableIndex)14;
        static public readonly TableIndex Object_MasteryLevel = (TableIndex)15;
        static public readonly TableIndex Object_SubjectChildren = (TableIndex)16;
        static public readonly TableIndex Object_RubricCrit = (TableIndex)17;
        /// <summary>
        /// GetRubricCrit pairs each rubric criterion id with this index to form its key in
        /// TLookup.ObjectCache, so the level arrays are stored under this object kind.
        /// </summary>
        static public readonly TableIndex Object_RubricLevel = (TableIndex)18;
        static public readonly TableIndex Object_AdmReqCrs = (TableIndex)19;
        static public readonly TableIndex Object_AdmReq = (TableIndex)20;
        static public readonly TableIndex Object_GradeConversion = (TableIndex)21;
        static public readonly TableIndex Object_BankExpPay = (TableIndex)22;
        static public readonly TableIndex Object_GrOpt = (TableIndex)23;
        static public readonly TableIndex Object_EntExamSched = (TableIndex)24;
        static public readonly TableIndex Object_AssDown = (TableIndex)25;
        static public readonly TableIndex Object_Ass = (TableIndex)26;
        static public readonly TableIndex Object_NotifySched = (TableIndex)27;
        static public readonly TableIndex Object_SchedWizPeriod = (TableIndex)28;

        /// <summary>
        /// The value -1 lies outside the range 0 to 61 that tableDatas in Initialize covers.
        /// </summary>
        static public readonly TableIndex Table_None = (TableIndex)(-1);
        /// <summary>
        /// Table indexes 0 to 61 appear in tableDatas in exactly this order. Each is paired with a
        /// TableName and the FieldIndexes listed for it, so a new table needs its constant here, an
        /// entry there and a higher Table_EnumCount.
        /// </summary>
        static public readonly TableIndex Table_Setup = (TableIndex)0;
        static public readonly TableIndex Table_Users = (TableIndex)1;
        static public readonly TableIndex Table_UserLevel = (TableIndex)2;
        /// <summary>
        /// The SUB entry in tableDatas has an empty FieldIndexes array. The SUB table's columns are
        /// read by the SubCache loader's own SELECT.
        /// </summary>
        static public readonly TableIndex Table_Sub = (TableIndex)3;
        static public readonly TableIndex Table_Inst = (TableIndex)4;
        static public readonly TableIndex Table_Period = (TableIndex)5;
        static public readonly TableIndex Table_Dept = (TableIndex)6;
        static public readonly TableIndex Table_Course = (TableIndex)7;
        static public readonly TableIndex Table_Curr = (TableIndex)8;
        static public readonly TableIndex Table_Fee = (TableIndex)9;
        static public readonly TableIndex Table_Campus = (TableIndex)10;
        static public readonly TableIndex Table_Section = (TableIndex)11;
        static public readonly TableIndex Table_StudDoc = (TableIndex)12;
        static public readonly TableIndex Table_SubjRes = (TableIndex)13;
        static public readonly TableIndex Table_Test = (TableIndex)14;
        static public readonly TableIndex Table_TestAnsDet = (TableIndex)15;
        static public readonly TableIndex Table_MeetSch = (TableIndex)16;
        static public readonly TableIndex Table_Exam = (TableIndex)17;
        static public readonly TableIndex Table_Compet = (TableIndex)18;
        static public readonly TableIndex Table_Country = (TableIndex)19;
        static public readonly TableIndex Table_Rank = (TableIndex)20;
        static public readonly TableIndex Table_EntExamSched = (TableIndex)21;
        static public readonly TableIndex Table_Form9 = (TableIndex)22;
        static public readonly TableIndex Table_Sched = (TableIndex)23;
        static public readonly TableIndex Table_Room = (TableIndex)24;
        static public readonly TableIndex Table_Fund = (TableIndex)25;
        static public readonly TableIndex Table_Rubric = (TableIndex)26;
        static public readonly TableIndex Table_Disability = (TableIndex)27;
        static public readonly TableIndex Table_Tribe = (TableIndex)28;
        static public readonly TableIndex Table_Street = (TableIndex)29;
        static public readonly TableIndex Table_Places = (TableIndex)30;
        static public readonly TableIndex Table_Bank = (TableIndex)31;
        static public readonly TableIndex Table_DocType = (TableIndex)32;
        static public readonly TableIndex Table_Strand = (TableIndex)33;
        static public readonly TableIndex Table_Particular = (TableIndex)34;
        static public readonly TableIndex Table_Discount = (TableIndex)35;
        static public readonly TableIndex Table_RecRemark = (TableIndex)36;
        static public readonly TableIndex Table_Barangay = (TableIndex)37;
        static public readonly TableIndex Table_Coa = (TableIndex)38;
        static public readonly TableIndex Table_Service = (TableIndex)39;
        static public readonly TableIndex Table_AssDown = (TableIndex)40;
        static public readonly TableIndex Table_School = (TableIndex)41;
        static public readonly TableIndex Table_GrTerm = (TableIndex)42;
        static public readonly TableIndex Table_TestCenter = (TableIndex)43;
        static public readonly TableIndex Table_DeDistrict = (TableIndex)44;
        static public readonly TableIndex Table_DeDivision = (TableIndex)45;
        static public readonly TableIndex Table_DeRegion = (TableIndex)46;
        static public readonly TableIndex Table_Resource = (TableIndex)47;

        /// <summary>
        /// Indexes 48 to 58 are the eleven DbFiles tables. Their TableName in tableDatas is
        /// TApp.Database, a dot and a lower-case table name, such as TApp.Database +
        /// ".users_photo", and each lists only Field_FileName.
        /// </summary>
        static public readonly TableIndex Table_DbFilesSetupPics = (TableIndex)48;
        static public readonly TableIndex Table_DbFilesUsersPhoto = (TableIndex)49;
        static public readonly TableIndex Table_DbFilesSubPhoto = (TableIndex)50;
        static public readonly TableIndex Table_DbFilesInstPhoto = (TableIndex)51;
        static public readonly TableIndex Table_DbFilesAssessSign = (TableIndex)52;
        static public readonly TableIndex Table_DbFilesEdocFiles = (TableIndex)53;
        static public readonly TableIndex Table_DbFilesAnsDoc = (TableIndex)54;
        static public readonly TableIndex Table_DbFilesIdDoc = (TableIndex)55;
        static public readonly TableIndex Table_DbFilesEPayPics = (TableIndex)56;
        static public readonly TableIndex Table_DbFilesResFiles = (TableIndex)57;
        static public readonly TableIndex Table_DbFilesReceiptPics = (TableIndex)58;
        /// <summary>
        /// NUM, SUBJ and SUB_BILL_CONTROL take indexes 59 to 61 after the DbFiles block, and their
        /// TableNames carry no database prefix.
        /// </summary>
        static public readonly TableIndex Table_Num = (TableIndex)59;
        static public readonly TableIndex Table_Subj = (TableIndex)60;
        static public readonly TableIndex Table_SubBillControl = (TableIndex)61;

        /// <summary>
        /// Count of table indexes, 62, which is one past Table_SubBillControl at 61. Raise it
        /// whenever a table index is added.
        /// </summary>
        static public readonly TableIndex Table_EnumCount = (TableIndex)62;
        /// <summary>
        /// Field indexes run without gaps from 0 to 208. Field_EnumCount, 209, is passed to
        /// TLookup.Initialize as the field count.
        /// </summary>
        static public readonly FieldIndex Field_None = (FieldIndex)(-1);
        /// <summary>
        /// Field indexes 0 to 208 appear in the fields array of Initialize in this same order, one
        /// row per index, each with the name handed to TLookup.Initialize.
        /// </summary>
        static public readonly FieldIndex Field_Id = (FieldIndex)0;
        static public readonly FieldIndex Field_Code = (FieldIndex)1;
        static public readonly FieldIndex Field_Name = (FieldIndex)2;
        static public readonly FieldIndex Field_Address = (FieldIndex)3;
        static public readonly FieldIndex Field_TelNo = (FieldIndex)4;
        /// <summary>
        /// Field_Passwordh is listed for both USERS and INST in tableDatas. One field index can
        /// belong to several tables.
        /// </summary>
        static public readonly FieldIndex Field_Passwordh = (FieldIndex)5;
        static public readonly FieldIndex Field_Level = (FieldIndex)6;
        static public readonly FieldIndex Field_Master = (FieldIndex)7;
        static public readonly FieldIndex Field_Menu = (FieldIndex)8;
        static public readonly FieldIndex Field_Priv = (FieldIndex)9;
        static public readonly FieldIndex Field_Photo = (FieldIndex)10;
        /// <summary>
        /// Field_FileName is the only field listed for each of the eleven DbFiles tables.
        /// </summary>
        static public readonly FieldIndex Field_FileName = (FieldIndex)11;
        static public readonly FieldIndex Field_Sex = (FieldIndex)12;
        /// <summary>
        /// Field_Type is shared by several tables in tableDatas, among them FEE, BANK, RUBRIC,
        /// FORM9 and MEET_SCH.
        /// </summary>
        static public readonly FieldIndex Field_Type = (FieldIndex)13;
        static public readonly FieldIndex Field_Url = (FieldIndex)14;
        /// <summary>
        /// In the fields array, this field and Period, Dept, Campus, Course, Curr, Test, Inst,
        /// Sched, Form9, Fund, Coa, DeDistrict, DeDivision, DeRegion, School and Country are each
        /// named with an upper-case string equal to a TableName in tableDatas, such as "SUB". Every
        /// other field is named with nameof, which yields the identifier text itself, for example
        /// "Field_Code".
        /// </summary>
        static public readonly FieldIndex Field_Sub = (FieldIndex)15;
        static public readonly FieldIndex Field_Period = (FieldIndex)16;
        static public readonly FieldIndex Field_SchedStart = (FieldIndex)17;
        static public readonly FieldIndex Field_SchedEnd = (FieldIndex)18;
        static public readonly FieldIndex Field_SchedQtrLong = (FieldIndex)19;
        static public readonly FieldIndex Field_Dept = (FieldIndex)20;
        static public readonly FieldIndex Field_Excel = (FieldIndex)21;
        static public readonly FieldIndex Field_Campus = (FieldIndex)22;
        static public readonly FieldIndex Field_Term = (FieldIndex)23;
        static public readonly FieldIndex Field_NStart = (FieldIndex)24;
        static public readonly FieldIndex Field_CLevel = (FieldIndex)25;
        static public readonly FieldIndex Field_Course = (FieldIndex)26;
        static public readonly FieldIndex Field_Curr = (FieldIndex)27;
        static public readonly FieldIndex Field_Regular = (FieldIndex)28;
        static public readonly FieldIndex Field_MaxUnits = (FieldIndex)29;
        static public readonly FieldIndex Field_TType = (FieldIndex)30;
        static public readonly FieldIndex Field_Count = (FieldIndex)31;
        static public readonly FieldIndex Field_Total = (FieldIndex)32;
        static public readonly FieldIndex Field_IdDoc = (FieldIndex)33;
        static public readonly FieldIndex Field_AnsDoc = (FieldIndex)34;
        static public readonly FieldIndex Field_AssessSign = (FieldIndex)35;
        static public readonly FieldIndex Field_ShortName = (FieldIndex)36;
        static public readonly FieldIndex Field_Class = (FieldIndex)37;
        static public readonly FieldIndex Field_Date = (FieldIndex)38;
        static public readonly FieldIndex Field_Start = (FieldIndex)39;
        static public readonly FieldIndex Field_End = (FieldIndex)40;
        static public readonly FieldIndex Field_Base = (FieldIndex)41;
        static public readonly FieldIndex Field_Test = (FieldIndex)42;
        static public readonly FieldIndex Field_Inst = (FieldIndex)43;
        static public readonly FieldIndex Field_Selected = (FieldIndex)44;
        static public readonly FieldIndex Field_Sched = (FieldIndex)45;
        static public readonly FieldIndex Field_CourseNo = (FieldIndex)46;
        static public readonly FieldIndex Field_Form9 = (FieldIndex)47;
        static public readonly FieldIndex Field_ObsVal = (FieldIndex)48;
        static public readonly FieldIndex Field_PassScore = (FieldIndex)49;
        static public readonly FieldIndex Field_Parent = (FieldIndex)50;
        static public readonly FieldIndex Field_DateAge = (FieldIndex)51;
        static public readonly FieldIndex Field_TypeOrder=(FieldIndex)52;
        static public readonly FieldIndex Field_DayTime = (FieldIndex)53;
        static public readonly FieldIndex Field_CallName = (FieldIndex)54;
        static public readonly FieldIndex Field_Fund = (FieldIndex)55;
        static public readonly FieldIndex Field_AutoValidate = (FieldIndex)56;
        static public readonly FieldIndex Field_Payment = (FieldIndex)57;
        static public readonly FieldIndex Field_PayTo = (FieldIndex)58;
        static public readonly FieldIndex Field_AcctNo = (FieldIndex)59;
        static public readonly FieldIndex Field_Prefix = (FieldIndex)60;
        static public readonly FieldIndex Field_StudRec = (FieldIndex)61;
        static public readonly FieldIndex Field_Number = (FieldIndex)62;
        static public readonly FieldIndex Field_Departmental = (FieldIndex)63;
        static public readonly FieldIndex Field_Detailed = (FieldIndex)64;
        static public readonly FieldIndex Field_Disabled = (FieldIndex)65;
        static public readonly FieldIndex Field_Coa = (FieldIndex)66;
        static public readonly FieldIndex Field_Subsidiary = (FieldIndex)67;
        static public readonly FieldIndex Field_Nationality = (FieldIndex)68;
        static public readonly FieldIndex Field_OrPeriod = (FieldIndex)69;
        static public readonly FieldIndex Field_IgnoreConflict = (FieldIndex)70;
        static public readonly FieldIndex Field_Year = (FieldIndex)71;
        static public readonly FieldIndex Field_SchoolId = (FieldIndex)72;
        static public readonly FieldIndex Field_DeDistrict = (FieldIndex)73;
        static public readonly FieldIndex Field_DeDivision = (FieldIndex)74;
        static public readonly FieldIndex Field_DeRegion = (FieldIndex)75;
        /// <summary>
        /// Every index from 76 to 195 appears in the SETUP entry of tableDatas. That entry also
        /// lists Address, TelNo and PaymentPrefixes, making it by far the longest FieldIndexes
        /// array.
        /// </summary>
        static public readonly FieldIndex Field_Company = (FieldIndex)76;
        static public readonly FieldIndex Field_CompanyHide = (FieldIndex)77;
        static public readonly FieldIndex Field_CompanyStyle = (FieldIndex)78;
        static public readonly FieldIndex Field_Acronym = (FieldIndex)79;
        static public readonly FieldIndex Field_LogoMain = (FieldIndex)80;
        static public readonly FieldIndex Field_LogoWidth = (FieldIndex)81;
        static public readonly FieldIndex Field_LogoHeight = (FieldIndex)82;
        static public readonly FieldIndex Field_MenuColor = (FieldIndex)83;
        static public readonly FieldIndex Field_Region = (FieldIndex)84;
        static public readonly FieldIndex Field_RegionNo = (FieldIndex)85;
        static public readonly FieldIndex Field_Division = (FieldIndex)86;
        static public readonly FieldIndex Field_Govt = (FieldIndex)87;
        static public readonly FieldIndex Field_School = (FieldIndex)88;
        static public readonly FieldIndex Field_AssLatest = (FieldIndex)89;
        static public readonly FieldIndex Field_AssSubjLevel = (FieldIndex)90;
        static public readonly FieldIndex Field_AssSubjDept = (FieldIndex)91;
        static public readonly FieldIndex Field_AssTotMisc = (FieldIndex)92;
        static public readonly FieldIndex Field_AssTotLab = (FieldIndex)93;
        static public readonly FieldIndex Field_AssTotOther = (FieldIndex)94;
        static public readonly FieldIndex Field_AssTotSupp = (FieldIndex)95;
        static public readonly FieldIndex Field_AssTotDisc = (FieldIndex)96;
        static public readonly FieldIndex Field_AssParentFee = (FieldIndex)97;
        static public readonly FieldIndex Field_AssPrevBal = (FieldIndex)98;
        static public readonly FieldIndex Field_AssRoundTenth = (FieldIndex)99;
        static public readonly FieldIndex Field_AssDownFirstPay = (FieldIndex)100;
        static public readonly FieldIndex Field_AssApproved = (FieldIndex)101;
        static public readonly FieldIndex Field_AssStudSign = (FieldIndex)102;
        static public readonly FieldIndex Field_AssStudNote = (FieldIndex)103;
        static public readonly FieldIndex Field_AssStmtAcct = (FieldIndex)104;
        static public readonly FieldIndex Field_AssShowTfAmt = (FieldIndex)105;
        static public readonly FieldIndex Field_AssShowDue = (FieldIndex)106;
        static public readonly FieldIndex Field_AssLongSize = (FieldIndex)107;
        static public readonly FieldIndex Field_StudHideAssess = (FieldIndex)108;
        static public readonly FieldIndex Field_StudHideStmtAcct = (FieldIndex)109;
        static public readonly FieldIndex Field_AssNote = (FieldIndex)110;
        static public readonly FieldIndex Field_AssTitle = (FieldIndex)111;
        static public readonly FieldIndex Field_AssDownPlan = (FieldIndex)112;
        static public readonly FieldIndex Field_CoeHeight = (FieldIndex)113;
        static public readonly FieldIndex Field_CoeTopMargin = (FieldIndex)114;
        static public readonly FieldIndex Field_CorTopMargin = (FieldIndex)115;
        static public readonly FieldIndex Field_CorShowLogo = (FieldIndex)116;
        static public readonly FieldIndex Field_ExpPayRec = (FieldIndex)117;
        static public readonly FieldIndex Field_GCashRec = (FieldIndex)118;
        static public readonly FieldIndex Field_IncExpire = (FieldIndex)119;
        static public readonly FieldIndex Field_CheckPrereq = (FieldIndex)120;
        static public readonly FieldIndex Field_CheckCurr = (FieldIndex)121;
        static public readonly FieldIndex Field_ZeroFailUnit = (FieldIndex)122;
        static public readonly FieldIndex Field_DecUnit = (FieldIndex)123;
        static public readonly FieldIndex Field_LicLms = (FieldIndex)124;
        static public readonly FieldIndex Field_EnrollMinBal = (FieldIndex)125;
        static public readonly FieldIndex Field_EnrollChangeYear = (FieldIndex)126;
        static public readonly FieldIndex Field_EnrollBlockFailed = (FieldIndex)127;
        static public readonly FieldIndex Field_Year1Auto = (FieldIndex)128;
        static public readonly FieldIndex Field_Year0Auto = (FieldIndex)129;
        static public readonly FieldIndex Field_AddDropValidatedOnly = (FieldIndex)130;
        static public readonly FieldIndex Field_MajorMinor = (FieldIndex)131;
        static public readonly FieldIndex Field_DpEnable = (FieldIndex)132;
        static public readonly FieldIndex Field_DpMerchantId = (FieldIndex)133;
        static public readonly FieldIndex Field_DpPassword = (FieldIndex)134;
        static public readonly FieldIndex Field_DpSubDomain = (FieldIndex)135;
        static public readonly FieldIndex Field_DpFeeComp = (FieldIndex)136;
        static public readonly FieldIndex Field_DpFeeDstc = (FieldIndex)137;
        static public readonly FieldIndex Field_LogoAssess = (FieldIndex)138;
        static public readonly FieldIndex Field_LogoLeft = (FieldIndex)139;
        static public readonly FieldIndex Field_LogoRight = (FieldIndex)140;
        static public readonly FieldIndex Field_LogoGradeRep = (FieldIndex)141;
        static public readonly FieldIndex Field_UnifastSign1 = (FieldIndex)142;
        static public readonly FieldIndex Field_UnifastSign2 = (FieldIndex)143;
        static public readonly FieldIndex Field_UnifastCertFile = (FieldIndex)144;
        static public readonly FieldIndex Field_EditParentContact = (FieldIndex)145;
        static public readonly FieldIndex Field_AssNoteStud = (FieldIndex)146;
        static public readonly FieldIndex Field_AssNoteReg = (FieldIndex)147;
        static public readonly FieldIndex Field_AssNoteImp = (FieldIndex)148;
        static public readonly FieldIndex Field_AllowEnroll = (FieldIndex)149;
        static public readonly FieldIndex Field_NoEvalNoEnroll = (FieldIndex)150;
        static public readonly FieldIndex Field_DisableAdmission = (FieldIndex)151;
        static public readonly FieldIndex Field_MultiCampus = (FieldIndex)152;
        static public readonly FieldIndex Field_MainCampus = (FieldIndex)153;
        static public readonly FieldIndex Field_CreateRegularClasses = (FieldIndex)154;
        static public readonly FieldIndex Field_DisableEnrollAuto = (FieldIndex)155;
        static public readonly FieldIndex Field_AutoRegular = (FieldIndex)156;
        static public readonly FieldIndex Field_NoRoundGrade = (FieldIndex)157;
        static public readonly FieldIndex Field_NoMissGrade = (FieldIndex)158;
        static public readonly FieldIndex Field_DisableAssPdfStud = (FieldIndex)159;
        static public readonly FieldIndex Field_DisableAssCertStud = (FieldIndex)160;
        static public readonly FieldIndex Field_AdmDisNursery = (FieldIndex)161;
        static public readonly FieldIndex Field_AdmDisCollege = (FieldIndex)162;
        static public readonly FieldIndex Field_AdmDisPostBac = (FieldIndex)163;
        static public readonly FieldIndex Field_AdmDisMasteral = (FieldIndex)164;
        static public readonly FieldIndex Field_AdmDisDoctoral = (FieldIndex)165;
        static public readonly FieldIndex Field_AdmDisLaw = (FieldIndex)166;
        static public readonly FieldIndex Field_AdmDisTechVoc = (FieldIndex)167;
        static public readonly FieldIndex Field_AdmDis2ndCrs = (FieldIndex)168;
        static public readonly FieldIndex Field_AdmDis3rdCrs = (FieldIndex)169;
        static public readonly FieldIndex Field_AdmDisPermit = (FieldIndex)170;
        static public readonly FieldIndex Field_AdmFaceToFace = (FieldIndex)171;
        static public readonly FieldIndex Field_AdmMunicipality = (FieldIndex)172;
        static public readonly FieldIndex Field_Country = (FieldIndex)173;
        static public readonly FieldIndex Field_SchedOnlyAssInst = (FieldIndex)174;
        static public readonly FieldIndex Field_JevSumDept = (FieldIndex)175;
        static public readonly FieldIndex Field_OrAutoNo = (FieldIndex)176;
        static public readonly FieldIndex Field_RegOffice = (FieldIndex)177;
        static public readonly FieldIndex Field_RegName = (FieldIndex)178;
        static public readonly FieldIndex Field_RegPosition = (FieldIndex)179;
        static public readonly FieldIndex Field_RegSignature = (FieldIndex)180;
        static public readonly FieldIndex Field_RegLgu = (FieldIndex)181;
        static public readonly FieldIndex Field_RegAddr = (FieldIndex)182;
        static public readonly FieldIndex Field_RegPhone = (FieldIndex)183;
        static public readonly FieldIndex Field_RegWeb = (FieldIndex)184;
        static public readonly FieldIndex Field_Autonomy = (FieldIndex)185;
        static public readonly FieldIndex Field_AutonomyRes = (FieldIndex)186;
        static public readonly FieldIndex Field_GradeCodes = (FieldIndex)187;
        static public readonly FieldIndex Field_GradeCodeUnit = (FieldIndex)188;
        static public readonly FieldIndex Field_TorLastLine = (FieldIndex)189;
        static public readonly FieldIndex Field_LetterVersion = (FieldIndex)190;
        static public readonly FieldIndex Field_EnrollHideNoSched = (FieldIndex)191;
        static public readonly FieldIndex Field_EnableEnrollData = (FieldIndex)192;
        static public readonly FieldIndex Field_AssessLock = (FieldIndex)193;
        static public readonly FieldIndex Field_PayFailedSubj = (FieldIndex)194;
        static public readonly FieldIndex Field_IdleTimeout = (FieldIndex)195;
        /// <summary>
        /// Indexes 196 to 208 follow the SETUP block but mostly belong to other tables. Batch goes
        /// to SECTION, Overlap1, Overlap2, StartDate and EndDate to PERIOD, DescA to NUM, SubCode
        /// through ContactNo to SUBJ, and RegularPeriod to SUB_BILL_CONTROL. Only PaymentPrefixes
        /// goes to SETUP.
        /// </summary>
        static public readonly FieldIndex Field_Batch = (FieldIndex)196;
        static public readonly FieldIndex Field_Overlap1 = (FieldIndex)197;
        static public readonly FieldIndex Field_Overlap2 = (FieldIndex)198;
        static public readonly FieldIndex Field_DescA = (FieldIndex)199;
        static public readonly FieldIndex Field_SubCode = (FieldIndex)200;
        static public readonly FieldIndex Field_SubName = (FieldIndex)201;
        static public readonly FieldIndex Field_Abbrev = (FieldIndex)202;
        static public readonly FieldIndex Field_ContactStreet = (FieldIndex)203;
        static public readonly FieldIndex Field_ContactNo = (FieldIndex)204;
        static public readonly FieldIndex Field_RegularPeriod = (FieldIndex)205;
        static public readonly FieldIndex Field_StartDate = (FieldIndex)206;
        static public readonly FieldIndex Field_EndDate = (FieldIndex)207;
        static public readonly FieldIndex Field_PaymentPrefixes = (FieldIndex)208;
        /// <summary>
        /// A new field needs three things: its constant, a row in the fields array of Initialize,
        /// and this count raised by one. Add it to a table's FieldIndexes as well if it is stored
        /// there.
        /// </summary>
        static public readonly FieldIndex Field_EnumCount = (FieldIndex)209;

        /// <summary>
        /// The caches below are reference-typed statics, so they stay null until Initialize assigns
        /// them after TLookup.Initialize returns. This one holds a SubCacheRec per SUB row id.
        /// </summary>
        static public TWebApi.CacheUIntKey<SubCacheRec> SubCache;
        static public TWebApi.CacheUIntKey<SubjectCacheRec> SubjectCache;
        static public TWebApi.CacheUIntKey<TestItemCacheRec> TestItemCache;
        static public TWebApi.CacheUIntKey<ClassCacheRec> ClassCache;
        /// <summary>
        /// ClassCountCache is keyed by subject id, not class id, because its loader counts the
        /// classes of a subject. Its values are bare ushort counts rather than records.
        /// </summary>
        static public TWebApi.CacheUIntKey<ushort> ClassCountCache;
        /// <summary>
        /// EnrollNoCache is keyed by a SUB_ENROLL row id and holds that enrolment's attributes.
        /// </summary>
        static public TWebApi.CacheUIntKey<EnrollNoCacheRec> EnrollNoCache;
        /// <summary>
        /// PrevBalCache is keyed by a SubStartRec folded into a ulong by the key function in
        /// Initialize. Its value is the decimal sum of receivable amounts dated before Start.
        /// </summary>
        static public TWebApi.CacheObjectULongKey<SubStartRec, decimal> PrevBalCache;
        static public TWebApi.CacheUIntKey<DiscountRec> DiscountCache;
        /// <summary>
        /// EnrolledUnitsCache is keyed by a SUB id and holds that student's summed units as a
        /// ushort.
        /// </summary>
        static public TWebApi.CacheUIntKey<ushort> EnrolledUnitsCache;
        /// <summary>
        /// InstLoadUnitsCache is keyed by an instructor and period packed into a ulong, and holds
        /// the summed load units as a ushort.
        /// </summary>
        static public TWebApi.CacheObjectULongKey<InstPeriodRec, ushort> InstLoadUnitsCache;
        /// <summary>
        /// GetEnrollNoCache is keyed by a student and period packed into a ulong. Its value is a
        /// SUB_ENROLL id, the same kind of key EnrollNoCache takes.
        /// </summary>
        static public TWebApi.CacheObjectULongKey<SubPeriodRec, uint> GetEnrollNoCache;

        /// <summary>
        /// Builds the two schema arrays, registers them and four callbacks with TLookup, and only
        /// then creates the eleven local caches. tableDatas pairs each table index with its name
        /// and fields. fields pairs every field index with a name, mostly the constant's own
        /// identifier. Because the static cache fields are assigned after the awaited registration,
        /// any code that reads them has to run once this task has finished.
        /// </summary>
        public static async Task Initialize(byte branchId, string cacheUrl) {
            (TableIndex, TableData)[] tableDatas = {
				(Table_Setup, new TableData { TableName = "SETUP", FieldIndexes = new FieldIndex[] { Field_Company, Field_CompanyHide, Field_CompanyStyle, Field_Acronym, Field_LogoMain, Field_LogoWidth, Field_LogoHeight, Field_MenuColor, Field_Address, Field_TelNo, Field_Region, Field_RegionNo, Field_Division, Field_Govt, Field_School, Field_AssLatest, Field_AssSubjLevel, Field_AssSubjDept, Field_AssTotMisc, Field_AssTotLab, Field_AssTotOther, Field_AssTotSupp, Field_AssTotDisc, Field_AssParentFee, Field_AssPrevBal, Field_AssRoundTenth, Field_AssDownFirstPay, Field_AssApproved, Field_AssStudSign, Field_AssStudNote, Field_AssStmtAcct, Field_AssShowTfAmt, Field_AssShowDue, Field_AssLongSize, Field_StudHideAssess, Field_StudHideStmtAcct, Field_AssNote, Field_AssTitle, Field_AssDownPlan, Field_ExpPayRec, Field_GCashRec, Field_IncExpire, Field_CheckPrereq, Field_CheckCurr, Field_ZeroFailUnit, Field_DecUnit, Field_LicLms, Field_EnrollMinBal, Field_EnrollChangeYear, Field_EnrollBlockFailed, Field_Year1Auto, Field_Year0Auto, Field_AddDropValidatedOnly, Field_MajorMinor, Field_DpEnable, Field_DpMerchantId, Field_DpPassword, Field_DpSubDomain, Field_DpFeeComp, Field_DpFeeDstc, Field_LogoAssess, Field_LogoLeft, Field_LogoRight, Field_LogoGradeRep, Field_UnifastSign1, Field_UnifastSign2, Field_UnifastCertFile, Field_EditParentContact, Field_AssNoteStud, Field_AssNoteReg, Field_AssNoteImp, Field_AllowEnroll, Field_NoEvalNoEnroll, Field_DisableAdmission, Field_MultiCampus, Field_MainCampus, Field_CreateRegularClasses, Field_DisableEnrollAuto, Field_AutoRegular, Field_NoRoundGrade, Field_NoMissGrade, Field_CoeHeight, Field_CoeTopMargin, Field_CorTopMargin, Field_CorShowLogo, Field_DisableAssPdfStud, Field_DisableAssCertStud, Field_AdmDisNursery, Field_AdmDisCollege, Field_AdmDisPostBac, Field_AdmDisMasteral, Field_AdmDisDoctoral, Field_AdmDisLaw, Field_AdmDisTechVoc, Field_AdmDis2ndCrs, Field_AdmDis3rdCrs, Field_AdmDisPermit, Field_AdmFaceToFace, Field_AdmMunicipality, Field_Country, Field_SchedOnlyAssInst, Field_JevSumDept, Field_OrAutoNo, Field_RegOffice, Field_RegName, Field_RegPosition, Field_RegSignature, Field_RegLgu, Field_RegAddr, Field_RegPhone, Field_RegWeb, Field_Autonomy, Field_AutonomyRes, Field_GradeCodes, Field_GradeCodeUnit, Field_TorLastLine, Field_LetterVersion, Field_EnrollHideNoSched, Field_EnableEnrollData, Field_AssessLock, Field_PayFailedSubj, Field_IdleTimeout, Field_PaymentPrefixes } }),
				(Table_Users, new TableData { TableName = "USERS", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name, Field_Photo, Field_Period, Field_SchedStart, Field_SchedEnd, Field_SchedQtrLong, Field_Master, Field_Dept, Field_Excel, Field_Campus, Field_Level, Field_Passwordh } }),
				(Table_UserLevel, new TableData { TableName = "USERLEVEL", FieldIndexes = new FieldIndex[] { Field_Menu, Field_Priv } }),
				(Table_Sub, new TableData { TableName = "SUB", FieldIndexes = new FieldIndex[] { } }),
				(Table_Inst, new TableData { TableName = "INST", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name, Field_CallName, Field_Photo, Field_Dept, Field_Campus, Field_Period, Field_Passwordh, Field_MaxUnits, Field_IgnoreConflict, Field_Disabled } }),
				(Table_Period, new TableData { TableName = "PERIOD", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name, Field_Year, Field_Term, Field_NStart, Field_ObsVal, Field_DateAge, Field_Overlap1, Field_Overlap2, Field_StartDate, Field_EndDate } }),
				(Table_Dept, new TableData { TableName = "DEPT", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name, Field_Sched, Field_Parent, Field_OrPeriod } }),
				(Table_Course, new TableData { TableName = "COURSE", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name, Field_CLevel, Field_Dept, Field_MaxUnits, Field_PassScore, Field_AutoValidate } }),
				(Table_Curr, new TableData { TableName = "CURR", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name } }),
				(Table_Fee, new TableData { TableName = "FEE", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name, Field_ShortName, Field_Type, Field_TypeOrder, Field_StudRec, Field_Coa, Field_Fund, Field_Parent, Field_Departmental, Field_Detailed } }),
				(Table_Campus, new TableData { TableName = "CAMPUS", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name, Field_ShortName, Field_Address, Field_TelNo, Field_AssessSign } }),
				(Table_Section, new TableData { TableName = "SECTION", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name, Field_Course, Field_Batch } }),
				(Table_StudDoc, new TableData { TableName = "STUD_DOC", FieldIndexes = new FieldIndex[] { Field_IdDoc } }),
				(Table_SubjRes, new TableData { TableName = "SUBJ_RES", FieldIndexes = new FieldIndex[] { Field_Name, Field_Url, Field_Type } }),
				(Table_Test, new TableData { TableName = "TEST", FieldIndexes = new FieldIndex[] { Field_Name, Field_TType, Field_Count, Field_Total } }),
				(Table_TestAnsDet, new TableData { TableName = "TEST_ANS_DET", FieldIndexes = new FieldIndex[] { Field_AnsDoc } }),
				(Table_MeetSch, new TableData { TableName = "MEET_SCH", FieldIndexes = new FieldIndex[] { Field_Class, Field_Date, Field_Start, Field_End, Field_Type, Field_Base, Field_Url, Field_Test, Field_Inst, Field_Selected } }),
				(Table_Exam, new TableData { TableName = "EXAM", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name } }),
				(Table_Compet, new TableData { TableName = "COMPET", FieldIndexes = new FieldIndex[] { Field_Code } }),
				(Table_Country, new TableData { TableName = "COUNTRY", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name, Field_Nationality } }),
				(Table_Rank, new TableData { TableName = "RANK", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name } }),
				(Table_EntExamSched, new TableData { TableName = "ENT_EXAM_SCHED", FieldIndexes = new FieldIndex[] { Field_PassScore } }),
				(Table_Form9, new TableData { TableName = "FORM9", FieldIndexes = new FieldIndex[] { Field_Type } }),
				(Table_Sched, new TableData { TableName = "SCHED", FieldIndexes = new FieldIndex[] { Field_Name, Field_DayTime } }),
				(Table_Room, new TableData { TableName = "ROOM", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name } }),
				(Table_Fund, new TableData { TableName = "FUND", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name } }),
				(Table_Rubric, new TableData { TableName = "RUBRIC", FieldIndexes = new FieldIndex[] { Field_Name, Field_Type } }),
				(Table_Disability, new TableData { TableName = "DISABILITY", FieldIndexes = new FieldIndex[] { Field_Name } }),
				(Table_Tribe, new TableData { TableName = "TRIBE", FieldIndexes = new FieldIndex[] { Field_Name } }),
				(Table_Street, new TableData { TableName = "STREET", FieldIndexes = new FieldIndex[] { Field_Name } }),
				(Table_Places, new TableData { TableName = "PLACES", FieldIndexes = new FieldIndex[] { Field_Name } }),
				(Table_Bank, new TableData { TableName = "BANK", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name, Field_Type, Field_Payment, Field_PayTo, Field_Prefix, Field_AcctNo, Field_Coa } }),
				(Table_DocType, new TableData { TableName = "DOC_TYPE", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name } }),
				(Table_Strand, new TableData { TableName = "STRAND", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name } }),
				(Table_Particular, new TableData { TableName = "PARTICULAR", FieldIndexes = new FieldIndex[] { Field_Name } }),
				(Table_Discount, new TableData { TableName = "DISCOUNT", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name } }),
				(Table_RecRemark, new TableData { TableName = "REC_REMARK", FieldIndexes = new FieldIndex[] { Field_Name } }),
				(Table_Barangay, new TableData { TableName = "BARANGAY", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name } }),
				(Table_Coa, new TableData { TableName = "COA", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name, Field_Subsidiary, Field_Number } }),
				(Table_Service, new TableData { TableName = "SERVICE", FieldIndexes = new FieldIndex[] { Field_Code, Field_Name } }),
				(Table_AssDown, new TableData { TableName = "ASS_DOWN", FieldIndexes = new FieldIndex[] { Field_Code } }),
				(Table_School, new TableData { TableName = "SCHOOL", FieldIndexes = new FieldIndex[] { Field_Name, Field_Address, Field_SchoolId, Field_DeDistrict, Field_DeDivision, Field_DeRegion } }),
				(Table_GrTerm, new TableData { TableName = "GR_TERM", FieldIndexes = new FieldIndex[] { Field_Name } }),
				(Table_TestCenter, new TableData { TableName = "TEST_CENTER", FieldIndexes = new FieldIndex[] { Field_Name, Field_Address } }),
				(Table_DeDistrict, new TableData { TableName = "DE_DISTRICT", FieldIndexes = new FieldIndex[] { Field_Name } }),
				(Table_DeDivision, new TableData { TableName = "DE_DIVISION", FieldIndexes = new FieldIndex[] { Field_Name } }),
				(Table_DeRegion, new TableData { TableName = "DE_REGION", FieldIndexes = new FieldIndex[] { Field_Name } }),
				(Table_Resource, new TableData { TableName = "RESOURCE", FieldIndexes = new FieldIndex[] { Field_Name, Field_Url, Field_Type } }),

				(Table_DbFilesSetupPics, new TableData { TableName = TApp.Database+".setup_pics", FieldIndexes = new FieldIndex[] { Field_FileName } }),
				(Table_DbFilesUsersPhoto, new TableData { TableName = TApp.Database+".users_photo", FieldIndexes = new FieldIndex[] { Field_FileName } }),
				(Table_DbFilesSubPhoto, new TableData { TableName = TApp.Database+".sub_photo", FieldIndexes = new FieldIndex[] { Field_FileName } }),
				(Table_DbFilesInstPhoto, new TableData { TableName = TApp.Database+".inst_photo", FieldIndexes = new FieldIndex[] { Field_FileName } }),
				(Table_DbFilesAssessSign, new TableData { TableName = TApp.Database+".assess_sign", FieldIndexes = new FieldIndex[] { Field_FileName } }),
				(Table_DbFilesEdocFiles, new TableData { TableName = TApp.Database+".edoc_files", FieldIndexes = new FieldIndex[] { Field_FileName } }),
				(Table_DbFilesAnsDoc, new TableData { TableName = TApp.Database+".ans_doc", FieldIndexes = new FieldIndex[] { Field_FileName } }),
				(Table_DbFilesIdDoc, new TableData { TableName = TApp.Database+".id_doc", FieldIndexes = new FieldIndex[] { Field_FileName } }),
				(Table_DbFilesEPayPics, new TableData { TableName = TApp.Database+".epay_pics", FieldIndexes = new FieldIndex[] { Field_FileName } }),
				(Table_DbFilesResFiles, new TableData { TableName = TApp.Database+".res_files", FieldIndexes = new FieldIndex[] { Field_FileName } }),
				(Table_DbFilesReceiptPics, new TableData { TableName = TApp.Database+".receipt_pics", FieldIndexes = new FieldIndex[] { Field_FileName } }),
				(Table_Num, new TableData { TableName = "NUM", FieldIndexes = new FieldIndex[] { Field_DescA } }),
				(Table_Subj, new TableData { TableName = "SUBJ", FieldIndexes = new FieldIndex[] { Field_SubCode, Field_SubName, Field_Abbrev, Field_ContactStreet, Field_ContactNo } }),
				(Table_SubBillControl, new TableData { TableName = "SUB_BILL_CONTROL", FieldIndexes = new FieldIndex[] { Field_RegularPeriod } })
			};
            (FieldIndex FieldIndex, string FieldName)[] fields = {
				( Field_Id , nameof(Field_Id)),
				( Field_Code , nameof(Field_Code)),
				( Field_Name , nameof(Field_Name)),
				( Field_Address, nameof(Field_Address)),
				( Field_TelNo, nameof(Field_TelNo)),
				( Field_Passwordh, nameof(Field_Passwordh)),
				( Field_Level, nameof(Field_Level)),
				( Field_Master , nameof(Field_Master)),
				( Field_Menu , nameof(Field_Menu)),
				( Field_Priv , nameof(Field_Priv)),
				( Field_Photo , nameof(Field_Photo)),
				( Field_FileName , nameof(Field_FileName)),
				( Field_Sex , nameof(Field_Sex)),
				( Field_Type , nameof(Field_Type)),
				( Field_Url , nameof(Field_Url)),
				( Field_Sub , "SUB"),
				( Field_Period , "PERIOD"),
				( Field_SchedStart , nameof(Field_SchedStart)),
				( Field_SchedEnd , nameof(Field_SchedEnd)),
				( Field_SchedQtrLong , nameof(Field_SchedQtrLong)),
				( Field_Dept , "DEPT"),
				( Field_Excel , nameof(Field_Excel)),
				( Field_Campus , "CAMPUS"),
				( Field_Term , nameof(Field_Term)),
				( Field_NStart , nameof(Field_NStart)),
				( Field_CLevel , nameof(Field_CLevel)),
				( Field_Course , "COURSE"),
				( Field_Curr , "CURR"),
				( Field_Regular , nameof(Field_Regular)),
				( Field_MaxUnits , nameof(Field_MaxUnits)),
				( Field_TType , nameof(Field_TType)),
				( Field_Count , nameof(Field_Count)),
				( Field_Total , nameof(Field_Total)),
				( Field_IdDoc , nameof(Field_IdDoc)),
				( Field_AnsDoc , nameof(Field_AnsDoc)),
				( Field_AssessSign , nameof(Field_AssessSign)),
				( Field_ShortName , nameof(Field_ShortName)),
				( Field_Class , nameof(Field_Class)),
				( Field_Date , nameof(Field_Date)),
				( Field_Start , nameof(Field_Start)),
				( Field_End , nameof(Field_End)),
				( Field_Base , nameof(Field_Base)),
				( Field_Test , "TEST"),
				( Field_Inst , "INST"),
				( Field_Selected , nameof(Field_Selected)),
				( Field_Sched , "SCHED"),
				( Field_CourseNo , nameof(Field_CourseNo)),
				( Field_Form9 , "FORM9"),
				( Field_ObsVal , nameof(Field_ObsVal)),
				( Field_PassScore , nameof(Field_PassScore)),
				( Field_Parent , nameof(Field_Parent)),
				( Field_DateAge , nameof(Field_DateAge)),
				( Field_TypeOrder , nameof(Field_TypeOrder)),
				( Field_DayTime , nameof(Field_DayTime)),
				( Field_CallName , nameof(Field_CallName)),
				( Field_Fund , "FUND"),
				( Field_AutoValidate , nameof(Field_AutoValidate)),
				( Field_Payment , nameof(Field_Payment)),
				( Field_PayTo , nameof(Field_PayTo)),
				( Field_AcctNo , nameof(Field_AcctNo)),
				( Field_Prefix , nameof(Field_Prefix)),
				( Field_StudRec , nameof(Field_StudRec)),
				( Field_Number , nameof(Field_Number)),
				( Field_Departmental , nameof(Field_Departmental)),
				( Field_Detailed , nameof(Field_Detailed)),
				( Field_Disabled , nameof(Field_Disabled)),
				( Field_Coa , "COA"),
				( Field_Subsidiary , nameof(Field_Subsidiary)),
				( Field_Nationality , nameof(Field_Nationality)),
				( Field_OrPeriod , nameof(Field_OrPeriod)),
				( Field_IgnoreConflict , nameof(Field_IgnoreConflict)),
				( Field_Year , nameof(Field_Year)),
				( Field_SchoolId , nameof(Field_SchoolId)),
				( Field_DeDistrict , "DE_DISTRICT"),
				( Field_DeDivision , "DE_DIVISION"),
				( Field_DeRegion , "DE_REGION"),
				( Field_Company , nameof(Field_Company)),
				( Field_CompanyHide ,nameof(Field_CompanyHide)),
				( Field_CompanyStyle , nameof(Field_CompanyStyle)),
				( Field_Acronym , nameof(Field_Acronym)),
				( Field_LogoMain , nameof(Field_LogoMain)),
				( Field_LogoWidth , nameof(Field_LogoWidth)),
				( Field_LogoHeight , nameof(Field_LogoHeight)),
				( Field_MenuColor , nameof(Field_MenuColor)),
				( Field_Region , nameof(Field_Region)),
				( Field_RegionNo , nameof(Field_RegionNo)),
				( Field_Division , nameof(Field_Division)),
				( Field_Govt , nameof(Field_Govt)),
				( Field_School , "SCHOOL"),
				( Field_AssLatest , nameof(Field_AssLatest)),
				( Field_AssSubjLevel , nameof(Field_AssSubjLevel)),
				( Field_AssSubjDept , nameof(Field_AssSubjDept)),
				( Field_AssTotMisc , nameof(Field_AssTotMisc)),
				( Field_AssTotLab , nameof(Field_AssTotLab)),
				( Field_AssTotOther , nameof(Field_AssTotOther)),
				( Field_AssTotSupp , nameof(Field_AssTotSupp)),
				( Field_AssTotDisc , nameof(Field_AssTotDisc)),
				( Field_AssParentFee , nameof(Field_AssParentFee)),
				( Field_AssPrevBal , nameof(Field_AssPrevBal)),
				( Field_AssRoundTenth , nameof(Field_AssRoundTenth)),
				( Field_AssDownFirstPay , nameof(Field_AssDownFirstPay)),
				( Field_AssApproved , nameof(Field_AssApproved)),
				( Field_AssStudSign , nameof(Field_AssStudSign)),
				( Field_AssStudNote , nameof(Field_AssStudNote)),
				( Field_AssStmtAcct , nameof(Field_AssStmtAcct)),
				( Field_AssShowTfAmt , nameof(Field_AssShowTfAmt)),
				( Field_AssShowDue , nameof(Field_AssShowDue)),
				( Field_AssLongSize , nameof(Field_AssLongSize)),
				( Field_StudHideAssess , nameof(Field_StudHideAssess)),
				( Field_StudHideStmtAcct , nameof(Field_StudHideStmtAcct)),
				( Field_AssNote , nameof(Field_AssNote)),
				( Field_AssTitle , nameof(Field_AssTitle)),
				( Field_AssDownPlan , nameof(Field_AssDownPlan)),
				( Field_CoeHeight , nameof(Field_CoeHeight)),
				( Field_CoeTopMargin , nameof(Field_CoeTopMargin)),
				( Field_CorTopMargin , nameof(Field_CorTopMargin)),
				( Field_CorShowLogo , nameof(Field_CorShowLogo)),
				( Field_ExpPayRec , nameof(Field_ExpPayRec)),
				( Field_GCashRec , nameof(Field_GCashRec)),
				( Field_IncExpire , nameof(Field_IncExpire)),
				( Field_CheckPrereq , nameof(Field_CheckPrereq)),
				( Field_CheckCurr , nameof(Field_CheckCurr)),
				( Field_ZeroFailUnit , nameof(Field_ZeroFailUnit)),
				( Field_DecUnit , nameof(Field_DecUnit)),
				( Field_LicLms , nameof(Field_LicLms)),
				( Field_EnrollMinBal , nameof(Field_EnrollMinBal)),
				( Field_EnrollChangeYear , nameof(Field_EnrollChangeYear)),
				( Field_EnrollBlockFailed , nameof(Field_EnrollBlockFailed)),
				( Field_Year1Auto , nameof(Field_Year1Auto)),
				( Field_Year0Auto , nameof(Field_Year0Auto)),
				( Field_AddDropValidatedOnly , nameof(Field_AddDropValidatedOnly)),
				( Field_MajorMinor , nameof(Field_MajorMinor)),
				( Field_DpEnable , nameof(Field_DpEnable)),
				( Field_DpMerchantId , nameof(Field_DpMerchantId)),
				( Field_DpPassword , nameof(Field_DpPassword)),
				( Field_DpSubDomain , nameof(Field_DpSubDomain)),
				( Field_DpFeeComp , nameof(Field_DpFeeComp)),
				( Field_DpFeeDstc , nameof(Field_DpFeeDstc)),
				( Field_LogoAssess , nameof(Field_LogoAssess)),
				( Field_LogoLeft , nameof(Field_LogoLeft)),
				( Field_LogoRight , nameof(Field_LogoRight)),
				( Field_LogoGradeRep , nameof(Field_LogoGradeRep)),
				( Field_UnifastSign1 , nameof(Field_UnifastSign1)),
				( Field_UnifastSign2 , nameof(Field_UnifastSign2)),
				( Field_UnifastCertFile , nameof(Field_UnifastCertFile)),
				( Field_EditParentContact , nameof(Field_EditParentContact)),
				( Field_AssNoteStud , nameof(Field_AssNoteStud)),
				( Field_AssNoteReg , nameof(Field_AssNoteReg)),
				( Field_AssNoteImp , nameof(Field_AssNoteImp)),
				( Field_AllowEnroll , nameof(Field_AllowEnroll)),
				( Field_NoEvalNoEnroll , nameof(Field_NoEvalNoEnroll)),
				( Field_DisableAdmission , nameof(Field_DisableAdmission)),
				( Field_MultiCampus , nameof(Field_MultiCampus)),
				( Field_MainCampus , nameof(Field_MainCampus)),
				( Field_CreateRegularClasses , nameof(Field_CreateRegularClasses)),
				( Field_DisableEnrollAuto , nameof(Field_DisableEnrollAuto)),
				( Field_AutoRegular , nameof(Field_AutoRegular)),
				( Field_NoRoundGrade , nameof(Field_NoRoundGrade)),
				( Field_NoMissGrade , nameof(Field_NoMissGrade)),
				( Field_DisableAssPdfStud , nameof(Field_DisableAssPdfStud)),
				( Field_DisableAssCertStud , nameof(Field_DisableAssCertStud)),
				( Field_AdmDisNursery , nameof(Field_AdmDisNursery)),
				( Field_AdmDisCollege , nameof(Field_AdmDisCollege)),
				( Field_AdmDisPostBac , nameof(Field_AdmDisPostBac)),
				( Field_AdmDisMasteral , nameof(Field_AdmDisMasteral)),
				( Field_AdmDisDoctoral , nameof(Field_AdmDisDoctoral)),
				( Field_AdmDisLaw , nameof(Field_AdmDisLaw)),
				( Field_AdmDisTechVoc , nameof(Field_AdmDisTechVoc)),
				( Field_AdmDis2ndCrs , nameof(Field_AdmDis2ndCrs)),
				( Field_AdmDis3rdCrs , nameof(Field_AdmDis3rdCrs)),
				( Field_AdmDisPermit , nameof(Field_AdmDisPermit)),
				( Field_AdmFaceToFace , nameof(Field_AdmFaceToFace)),
				( Field_AdmMunicipality , nameof(Field_AdmMunicipality)),
				( Field_Country , "COUNTRY"),
				( Field_SchedOnlyAssInst , nameof(Field_SchedOnlyAssInst)),
				( Field_JevSumDept , nameof(Field_JevSumDept)),
				( Field_OrAutoNo , nameof(Field_OrAutoNo)),
				( Field_RegOffice , nameof(Field_RegOffice)),
				( Field_RegName , nameof(Field_RegName)),
				( Field_RegPosition , nameof(Field_RegPosition)),
				( Field_RegSignature , nameof(Field_RegSignature)),
				( Field_RegLgu , nameof(Field_RegLgu)),
				( Field_RegAddr , nameof(Field_RegAddr)),
				( Field_RegPhone , nameof(Field_RegPhone)),
				( Field_RegWeb , nameof(Field_RegWeb)),
				( Field_Autonomy , nameof(Field_Autonomy)),
				( Field_AutonomyRes , nameof(Field_AutonomyRes)),
				( Field_GradeCodes , nameof(Field_GradeCodes)),
				( Field_GradeCodeUnit , nameof(Field_GradeCodeUnit)),
				( Field_TorLastLine , nameof(Field_TorLastLine)),
				( Field_LetterVersion , nameof(Field_LetterVersion)),
				( Field_EnrollHideNoSched , nameof(Field_EnrollHideNoSched)),
				( Field_EnableEnrollData , nameof(Field_EnableEnrollData)),
				( Field_AssessLock , nameof(Field_AssessLock)),
				( Field_PayFailedSubj , nameof(Field_PayFailedSubj)),
				( Field_IdleTimeout , nameof(Field_IdleTimeout)),
				( Field_Batch , nameof(Field_Batch)),
				( Field_Overlap1 , nameof(Field_Overlap1)),
				( Field_Overlap2 , nameof(Field_Overlap2)),
				( Field_DescA , nameof(Field_DescA)),
				( Field_SubCode , nameof(Field_SubCode)),
				( Field_SubName , nameof(Field_SubName)),
				( Field_Abbrev , nameof(Field_Abbrev)),
				( Field_ContactStreet , nameof(Field_ContactStreet)),
				( Field_ContactNo , nameof(Field_ContactNo)),
				( Field_RegularPeriod , nameof(Field_RegularPeriod)),
				( Field_StartDate , nameof(Field_StartDate)),
				( Field_EndDate , nameof(Field_EndDate)),
				( Field_PaymentPrefixes , nameof(Field_PaymentPrefixes))
			};

            // Passes the table and field counts, the three TLookup-owned cache keys, both arrays,
            // four callbacks and cacheUrl as hubUrl. The callbacks are static lambdas, so they
            // cannot capture locals and reach the caches only through the static fields. They read
            // those fields when called, and the fields are set only by the statements after this
            // await.
            await TWebApi.TLookup.Initialize(branchId, Table_EnumCount, Field_EnumCount, CacheKey_IdCache, CacheKey_CodeCache, CacheKey_ObjectCache, tableDatas, fields,
                static (a, id) => {
                    // The argument a is the integer that a cache constructor received; casting it
                    // back lets the chain compare it with the CacheKey constants. This callback
                    // tests seven id-keyed caches: Sub, Subject, TestItem, Class, ClassCount,
                    // EnrollNo and Discount. Any other key falls through every branch and nothing
                    // happens.
                    var cacheKey = (CacheKey)a;
                    if(cacheKey == CacheKey_SubCache) {
                        // Every branch passes the incoming id and false to Delete, so only the
                        // entry under that one key is affected.
                        SubCache.Delete(id, false);
                    }
                    else if(cacheKey == CacheKey_SubjectCache) {
                        SubjectCache.Delete(id, false);
                    }
                    else if(cacheKey == CacheKey_TestItemCache) {
                        TestItemCache.Delete(id, false);
                    }
                    else if(cacheKey == CacheKey_ClassCache) {
                        // For ClassCache the id must be a class id. For ClassCountCache in the
                        // next branch it must be a subject id, since that cache is keyed by
                        // SUBJECT.
                        ClassCache.Delete(id, false);
                    }
                    else if(cacheKey == CacheKey_ClassCountCache) {
                        ClassCountCache.Delete(id, false);
                    }
                    else if(cacheKey == CacheKey_EnrollNoCache) {
                        EnrollNoCache.Delete(id, false);
                    }
                    else if (cacheKey == CacheKey_DiscountCache) {
                        // DiscountCache is keyed by the discount id, which its loader narrows to
                        // 16 bits.
                        DiscountCache.Delete(id, false);
                    }
                },
                static (a, id) => {
                    // This callback handles the two caches whose keys are ulong values produced by
                    // their key functions, PrevBalCache and InstLoadUnitsCache. The id given to
                    // Delete therefore has to be the packed number, for example 196615 for
                    // instructor 3 in period 10.
                    var cacheKey = (CacheKey)a;
                    if(cacheKey == CacheKey_PrevBalCache) {
                        // A PrevBalCache entry is keyed by student and start date together, so
                        // deleting one packed key leaves the sums for that student's other start
                        // dates in place.
                        PrevBalCache.Delete(id, false);
                    }
                    else if(cacheKey == CacheKey_InstLoadUnitsCache) {
                        InstLoadUnitsCache.Delete(id, false);
                    }
                },
                static (a, hash) => {
                },
                static (a) => {
                    // This callback clears a whole cache instead of removing one entry. It tests
                    // nine of the local caches, mixing id-keyed and packed-key ones, because
                    // clearing needs no key. Any key not listed falls through with no action.
                    var cacheKey = (CacheKey)a;
                    if(cacheKey == CacheKey_SubCache) {
                        SubCache.Clear(false);
                    }
                    else if(cacheKey == CacheKey_SubjectCache) {
                        SubjectCache.Clear(false);
                    }
                    else if(cacheKey == CacheKey_TestItemCache) {
                        TestItemCache.Clear(false);
                    }
                    else if(cacheKey == CacheKey_ClassCache) {
                        ClassCache.Clear(false);
                    }
                    else if(cacheKey == CacheKey_ClassCountCache) {
                        ClassCountCache.Clear(false);
                    }
                    else if(cacheKey == CacheKey_EnrollNoCache) {
                        EnrollNoCache.Clear(false);
                    }
                    else if(cacheKey == CacheKey_PrevBalCache) {
                        // A clear drops every PrevBalCache sum for all students and start dates at
                        // once.
                        PrevBalCache.Clear(false);
                    }
                    else if(cacheKey == CacheKey_InstLoadUnitsCache) {
                        InstLoadUnitsCache.Clear(false);
                    }
                    else if (cacheKey == CacheKey_DiscountCache) {
                        DiscountCache.Clear(false);
                    }
                },
                hubUrl: cacheUrl);
            // The loader receives the command cm and the key. Despite its parameter name, the key
            // is matched against SUB.ID and one SUB row is read. Every value is read by position,
            // so the SELECT list and the ordinals 0 to 37 below must stay in the same order.
            SubCache = new CacheUIntKey<SubCacheRec>((int)CacheKey_SubCache, static (cm, teacher) => {
                // UNIX_TIMESTAMP(BIRTHDATE) makes MySQL return the birth date as seconds since the
                // Unix epoch. That is why BirthDate is filled from an Int32 rather than a date
                // type.
                using var reader = TConnection.NewReader(cm, $"SELECT CODE, F_NAME, M_NAME, TYPE, CAMPUS, PHOTO, PASSWORDH, PARENT_PWD, SEX, LEVEL, DEPT, COURSE, CURR, REGULAR, EMAIL, HOME_ZIP, UNIX_TIMESTAMP(BIRTHDATE), NATIONALITY, CP_NO, LRN, FA_NAME, FA_FIRST, FA_MIDDLE, FA_CPNO, FA_INCOME, MO_NAME, MO_FIRST, MO_MIDDLE, MO_CPNO, MO_INCOME, GU_NAME, GU_CPNO, DISABILITY, TRIBE, HOME_STREET, HOME_ADDRESS, SHS_STRAND, YEAR FROM SUB WHERE ID=?ID",
                    TConnection.Parameter("?ID", MySqlDbType.UInt32, teacher));
                // The wrapper is created before Read and reads the same current row. Columns 0 to
                // 7 are taken straight from reader, and columns 8 to 37 go through mr.
                var mr = new MyReader(reader);
                // When no SUB row has this id, the loader returns null before any record is built.
                if(!reader.Read())
                    return null;
                var rc = new SubCacheRec();
                // Code comes from CODE and Name from F_NAME alone, so Name is not a combined full
                // name. MiddleName is filled separately from M_NAME.
                rc.Code = reader.GetString(0);
                rc.Name = reader.GetString(1);
                rc.MiddleName = reader.GetString(2);
                rc.Type = reader.GetByte(3);
                rc.Campus = reader.GetByte(4);
                // Photo is a 32-bit number read from the PHOTO column, not image data.
                rc.Photo = reader.GetUInt32(5);
                rc.Passwordh = reader.GetString(6);
                rc.ParentPwd = reader.GetString(7);
                // From here on every value is read through mr's typed getters, keeping the same
                // ordinals as the SELECT list.
                rc.Sex = mr.GetByte(8);
                rc.Level = mr.GetByte(9);
                rc.Dept = mr.GetByte(10);
                rc.Course = mr.GetUInt16(11);
                rc.Curr = mr.GetUInt16(12);
                rc.Regular = mr.GetByte(13);
                rc.Email = mr.GetString(14);
                rc.HomeZip = mr.GetUInt16(15);
                // Column 16 is the UNIX_TIMESTAMP result, kept as a signed 32-bit count of
                // seconds.
                rc.BirthDate = mr.GetInt32(16);
                rc.Nationality = mr.GetUInt16(17);
                rc.CpNo = mr.GetString(18);
                // Lrn is held as a 64-bit integer rather than as text.
                rc.Lrn = mr.GetInt64(19);
                rc.FaName = mr.GetString(20);
                rc.FaFirst = mr.GetString(21);
                rc.FaMiddle = mr.GetString(22);
                rc.FaCpNo = mr.GetString(23);
                // The father's and mother's incomes are read as unsigned 32-bit whole numbers, not
                // decimals.
                rc.FaIncome = mr.GetUInt32(24);
                rc.MoName = mr.GetString(25);
                rc.MoFirst = mr.GetString(26);
                rc.MoMiddle = mr.GetString(27);
                rc.MoCpNo = mr.GetString(28);
                rc.MoIncome = mr.GetUInt32(29);
                rc.GuName = mr.GetString(30);
                rc.GuCpNo = mr.GetString(31);
                rc.Disability = mr.GetUInt16(32);
                rc.Tribe = mr.GetByte(33);
                // HomeStreet and HomeAddress are numbers read as UInt32, not address text.
                rc.HomeStreet = mr.GetUInt32(34);
                rc.HomeAddress = mr.GetUInt32(35);
                rc.ShsStrand = mr.GetByte(36);
                rc.Year = mr.GetByte(37);
                // The record is returned only after all 38 columns have been copied.
                return rc;
            });
            // Reads one SUBJECT row by id into a SubjectCacheRec using ordinals 0 to 21, which
            // follow the SELECT list. When no row matches, the loader returns null.
            SubjectCache = new CacheUIntKey<SubjectCacheRec>((int)CacheKey_SubjectCache, static (cm, id) => {
                using var reader = TConnection.NewReader(cm, $"SELECT CODE, NAME, COURSE_NO, UNITS, TF_UNITS, LEC_UNITS, LAB_UNITS, LOAD_UNITS, LEC_HOURS, LAB_HOURS, TOT_HOURS, LEVEL, FORM9, ISPARENT, PARENT, MINIMUM, MAXIMUM, NO_TUITION, NO_GRADE, ORDER_NO, PROFESSIONAL, ENCLOSE FROM SUBJECT WHERE ID=?ID",
                    TConnection.Parameter("?ID", MySqlDbType.UInt32, id));
                if(!reader.Read())
                    return null;
                var rc = new SubjectCacheRec();
                rc.Code = reader.GetString(0);
                rc.Name = reader.GetString(1);
                rc.CourseNo = reader.GetString(2);
                // Units, TfUnits, LecUnits, LabUnits and LoadUnits are separate 16-bit values,
                // each copied as stored with no calculation.
                rc.Units = reader.GetUInt16(3);
                rc.TfUnits = reader.GetUInt16(4);
                rc.LecUnits = reader.GetUInt16(5);
                rc.LabUnits = reader.GetUInt16(6);
                rc.LoadUnits = reader.GetUInt16(7);
                rc.LecHours = reader.GetUInt16(8);
                rc.LabHours = reader.GetUInt16(9);
                rc.TotHours = reader.GetUInt16(10);
                rc.Level = reader.GetByte(11);
                rc.Form9 = reader.GetByte(12);
                // IsParent is a byte flag, while Parent is a 16-bit subject reference read from
                // the PARENT column.
                rc.IsParent = reader.GetByte(13);
                rc.Parent = reader.GetUInt16(14);
                rc.Minimum = reader.GetUInt16(15);
                rc.Maximum = reader.GetUInt16(16);
                rc.NoTuition = reader.GetByte(17);
                rc.NoGrade = reader.GetByte(18);
                rc.OrderNo = reader.GetByte(19);
                rc.Professional = reader.GetByte(20);
                rc.Enclose = reader.GetByte(21);
                return rc;
            });
            // Loads one TEST_ITEM row by id. Name is taken from F_NAME and Answer is read as a
            // single byte, while Choices, Pics and Rationale stay strings.
            TestItemCache = new CacheUIntKey<TestItemCacheRec>((int)CacheKey_TestItemCache, static (cm, id) => {
                using var reader = TConnection.NewReader(cm, $"SELECT CODE, F_NAME, CHOICES, PICS, SUBJECT, COMPET, TTYPE, QTYPE, DIFFICULTY, RUBRIC, ANSWER, RATIONALE FROM TEST_ITEM WHERE ID=?ID",
                    TConnection.Parameter("?ID", MySqlDbType.UInt32, id));
                if(!reader.Read())
                    return null;
                var rc = new TestItemCacheRec();
                rc.Code = reader.GetString(0);
                rc.Name = reader.GetString(1);
                rc.Choices = reader.GetString(2);
                rc.Pics = reader.GetString(3);
                // Subject is read as 16-bit and Compet as 32-bit, matching the column types the
                // getters expect.
                rc.Subject = reader.GetUInt16(4);
                rc.Compet = reader.GetUInt32(5);
                rc.TType = reader.GetByte(6);
                rc.QType = reader.GetByte(7);
                rc.Difficulty = reader.GetByte(8);
                rc.Rubric = reader.GetByte(9);
                rc.Answer = reader.GetByte(10);
                rc.Rationale = reader.GetString(11);
                return rc;
            });
            // Runs two statements for one class id, both with the same parameter p1: a scalar
            // count first, then the full row read. NoSched is filled from the first result at the
            // end.
            ClassCache = new CacheUIntKey<ClassCacheRec>((int)CacheKey_ClassCache, static (cm, id) => {
                var p1 = TConnection.Parameter("?ID", MySqlDbType.UInt32, id);
                // COUNT(SCHED) counts only the rows for this id whose SCHED is not NULL. It
                // returns 0, not NULL, when nothing matches, so a class with no SCHED value or no
                // row at all gives 0.
                var sched = TConnection.NewScalar(cm, "SELECT COUNT(SCHED) FROM CLASS WHERE ID=?ID", p1);
                using var reader = TConnection.NewReader(cm, $"SELECT CODE, PERIOD, SECTION, DEPT, SUBJECT, UNITS, TF_UNITS, LEC_UNITS, LAB_UNITS, MINIMUM, MAXIMUM, DISSOLVED, SPECIAL, PETITIONED, DAY_TIME, MERGE_IN, BASE, URL, LOCKED FROM CLASS WHERE ID=?ID", p1);
                // When there is no class row, the loader returns null even though the count query
                // has already run.
                if(!reader.Read())
                    return null;
                var rc = new ClassCacheRec();
                rc.Code = reader.GetString(0);
                rc.Period = reader.GetUInt16(1);
                rc.Section = reader.GetUInt16(2);
                rc.Dept = reader.GetByte(3);
                rc.Subject = reader.GetUInt16(4);
                rc.Units = reader.GetUInt16(5);
                rc.TfUnits = reader.GetUInt16(6);
                rc.LecUnits = reader.GetUInt16(7);
                rc.LabUnits = reader.GetUInt16(8);
                rc.Minimum = reader.GetUInt16(9);
                rc.Maximum = reader.GetUInt16(10);
                rc.Dissolved = reader.GetByte(11);
                rc.Special = reader.GetByte(12);
                rc.Petitioned = reader.GetByte(13);
                rc.DayTime = reader.GetUInt16(14);
                // MergeIn is read as 32-bit, wider than the other 16-bit class references.
                rc.MergeIn = reader.GetUInt32(15);
                rc.Base = reader.GetByte(16);
                rc.Url = reader.GetString(17);
                rc.Locked = reader.GetByte(18);
                // NoSched is true only when the earlier count converts to zero. A class whose
                // SCHED is NULL gives 0 and NoSched true, while one with a SCHED value gives 1 and
                // false.
                rc.NoSched = TConvert.ToUInt(sched) == 0;
                return rc;
            });
            // Counts CLASS rows for a subject id whose DISSOLVED is 0. COUNT returns 0 when none
            // match, so a subject without such classes caches 0, and TConvert.ToUShort narrows the
            // count to a ushort.
            ClassCountCache = new CacheUIntKey<ushort>((int)CacheKey_ClassCountCache, static (cm, id) => {
                return TConvert.ToUShort(TConnection.NewScalar(cm, "SELECT COUNT(ID) FROM CLASS WHERE SUBJECT=?ID AND DISSOLVED=0",
                    TConnection.Parameter("?ID", MySqlDbType.UInt32, id)));
            });
            // The key is an enrolment number, the SUB_ENROLL id.
            EnrollNoCache = new CacheUIntKey<EnrollNoCacheRec>((int)CacheKey_EnrollNoCache, static (cm, stud) => {
                // NEW is written in backquotes so MySQL reads it as a column name. DATE comes back
                // through UNIX_TIMESTAMP as seconds and is stored in Date as an Int32, as with
                // BirthDate in SubCache.
                using var reader = TConnection.NewReader(cm, $"SELECT LEVEL, DEPT, COURSE, CURR, YEAR, SECTION, `NEW`, FRESHMAN, TRANSFEREE, REGULAR, RETURNEE, SHIFTER, CROSS_ENR, FOREIGNER, TRANS_NAT, MODALITY, ASS_DOWN, GRADUATING, ADD_DROP, LATE_ENR, ASSESS_LOCK, VALIDATED, CANCELLED, RE_ASSESS, UNIX_TIMESTAMP(DATE) FROM SUB_ENROLL WHERE ID=?SUB",
                    TConnection.Parameter("?SUB", MySqlDbType.UInt32, stud));
                // When no SUB_ENROLL row has this id, the loader returns null.
                if(!reader.Read())
                    return null;
                var rc = new EnrollNoCacheRec();
                rc.Level = reader.GetByte(0);
                rc.Dept = reader.GetByte(1);
                rc.Course = reader.GetUInt16(2);
                rc.Curr = reader.GetUInt16(3);
                rc.Year = reader.GetByte(4);
                rc.Section = reader.GetUInt16(5);
                // New through ReAssess are flags, each copied as a raw byte rather than turned
                // into bool, unlike in DiscountCache.
                rc.New = reader.GetByte(6);
                rc.Freshman = reader.GetByte(7);
                rc.Transferee = reader.GetByte(8);
                rc.Regular = reader.GetByte(9);
                rc.Returnee = reader.GetByte(10);
                rc.Shifter = reader.GetByte(11);
                rc.CrossEnr = reader.GetByte(12);
                rc.Foreigner = reader.GetByte(13);
                rc.TransNat = reader.GetByte(14);
                rc.Modality = reader.GetByte(15);
                // AssDown is read as 16-bit, unlike the byte flags around it.
                rc.AssDown = reader.GetUInt16(16);
                rc.Graduating = reader.GetByte(17);
                rc.AddDrop = reader.GetByte(18);
                rc.LateEnr = reader.GetByte(19);
                rc.AssessLock = reader.GetByte(20);
                rc.Validated = reader.GetByte(21);
                rc.Cancelled = reader.GetByte(22);
                rc.ReAssess = reader.GetByte(23);
                rc.Date = reader.GetInt32(24);
                return rc;
            });
            // Sums UNITS over SUB_TAKEN rows for one SUB id whose DROP_DATE is 0. This query has
            // no COALESCE, and in SQL a SUM over no rows is NULL, so converting that case is left
            // to TConvert.ToUShort.
            EnrolledUnitsCache = new CacheUIntKey<ushort>((int)CacheKey_EnrolledUnitsCache, static (cm, id) => {
                return TConvert.ToUShort(TConnection.NewScalar(cm, "SELECT SUM(UNITS) FROM SUB_TAKEN WHERE SUB=?ID AND DROP_DATE=0",
                    TConnection.Parameter("?ID", MySqlDbType.UInt32, id)));
            });
            // Packs the record into one ulong as Sub times 0xFFFFFFFF plus Start, with Start cast
            // to ulong before the addition. For Sub 2 and Start 100 that gives 2 × 4294967295 +
            // 100 = 8589934690.
            PrevBalCache = new CacheObjectULongKey<SubStartRec, decimal>((int)CacheKey_PrevBalCache, static (val) => {
                return val.Sub * 0xFFFFFFFFul + (ulong)val.Start;
            }, static (cm, val) => {
                // Sums REBATE_AMOUNT minus REFUND_AMOUNT plus CASH_AMOUNT over the student's
                // SUB_RECEIVABLE rows with STATUS 0 or higher and DATE up to Start − 1. For Start
                // 1000 the bound is DATE <= 999, so a row dated exactly 1000 is left out. With no
                // matching rows SUM yields NULL, and TConvert.ToDecimal decides the result.
                return TConvert.ToDecimal(TConnection.NewScalar(cm, "SELECT SUM(REBATE_AMOUNT-REFUND_AMOUNT+CASH_AMOUNT) FROM SUB_RECEIVABLE WHERE DATE<=?DATE AND SUB=?SUB AND STATUS>=0",
                    TConnection.Parameter("?SUB", MySqlDbType.UInt32, val.Sub),
                    TConnection.Parameter("?DATE", MySqlDbType.Int32, val.Start - 1)));
            });
            // Builds a DiscountRec from one DISCOUNT row plus its DISC_FEE rows, using two readers
            // on cm with the same parameter mp. The first reader sits in its own using block, so
            // it is disposed before the detail reader opens on the same command.
            DiscountCache = new CacheUIntKey<DiscountRec>((int)CacheKey_DiscountCache, static (cm, id) => {
                DiscountRec rc = null;
                // The key is bound as a 16-bit parameter, and the (ushort) cast below keeps only
                // the low 16 bits of the uint key when filling Id.
                var mp = TConnection.Parameter("?ID", MySqlDbType.UInt16, id);
                using (var reader = TConnection.NewReader(cm, "SELECT F_NAME, COA, SUB, MIN_UNITS, TF_UNITS, TF_RATE, MISC_RATE, LAB_RATE, OTH_RATE, SUPP_RATE, AMOUNT, PAID_BY_STUD, VALIDATE, NET_DISC, INDEPENDENT, NO_POST_SL FROM DISCOUNT WHERE ID=?ID", mp)) {
                    // When no DISCOUNT row matches, rc stays null. That skips the detail query,
                    // and the loader returns null.
                    if(reader.Read()) {
                        // Name has trailing spaces removed. The five flags are true only when the
                        // stored byte is exactly 1, so 0, 2 or any other value reads as false.
                        // DiscountDet starts null and is filled below only if detail rows exist.
                        rc = new DiscountRec() {
                            Id = (ushort)id,
                            Name = reader.GetString(0).TrimEnd(),
                            Coa = reader.GetUInt16(1),
                            Sub = reader.GetUInt32(2),
                            MinUnits = reader.GetByte(3),
                            TfUnits = reader.GetByte(4),
                            TfRate = reader.GetDecimal(5),
                            MiscRate = reader.GetByte(6),
                            LabRate = reader.GetByte(7),
                            OthRate = reader.GetByte(8),
                            SuppRate = reader.GetByte(9),
                            Amount = reader.GetDecimal(10),
                            PaidByStud = reader.GetByte(11) == 1,
                            Validate = reader.GetByte(12) == 1,
                            NetDisc = reader.GetByte(13) == 1,
                            Independent = reader.GetByte(14) == 1,
                            NoPostSL = reader.GetByte(15) == 1,
                            DiscountDet = null
                        };
                    }
                }
                // The detail query runs only for a discount that exists, reusing mp with the same
                // id against DISC_FEE.
                if(rc != null) {
                    using var reader = TConnection.NewReader(cm, "SELECT FEE, SUBJECT, RATE, AMOUNT FROM DISC_FEE WHERE ID=?ID", mp);
                    while(reader.Read()) {
                        // The list is created on the first detail row. A discount without DISC_FEE
                        // rows therefore keeps DiscountDet null, not an empty list.
                        if(rc.DiscountDet == null) {
                            rc.DiscountDet = new List<DiscountDetRec>();
                        }
                        // Each DISC_FEE row becomes one DiscountDetRec with its fee, subject, byte
                        // rate and decimal amount. They stay in the order the rows are read, since
                        // the query has no ORDER BY.
                        rc.DiscountDet.Add(new DiscountDetRec() {
                            Fee = reader.GetUInt16(0),
                            Subject = reader.GetUInt16(1),
                            Rate = reader.GetByte(2),
                            Amount = reader.GetDecimal(3)
                        });
                    }
                }
                // The result is null for an unknown id, otherwise the record with DiscountDet
                // either null or holding at least one entry.
                return rc;
            });
            // Packs the record as Inst times 0xFFFF plus Period. Instructor 3 in period 10 gives 3
            // × 65535 + 10 = 196615.
            InstLoadUnitsCache = new CacheObjectULongKey<InstPeriodRec, ushort>((int)CacheKey_InstLoadUnitsCache, static (val) => {
                return val.Inst * 0xFFFFul + val.Period;
            }, static (cm, val) => {
                // Sums LOAD_UNITS over every SUB_SCHED row whose class belongs to the instructor
                // and period. The instructor test sits in the join's ON clause and the period in
                // WHERE, which select the same rows for an inner join. COALESCE turns the empty
                // sum into 0. Parameters are bound by name, so listing ?PERIOD before ?INST is
                // harmless.
                return TConvert.ToUShort(TConnection.NewScalar(cm, "SELECT COALESCE(SUM(SUB_SCHED.LOAD_UNITS),0) FROM SUB_SCHED INNER JOIN CLASS ON SUB_SCHED.CLASS=CLASS.ID AND CLASS.INST=?INST WHERE CLASS.PERIOD=?PERIOD",
                    TConnection.Parameter("?PERIOD", MySqlDbType.UInt16, val.Period),
                    TConnection.Parameter("?INST", MySqlDbType.UInt16, val.Inst)));
            });
            // Uses the same packing as InstLoadUnitsCache, with Sub in place of Inst. Student 5 in
            // period 7 gives 5 × 65535 + 7 = 327682.
            GetEnrollNoCache = new TWebApi.CacheObjectULongKey<SubPeriodRec, uint>((int)CacheKey_GetEnrollNoCache, static (val) => {
                return val.Sub * 0xFFFFul + val.Period;
            }, static (cm, val) => {
                // Takes the highest SUB_ENROLL id for the student and period among rows with NEW
                // equal to 0. ORDER BY ID DESC LIMIT 1 picks one row when several match. With no
                // match the scalar is empty, and TConvert.ToUInt decides the value.
                return TConvert.ToUInt(TConnection.NewScalar(cm, "SELECT ID FROM SUB_ENROLL WHERE SUB=?SUB AND NEW=0 AND PERIOD=?PERIOD ORDER BY ID DESC LIMIT 1",
                    TConnection.Parameter("?SUB", MySqlDbType.UInt32, val.Sub),
                    TConnection.Parameter("?PERIOD", MySqlDbType.UInt16, val.Period)));
            });
        }

        /// <summary>
        /// Returns the criteria of one rubric, each with its level array. RUBRIC_CRIT rows are read
        /// through a pooled reader command, and each criterion's levels come from
        /// TLookup.ObjectCache under a LookupObject key of the criterion id and Object_RubricLevel.
        /// The cache is given a factory that calls GetRubricLevel with the same cm. A rubric with
        /// no criteria yields an empty array, not null.
        /// </summary>
        public static RubricCritRec[] GetRubricCrit(TConnection conn, byte rubricId) {
            var ls = new List<RubricCritRec>();
            // PooledReaderCommand supplies both the reader and the command cm through out
            // parameters, and the using disposes it once the loop ends. The query has no ORDER BY,
            // so criteria arrive in whatever order the database returns. NO is backquoted so MySQL
            // takes it as a column name.
            using (new PooledReaderCommand(conn, out var reader, out var cm, "SELECT ID, F_NAME, PERCENT, `NO` FROM RUBRIC_CRIT WHERE RUBRIC=?RUBRIC", 
                TConnection.Parameter("?RUBRIC", MySqlDbType.UByte, rubricId))) {
                while(reader.Read()) {
                    // The criterion id is read only to key the level cache; RubricCritRec itself
                    // stores no id.
                    var rubricCritId = reader.GetUInt16(0);
                    // The factory is a static lambda that receives cm and the key, then narrows
                    // the key's Id back to ushort for GetRubricLevel. The result can be null,
                    // because GetRubricLevel returns null for a criterion with no levels.
                    var levels = TLookup.ObjectCache.GetOrAdd(cm, new LookupObject() { Id = rubricCritId, ObjectIndex = Object_RubricLevel }, static (cm, id) => {
                        return GetRubricLevel(cm, (ushort)id.Id);
                    });
                    // Name, Percent and No come from columns 1 to 3 of the current row. Percent
                    // and No are single bytes, so each stays between 0 and 255.
                    ls.Add(new RubricCritRec() {
                        Name = reader.GetString(1),
                        Percent = reader.GetByte(2),
                        No = reader.GetByte(3),
                        Levels = levels
                    });
                }
            }
            // The list grows one entry per criterion row, and copying it to an array gives callers
            // a fixed-length result.
            return ls.ToArray();
        }
        /// <summary>
        /// Loads the levels of one criterion sorted by POINT ascending, although POINT itself is
        /// not selected or kept. Each level holds only its name and a percent byte.
        /// </summary>
        public static RubricLevelRec[] GetRubricLevel(MySqlCommand cm, ushort rubricCritId) {
            var ls = new List<RubricLevelRec>();
            using (var reader = TConnection.NewReader(cm, "SELECT F_NAME, PERCENT FROM RUBRIC_LEVEL WHERE RUBRIC_CRIT=?RUBRIC_CRIT ORDER BY POINT",
                    TConnection.Parameter("?RUBRIC_CRIT", MySqlDbType.UInt16, rubricCritId))) {
                while(reader.Read()) {
                    ls.Add(new RubricLevelRec() {
                        Name = reader.GetString(0),
                        Percent = reader.GetByte(1)
                    });
                }
            }
            // Zero level rows give null rather than an empty array. Levels in GetRubricCrit is
            // therefore null for such a criterion, unlike GetRubricCrit's own empty-array result.
            if(ls.Count == 0)
                return null;
            return ls.ToArray();
        }
    }
}
