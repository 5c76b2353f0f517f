/*
 * Declares the shared value types of this namespace: enums whose members take implicit consecutive
 * int values from 0, and structs that hold only public fields. Most enums begin with None, so a
 * zeroed field or default value reads as unset, while CurrDetOrderBy and EnrolledListType default
 * to their first real choice. Four structs carry MessagePack attributes with integer keys, so
 * MessagePack writes them as arrays ordered by key, and their key numbers make up the wire layout.
 * The other structs have no serialization attributes.
 */
using System.Collections.Generic;
using MessagePack;



namespace ValtaRia {


/* Civil Status */
public enum CivilStatus {
	None,
	Single,
	Married,
	Widow,
	Divorced,
	Annulled,
	Religious,
	LegallySeparated,
	Separated
} /* CivilStatus */



/* Class Schedule */
public struct ClassSched {
	public uint   Class;
	public ushort Subject;
	public ushort Section;
	public byte   Day;
	public byte   Start;
	public byte   End;
} /* ClassSched */



/* Chart of Accounts */
public enum CoaType {
	None,
	Asset,
	Liability,
	Capital,
	Income,
	Expense
} /* CoaType */



/* Curriculum Detail */
public enum CurrDetOrderBy {
	/// <summary>
	/// There is no None member here: YearTermNo is 0, so a default or zeroed value selects it.
	/// </summary>
	YearTermNo,
	YearDESCNo
} /* CurrDetOrderBy */



/* Date Range */
public enum DateRange {
	None,
	Daily,
	Weekly,
	SemiMonthly,
	Monthly,
	Quarterly,
	SemiAnnually,
	Yearly,
	Custom
} /* DateRange */



/* DiscDetail */
[MessagePackObject]
public struct DiscountDetRec {
	/// <summary>
	/// Keys 0 to 3 set the array positions in the MessagePack form, so renumbering or reusing a key
	/// changes how data serialized earlier reads back.
	/// </summary>
	[Key(0)] public ushort  Fee;
	[Key(1)] public ushort  Subject;
	[Key(2)] public byte    Rate;
	[Key(3)] public decimal Amount;
} /* DiscountDetRec */



/* Document */
public enum DocType {
	/// <summary>
	/// Values run from None at 0 to DragonPay at 23, which leaves EnumCount at 24. It equals the
	/// member count only while it stays last, so any new document type has to go before it.
	/// </summary>
	None,
	Assess,
	Billing,
	Receipt,
	BankPay,
	Deposit,
	Discount,
	StudAdjust,
	VoucherPayable,
	CheckDis,
	PettyCash,
	GenJournalVoucher,
	Journal,
	GenJournal,
	AdjEntries,
	ObligReq,
	VatPayable,
	ScdLoad,
	Merchandise,
	BegEntries,
	EndEntries,
	SetStudRec,
	RevStudRec,
	DragonPay,
	EnumCount
} /* DocType */



/* Downpayment */
[MessagePackObject]
public struct DownDetRec {
	/// <summary>
	/// Name is a string, so a default instance holds null there, and MessagePack writes that null
	/// as nil.
	/// </summary>
	[Key(0)] public byte    No;
	[Key(1)] public string  Name;
	[Key(2)] public decimal Rate;
	[Key(3)] public bool    Tuition;
	[Key(4)] public int     End;
} /* DownDetRec */



/* Online Payment */
public enum DpCurrency {
	None,
	PHP,
	USD,
	CAD
} /* DpCurrency */

public enum DpStatusCodes {
	None,
	Success,
	Failure,
	Pending,
	Unknown,
	Refund,
	Chargeback,
	Void,
	Authorized
} /* DpStatusCodes */



/* Education Level */
public enum EducLevel {
	None,
	Nursery,
	PreKinder,
	Kindergarten,
	GradeSchool,
	HighSchool,
	SeniorHS,
	College,
	PostBaccalaureate,
	Masteral,
	Doctoral,
	Law,
	TechVoc,
	ShortTerm,
	Special,
	NonAcademic
} /* EducLevel */



/* Enrollment */
public enum EnrollCancelType {
	None,
	Cancelled,
	OfficiallyDropped,
	UnofficialDropped,
	OfficiallyWithdrawn,
	UnofficiallyWithdrawn,
	Transferred,
	DeleteSubjects,
	DeleteEnrollment
} /* EnrollCancelType */

public enum EnrollSchedType {
	None,
	Regular,
	International,
	Extension
} /* EnrollSchedType */

public enum EnrollValidated {
	None,
	Validated,
	Unvalidated
} /* EnrollValidated */

public enum EnrolledListType {
	/// <summary>
	/// There is no None member: AmountDueAsOf is 0 and is what a default value selects.
	/// </summary>
	AmountDueAsOf,
	AmountDuePaymentSched,
	ExamPermit
} /* EnrolledListType */



/* Evaluation */
public enum EvalResult {
	None,
	Passed,
	Equivalent,
	Credited,
	CreditedEquiv,
	Failed,
	PreReq
} /* EvalResult */



/* Entrance Exam */
public enum ExamRemark {
	None,
	PassedPrimary,
	PassedSecondary,
	PassedTertiary,
	Failed,
	DuplicateName
} /* ExamRemark */



/* Fee */
public enum FeeScheme {
	None,
	Fixed,
	PerUnit,
	PerSubject,
	AddPerSubject,
	PerHour,
	PerDay,
	Yearly,
	PackagedTuition,
	Exclude,
	PerOccurence,
	PerAction
} /* FeeScheme */

public enum FeeType {
	None,
	Miscellaneous,
	Other,
	Laboratory,
	Tuition,
	Supplementary,
	NonAssess,
	NonSchool
} /* FeeType */

public enum FeeTypeOrder {
	/// <summary>
	/// Holds the same names as FeeType in a different order. Tuition is 1 here and 4 in FeeType,
	/// and Miscellaneous is 3 here and 1 there, so a numeric cast between the two enums changes the
	/// meaning. Only None, Supplementary, NonAssess and NonSchool keep the same value in both.
	/// </summary>
	None,
	Tuition,
	Laboratory,
	Miscellaneous,
	Other,
	Supplementary,
	NonAssess,
	NonSchool
} /* FeeTypeOrder */



/* Form 9 */
public enum Form9Type {
	None,
	SelectOne,
	MergedSubjects,
	AveragedSubjects,
	OJT
} /* Form9Type */



/* Grade Option */
[MessagePackObject]
public struct GrOptRec {
	/// <summary>
	/// Keys run from 0 to 8 with no gaps, so MessagePack writes a nine-element array in key order,
	/// and the slot numbers must stay fixed for stored data to read back.
	/// </summary>
	[Key(0)] public uint   Id;
	[Key(1)] public byte   TermNo;
	[Key(2)] public byte   GrCom;
	[Key(3)] public uint   Test;
	[Key(4)] public string Description;
	[Key(5)] public ushort Total;
	[Key(6)] public ushort Rate;
	[Key(7)] public byte   MinGrade;
	[Key(8)] public byte   No;
} /* GrOptRec */



/* Grade */
public enum GradingSystem {
	None,
	Percentile,
	Numerical,
	ReverseNum,
	Letter
} /* GradingSystem */

public struct GradeDet {
	public ushort Grade;
	public ushort Units;
	public byte   Remark;
	public byte   PreRem;
	public byte   GrSys;
} /* GradeDet */

public enum GradeRemark {
	None,
	Passed,
	Failed,
	Incomplete,
	Conditional,
	Dropped,
	ODropped,
	UDropped,
	WP,
	WOP,
	Withdrawal,
	NoGrade,
	NoCredit,
	NoExam,
	NoFinalExam,
	LackFinalReq,
	FailDueToAbs,
	NotAttending,
	NotTaken,
	NoNameInGS,
	NoAdmissionSlip,
	LeaveOfAbs,
	InProgress,
	Audit,
	Satisfactory,
	Unsatisfactory,
	Duplicate,
	Substituted,
	Transferred,
	Left,
	Exempted,
	Credited,
	IncAcadReq,
	LETClass,
	Custom,
	Dash,
	Unknown,
	DroppedExceededAbsences,
	Excellent,
	HighlySatisfactory,
	Fair,
	NeedsImprovement,
	VeryGood,
	Good,
	Emerging,
	Competent,
	Progressing,
	Beginning,
	Consistent,
	/// <summary>
	/// EnumCount is 49 because None through Consistent take 0 to 48, so it serves as a count only
	/// while it stays the last member.
	/// </summary>
	EnumCount
} /* GradeRemark */



/* ID Number */
public struct IDNoPrefixRec {
	public byte   Level;
	public string Prefix;
	public ushort Period;
} /* IDNoPrefixRec */

public struct IdCodeRec {
	public uint   Id;
	public string Code;
} /* IdCodeRec */



/* Room */
public struct IndexEnrolledRooms {
	/// <summary>
	/// EnrolledRooms is a reference. A default instance holds null there, and copying the struct
	/// copies the reference, so both copies share one list.
	/// </summary>
	public int                   Index;
	public List<EnrolledRoomRec> EnrolledRooms;
} /* IndexEnrolledRooms */



/* Log */
public enum LogType {
	None,
	Periodic,
	Everyday,
	Everytime
} /* LogType */



/* Subjects */
public enum MajorMinorSubjects {
	None,
	MajorSubjects,
	MinorSubjects
} /* MajorMinorSubjects */



/* Notify Schedule */
[MessagePackObject]
public struct NotifySchedRec {
	/// <summary>
	/// Keys 0 to 10 fix the MessagePack array slots. The LogType field is a byte, not the LogType
	/// enum, so storing an enum value in it needs an explicit cast.
	/// </summary>
	[Key(0)]  public byte   Level;
	[Key(1)]  public ushort Course;
	[Key(2)]  public ushort Year;
	[Key(3)]  public ushort Section;
	[Key(4)]  public int    Start;
	[Key(5)]  public int    End;
	[Key(6)]  public ushort Period;
	[Key(7)]  public byte   Type;
	[Key(8)]  public ushort Resource;
	[Key(9)]  public byte   AutoOpen;
	[Key(10)] public byte   LogType;
} /* NotifySchedRec */



/* Online Task */
public enum OnlineTaskType {
	None,
	Today,
	Last7Days,
	Last15Days,
	Last30Days,
	Last60Days,
	Last90Days
} /* OnlineTaskType */



/* Period */
public enum PeriodTerm {
	None,
	FirstSem,
	SecondSem,
	Summer,
	SchoolYear,
	FirstTrim,
	SecondTrim,
	ThirdTrim,
	FirstTerm,
	SecondTerm,
	ThirdTerm,
	FourthTerm,
	TechVoc,
	ShortTerm,
	Special,
	Open
} /* PeriodTerm */



/* Requisite */
public enum PreReqType {
	None,
	PreReq,
	PreAny,
	CoReq,
	CoAny
} /* PreReqType */



/* Promisory Note */
public enum PromisoryStatus {
	None,
	Availed,
	Unpaid,
	Overdue,
	Paid
} /* PromisoryStatus */

public enum PromisoryType {
	None,
	UnpaidPreviousBalance,
	UnpaidAmountDue
} /* PromisoryType */



/* Question */
public enum QuestionType {
	None,
	Instruction,
	MultipleChoice,
	TrueOrFalse,
	Identification,
	FillInTheBlanks,
	Enumeration_InOrder,
	Enumeration_InAnyOrder,
	MatchingType,
	Essay255,
	Essay5000,
	PasteLink,
	UploadPic,
	UploadDoc,
	UploadZip,
	UploadAutoCAD
} /* QuestionType */



/* Requisite */
public enum RequisiteType {
	/// <summary>
	/// Matches PreReqType value for value, 0 to 4 in the same order, so a numeric cast maps each
	/// member to its counterpart. Only the names of the Any members differ.
	/// </summary>
	None,
	PreReq,
	PreReqAny,
	CoReq,
	CoReqAny
} /* RequisiteType */



/* Schedule */
public struct SchedLookup {
	/// <summary>
	/// Has the same Day, Start and End byte layout as ClassSched, without the class, subject and
	/// section fields.
	/// </summary>
	public byte Day;
	public byte Start;
	public byte End;
} /* SchedLookup */



/* School */
public struct SchoolRec {
	public string Name;
	public uint   SchoolId;
	public string District;
	public string Division;
	public string Region;
} /* SchoolRec */



/* Sex */
public enum Sex {
	None,
	Male,
	Female
} /* Sex */



/* Student */
public struct StudentRec {
	/// <summary>
	/// The field names are lowercase as they stand. The sex, form9, validated and cancelled fields
	/// are bytes, so assigning an enum value to any of them needs an explicit cast.
	/// </summary>
	public uint   sub;
	public string code;
	public string name;
	public string courseCode;
	public byte   sex;
	public uint   classId;
	public ushort courseId;
	public uint   currId;
	public ushort subject;
	public byte   form9;
	public byte   validated;
	public byte   cancelled;
} /* StudentRec */



/* Lock */
public enum TLockInt {
	None,
	SaveSched,
	SaveGrade,
	GradeCtrlNo,
	EnrollNo,
	ClassCount,
	ClassAtt,
	StudData,
	SaveObsVal,
	ExamAnsDet,
	ExamAnsCom,
	ExamAnsId,
	NewTestAns,
	DpProc,
	CopyLms
} /* TLockInt */



/* Test Detail */
public struct TestDetRec {
	public uint   testItem;
	public string qdesc;
	public string qpics;
	public byte   qtype;
	public string choices;
	public byte   answer;
	public string rationale;
	public byte   rubric;
	public byte   score;
	public byte   no;
} /* TestDetRec */



/* Transaction */
public enum TranType {
	None,
	NothingYet
} /* TranType */



/* User Activity */
public enum UserActForm {
	/// <summary>
	/// Values are positional from None at 0 up to GradingSheet at 150. Inserting a member anywhere
	/// but the end shifts every later value, and any number stored earlier then reads as a
	/// different form.
	/// </summary>
	None,
	Score,
	Grade,
	EnrollData,
	Activation,
	Users,
	Inst,
	EntExam,
	EBook,
	ClearItem,
	Sub,
	Course,
	Subject,
	Requisite,
	SubjEquiv,
	Curr,
	CurrDet,
	CurrClass,
	Room,
	Dept,
	UserLevel,
	GrTerm,
	GrCom,
	Question,
	Exam,
	BoardHs,
	Merit,
	OjtCompany,
	OjtCoord,
	Sponsor,
	EntExamSched,
	StudDoc,
	DiscAvail,
	GrOpt,
	GradeSched,
	GradeSchedInst,
	Gs,
	GradeReqCh,
	LearnSched,
	EnlistSched,
	EnrollSched,
	InstEvalSched,
	ExamDet,
	DeptRoom,
	DeptInst,
	BoardHsRec,
	MeritRec,
	RotsRec,
	OjtRec,
	EmplRec,
	ClearRec,
	Form9,
	GsLevel,
	GsTran,
	Class,
	CourseSection,
	CreateClasses,
	Period,
	CurrMerge,
	ClassAbs,
	Holiday,
	ClassAtt,
	Enroll,
	Adviser,
	ReportCard,
	SubjStud,
	SubjInst,
	SubjRead,
	SubjQuiz,
	SubjExam,
	SubjProj,
	DisableIDCard,
	GradTemplate,
	Gate,
	DocType,
	Minority,
	Cancellation,
	Visitor,
	AdmReq,
	UnifastClass,
	UnifastFee,
	Ass,
	AssDown,
	AssDownDet,
	IdNoPrefix,
	Coa,
	Strand,
	Citizenship,
	SubjRes,
	CopySched,
	DeleteSched,
	TransferSection,
	CopyLms,
	TestItem,
	Test,
	TestDet,
	MeetSch,
	ChangeClassSubject,
	Compet,
	Validation,
	MeetSchSel,
	CurrInitializer,
	BillSched,
	AddEditClass,
	EditGrades,
	EnrollmentListUnifast,
	Discount,
	DiscountDet,
	ReqAddDrop,
	ChangeSubject,
	CopyTest,
	Campus,
	Province,
	Municipality,
	PromoteCourse2,
	DiscExclude,
	ClassRes,
	OvrAttTot,
	OvrAttEnr,
	MasteryLevel,
	Rank,
	CreateIrregularClasses,
	Modality,
	Rubric,
	RubricCrit,
	RubricLevel,
	Street,
	Places,
	ChangeEnrollData,
	DeleteUnenrolledGrades,
	Bank,
	MergeAssessNo,
	GradeReqIn,
	Barangay,
	Region,
	Religion,
	PromisoryNote,
	Country,
	Journal,
	JournalDet,
	Assess,
	UploadPhoto,
	Options,
	UnifastReport,
	AssessLockUnlock,
	NotifySched,
	Section,
	ResetInitialPassword,
	School,
	SchedWizard,
	GradingSheet
} /* UserActForm */



/* User */
public enum UserSql {
	None,
	Admin,
	Instructor,
	Student,
	Parent,
	Idle
} /* UserSql */

public enum UserType {
	/// <summary>
	/// Inserting Master at 1 puts every shared name one higher than in UserSql: Admin is 1 there
	/// and 2 here, and the value 5 is Idle in UserSql but Parent here.
	/// </summary>
	None,
	Master,
	Admin,
	Instructor,
	Student,
	Parent
} /* UserType */
}
