// Result records of Program.Login and of the SMS/EMS requests in Program.Login.cs: read-only
// generic records built by their constructors, serialized by property name.
namespace ValtaRia {
	/// <summary>
	/// Two-value record with read-only properties set once by the constructor. C# does not infer
	/// type arguments for a constructor call, so every creation names both T1 and T2.
	/// </summary>
	public sealed class CpNoMessage<T1, T2> {
		/// <summary>
		/// These property names are the serialized keys, so renaming cpNo or message changes the
		/// key the receiving side reads.
		/// </summary>
		public T1 cpNo { get; } public T2 message { get; }
		public CpNoMessage(T1 cpNo, T2 message) { this.cpNo=cpNo; this.message=message; }
	}
	/// <summary>
	/// Same shape as CpNoMessage but with the key cpNos. It stays a separate type because the
	/// serialized key differs.
	/// </summary>
	public sealed class CpNosMessage<T1, T2> {
		public T1 cpNos { get; } public T2 message { get; }
		public CpNosMessage(T1 cpNos, T2 message) { this.cpNos=cpNos; this.message=message; }
	}
	/// <summary>
	/// Three-value record whose keys are sub, name and cpNo, in that positional order.
	/// </summary>
	public sealed class SubjectRef<T1, T2, T3> {
		public T1 sub { get; } public T2 name { get; } public T3 cpNo { get; }
		public SubjectRef(T1 sub, T2 name, T3 cpNo) { this.sub=sub; this.name=name; this.cpNo=cpNo; }
	}
	/// <summary>
	/// A type with no members, so an instance serializes to an object with no keys rather than to
	/// null.
	/// </summary>
	public sealed class EmptyRecord { }
	/// <summary>
	/// One type parameter per property, matched by position: Tn types both the nth constructor
	/// argument and the nth property. Two neighbouring arguments of the same type can be swapped
	/// without a compile error, so each call site must follow the order declared here.
	/// </summary>
	public sealed class cb<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20, T21, T22, T23, T24, T25, T26, T27, T28, T29, T30, T31, T32, T33, T34, T35, T36, T37, T38, T39, T40, T41, T42, T43, T44, T45, T46, T47, T48, T49, T50, T51, T52, T53, T54, T55, T56, T57, T58, T59, T60, T61, T62, T63, T64, T65, T66, T67, T68, T69, T70, T71, T72, T73, T74, T75, T76, T77, T78, T79, T80, T81, T82, T83, T84, T85> {
		/// <summary>
		/// Property case is mixed (rowId, Cc, Name, capSep). Keys follow the names as spelled, so
		/// changing the case of one property changes its key.
		/// </summary>
		public T1 rowId { get; } public T2 Cc { get; } public T3 Name { get; } public T4 capSep { get; } public T5 today { get; } public T6 appSettingsResult { get; }
		public T7 photo { get; } public T8 photoName { get; } public T9 govtCode { get; } public T10 schoolCode { get; } public T11 region { get; } public T12 division { get; }
		public T13 menu { get; } public T14 priv { get; } public T15 period { get; } public T16 periodName { get; } public T17 termCode { get; } public T18 start { get; }
		public T19 age { get; } public T20 MajorMinor { get; } public T21 CheckPrereq { get; } public T22 EnrollMinBal { get; } public T23 EnrollChangeYear { get; } public T24 EnrollBlockFailed { get; }
		public T25 expPayRec { get; } public T26 gcashRec { get; } public T27 IncExpire { get; } public T28 SchedStart { get; } public T29 SchedEnd { get; } public T30 SchedQtrLong { get; }
		public T31 AssDownPlan { get; } public T32 AssTotMisc { get; } public T33 AssTotLab { get; } public T34 AssTotOther { get; } public T35 AssTotSupp { get; } public T36 AssTotDisc { get; }
		public T37 AssParentFee { get; } public T38 AssPrevBal { get; } public T39 AssDownFirstPay { get; } public T40 AssApproved { get; } public T41 AssStudSign { get; } public T42 AssStudNote { get; }
		public T43 AssStmtAcct { get; } public T44 AssShowTfAmt { get; } public T45 AssShowDue { get; } public T46 AssLongSize { get; } public T47 StudHideAssess { get; } public T48 StudHideStmtAcct { get; }
		public T49 CoeHeight { get; } public T50 CoeTopMargin { get; } public T51 CorTopMargin { get; } public T52 CorShowLogo { get; } public T53 Year1Auto { get; } public T54 Year0Auto { get; }
		public T55 Master { get; } public T56 Dept { get; } public T57 campus { get; } public T58 branchAddress { get; } public T59 MainCampus { get; } public T60 DpEnable { get; }
		public T61 DisableEnrollAuto { get; } public T62 AutoRegular { get; } public T63 NoRoundGrade { get; } public T64 NoMissGrade { get; } public T65 EnrollHideNoSched { get; } public T66 EnableEnrollData { get; }
		public T67 AssessLock { get; } public T68 NoEvalNoEnroll { get; } public T69 SchedOnlyAssInst { get; } public T70 JevSumDept { get; } public T71 OrAutoNo { get; } public T72 RegOffice { get; }
		public T73 RegName { get; } public T74 RegPosition { get; } public T75 RegLgu { get; } public T76 RegAddr { get; } public T77 RegPhone { get; } public T78 RegWeb { get; }
		public T79 Autonomy { get; } public T80 AutonomyRes { get; } public T81 GradeCodes { get; } public T82 GradeCodeUnit { get; } public T83 TorLastLine { get; } public T84 IdleTimeout { get; }
		public T85 LicLms { get; }
		/// <summary>
		/// All parameters are camelCase. Where a property has exactly the same spelling as its
		/// parameter, the assignment needs this.; without it the parameter is assigned to itself
		/// and the property keeps its default.
		/// </summary>
		public cb(T1 rowId, T2 cc, T3 name, T4 capSep, T5 today, T6 appSettingsResult, T7 photo, T8 photoName, T9 govtCode, T10 schoolCode, T11 region, T12 division, T13 menu, T14 priv, T15 period, T16 periodName, T17 termCode, T18 start, T19 age, T20 majorMinor, T21 checkPrereq, T22 enrollMinBal, T23 enrollChangeYear, T24 enrollBlockFailed, T25 expPayRec, T26 gcashRec, T27 incExpire, T28 schedStart, T29 schedEnd, T30 schedQtrLong, T31 assDownPlan, T32 assTotMisc, T33 assTotLab, T34 assTotOther, T35 assTotSupp, T36 assTotDisc, T37 assParentFee, T38 assPrevBal, T39 assDownFirstPay, T40 assApproved, T41 assStudSign, T42 assStudNote, T43 assStmtAcct, T44 assShowTfAmt, T45 assShowDue, T46 assLongSize, T47 studHideAssess, T48 studHideStmtAcct, T49 coeHeight, T50 coeTopMargin, T51 corTopMargin, T52 corShowLogo, T53 year1Auto, T54 year0Auto, T55 master, T56 dept, T57 campus, T58 branchAddress, T59 mainCampus, T60 dpEnable, T61 disableEnrollAuto, T62 autoRegular, T63 noRoundGrade, T64 noMissGrade, T65 enrollHideNoSched, T66 enableEnrollData, T67 assessLock, T68 noEvalNoEnroll, T69 schedOnlyAssInst, T70 jevSumDept, T71 orAutoNo, T72 regOffice, T73 regName, T74 regPosition, T75 regLgu, T76 regAddr, T77 regPhone, T78 regWeb, T79 autonomy, T80 autonomyRes, T81 gradeCodes, T82 gradeCodeUnit, T83 torLastLine, T84 idleTimeout, T85 licLms) {
			this.rowId=rowId; Cc=cc; Name=name; this.capSep=capSep; this.today=today; this.appSettingsResult=appSettingsResult;
			this.photo=photo; this.photoName=photoName; this.govtCode=govtCode; this.schoolCode=schoolCode; this.region=region; this.division=division;
			this.menu=menu; this.priv=priv; this.period=period; this.periodName=periodName; this.termCode=termCode; this.start=start;
			this.age=age; MajorMinor=majorMinor; CheckPrereq=checkPrereq; EnrollMinBal=enrollMinBal; EnrollChangeYear=enrollChangeYear; EnrollBlockFailed=enrollBlockFailed;
			this.expPayRec=expPayRec; this.gcashRec=gcashRec; IncExpire=incExpire; SchedStart=schedStart; SchedEnd=schedEnd; SchedQtrLong=schedQtrLong;
			AssDownPlan=assDownPlan; AssTotMisc=assTotMisc; AssTotLab=assTotLab; AssTotOther=assTotOther; AssTotSupp=assTotSupp; AssTotDisc=assTotDisc;
			AssParentFee=assParentFee; AssPrevBal=assPrevBal; AssDownFirstPay=assDownFirstPay; AssApproved=assApproved; AssStudSign=assStudSign; AssStudNote=assStudNote;
			AssStmtAcct=assStmtAcct; AssShowTfAmt=assShowTfAmt; AssShowDue=assShowDue; AssLongSize=assLongSize; StudHideAssess=studHideAssess; StudHideStmtAcct=studHideStmtAcct;
			CoeHeight=coeHeight; CoeTopMargin=coeTopMargin; CorTopMargin=corTopMargin; CorShowLogo=corShowLogo; Year1Auto=year1Auto; Year0Auto=year0Auto;
			Master=master; Dept=dept; this.campus=campus; this.branchAddress=branchAddress; MainCampus=mainCampus; DpEnable=dpEnable;
			DisableEnrollAuto=disableEnrollAuto; AutoRegular=autoRegular; NoRoundGrade=noRoundGrade; NoMissGrade=noMissGrade; EnrollHideNoSched=enrollHideNoSched; EnableEnrollData=enableEnrollData;
			AssessLock=assessLock; NoEvalNoEnroll=noEvalNoEnroll; SchedOnlyAssInst=schedOnlyAssInst; JevSumDept=jevSumDept; OrAutoNo=orAutoNo; RegOffice=regOffice;
			RegName=regName; RegPosition=regPosition; RegLgu=regLgu; RegAddr=regAddr; RegPhone=regPhone; RegWeb=regWeb;
			Autonomy=autonomy; AutonomyRes=autonomyRes; GradeCodes=gradeCodes; GradeCodeUnit=gradeCodeUnit; TorLastLine=torLastLine; IdleTimeout=idleTimeout;
			LicLms=licLms;
		}
	}
	/// <summary>
	/// Same pattern as cb, with 88 positions. It adds MiddleName, Course, CourseCode, CourseName,
	/// CLevel, MaxUnits, Sex, BirthDate, Curr, CurrCode, CurrName, Regular, ExpPayRecName,
	/// GcashRecName, DisableAssPdfStud, DisableAssCertStud and EditParentContact. It has no period,
	/// periodName, termCode, start, age, SchedStart, SchedEnd, SchedQtrLong, Master,
	/// EnableEnrollData, AssessLock, SchedOnlyAssInst, JevSumDept or OrAutoNo.
	/// </summary>
	public sealed class cc<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20, T21, T22, T23, T24, T25, T26, T27, T28, T29, T30, T31, T32, T33, T34, T35, T36, T37, T38, T39, T40, T41, T42, T43, T44, T45, T46, T47, T48, T49, T50, T51, T52, T53, T54, T55, T56, T57, T58, T59, T60, T61, T62, T63, T64, T65, T66, T67, T68, T69, T70, T71, T72, T73, T74, T75, T76, T77, T78, T79, T80, T81, T82, T83, T84, T85, T86, T87, T88> {
		/// <summary>
		/// Shared names sit at different positions than in cb: campus, branchAddress, MainCampus
		/// and Dept are 20 to 23 here but 57, 58, 59 and 56 there. Arguments copied between the two
		/// call sites must be reordered.
		/// </summary>
		public T1 rowId { get; } public T2 Cc { get; } public T3 Name { get; } public T4 MiddleName { get; } public T5 capSep { get; } public T6 today { get; }
		public T7 appSettingsResult { get; } public T8 photo { get; } public T9 photoName { get; } public T10 govtCode { get; } public T11 schoolCode { get; } public T12 region { get; }
		public T13 division { get; } public T14 menu { get; } public T15 priv { get; } public T16 Course { get; } public T17 CourseCode { get; } public T18 CourseName { get; }
		public T19 CLevel { get; } public T20 campus { get; } public T21 branchAddress { get; } public T22 MainCampus { get; } public T23 Dept { get; } public T24 MaxUnits { get; }
		public T25 Sex { get; } public T26 BirthDate { get; } public T27 Curr { get; } public T28 CurrCode { get; } public T29 CurrName { get; } public T30 Regular { get; }
		public T31 MajorMinor { get; } public T32 CheckPrereq { get; } public T33 EnrollMinBal { get; } public T34 EnrollChangeYear { get; } public T35 EnrollBlockFailed { get; } public T36 expPayRec { get; }
		public T37 ExpPayRecName { get; } public T38 gcashRec { get; } public T39 GcashRecName { get; } public T40 IncExpire { get; } public T41 AssDownPlan { get; } public T42 AssTotMisc { get; }
		public T43 AssTotLab { get; } public T44 AssTotOther { get; } public T45 AssTotSupp { get; } public T46 AssTotDisc { get; } public T47 AssParentFee { get; } public T48 AssPrevBal { get; }
		public T49 AssDownFirstPay { get; } public T50 AssApproved { get; } public T51 AssStudSign { get; } public T52 AssStudNote { get; } public T53 AssStmtAcct { get; } public T54 AssShowTfAmt { get; }
		public T55 AssShowDue { get; } public T56 AssLongSize { get; } public T57 StudHideAssess { get; } public T58 StudHideStmtAcct { get; } public T59 DisableAssPdfStud { get; } public T60 DisableAssCertStud { get; }
		public T61 CoeHeight { get; } public T62 CoeTopMargin { get; } public T63 CorTopMargin { get; } public T64 CorShowLogo { get; } public T65 Year1Auto { get; } public T66 Year0Auto { get; }
		public T67 EditParentContact { get; } public T68 DpEnable { get; } public T69 DisableEnrollAuto { get; } public T70 AutoRegular { get; } public T71 NoRoundGrade { get; } public T72 NoMissGrade { get; }
		public T73 EnrollHideNoSched { get; } public T74 NoEvalNoEnroll { get; } public T75 RegOffice { get; } public T76 RegName { get; } public T77 RegPosition { get; } public T78 RegLgu { get; }
		public T79 RegAddr { get; } public T80 RegPhone { get; } public T81 RegWeb { get; } public T82 Autonomy { get; } public T83 AutonomyRes { get; } public T84 GradeCodes { get; }
		public T85 GradeCodeUnit { get; } public T86 TorLastLine { get; } public T87 IdleTimeout { get; } public T88 LicLms { get; }
		/// <summary>
		/// The parameter cc has the same name as the class. Inside the constructor the name refers
		/// to the parameter, which goes to Cc.
		/// </summary>
		public cc(T1 rowId, T2 cc, T3 name, T4 middleName, T5 capSep, T6 today, T7 appSettingsResult, T8 photo, T9 photoName, T10 govtCode, T11 schoolCode, T12 region, T13 division, T14 menu, T15 priv, T16 course, T17 courseCode, T18 courseName, T19 cLevel, T20 campus, T21 branchAddress, T22 mainCampus, T23 dept, T24 maxUnits, T25 sex, T26 birthDate, T27 curr, T28 currCode, T29 currName, T30 regular, T31 majorMinor, T32 checkPrereq, T33 enrollMinBal, T34 enrollChangeYear, T35 enrollBlockFailed, T36 expPayRec, T37 expPayRecName, T38 gcashRec, T39 gcashRecName, T40 incExpire, T41 assDownPlan, T42 assTotMisc, T43 assTotLab, T44 assTotOther, T45 assTotSupp, T46 assTotDisc, T47 assParentFee, T48 assPrevBal, T49 assDownFirstPay, T50 assApproved, T51 assStudSign, T52 assStudNote, T53 assStmtAcct, T54 assShowTfAmt, T55 assShowDue, T56 assLongSize, T57 studHideAssess, T58 studHideStmtAcct, T59 disableAssPdfStud, T60 disableAssCertStud, T61 coeHeight, T62 coeTopMargin, T63 corTopMargin, T64 corShowLogo, T65 year1Auto, T66 year0Auto, T67 editParentContact, T68 dpEnable, T69 disableEnrollAuto, T70 autoRegular, T71 noRoundGrade, T72 noMissGrade, T73 enrollHideNoSched, T74 noEvalNoEnroll, T75 regOffice, T76 regName, T77 regPosition, T78 regLgu, T79 regAddr, T80 regPhone, T81 regWeb, T82 autonomy, T83 autonomyRes, T84 gradeCodes, T85 gradeCodeUnit, T86 torLastLine, T87 idleTimeout, T88 licLms) {
			this.rowId=rowId; Cc=cc; Name=name; MiddleName=middleName; this.capSep=capSep; this.today=today;
			this.appSettingsResult=appSettingsResult; this.photo=photo; this.photoName=photoName; this.govtCode=govtCode; this.schoolCode=schoolCode; this.region=region;
			this.division=division; this.menu=menu; this.priv=priv; Course=course; CourseCode=courseCode; CourseName=courseName;
			CLevel=cLevel; this.campus=campus; this.branchAddress=branchAddress; MainCampus=mainCampus; Dept=dept; MaxUnits=maxUnits;
			Sex=sex; BirthDate=birthDate; Curr=curr; CurrCode=currCode; CurrName=currName; Regular=regular;
			MajorMinor=majorMinor; CheckPrereq=checkPrereq; EnrollMinBal=enrollMinBal; EnrollChangeYear=enrollChangeYear; EnrollBlockFailed=enrollBlockFailed; this.expPayRec=expPayRec;
			ExpPayRecName=expPayRecName; this.gcashRec=gcashRec; GcashRecName=gcashRecName; IncExpire=incExpire; AssDownPlan=assDownPlan; AssTotMisc=assTotMisc;
			AssTotLab=assTotLab; AssTotOther=assTotOther; AssTotSupp=assTotSupp; AssTotDisc=assTotDisc; AssParentFee=assParentFee; AssPrevBal=assPrevBal;
			AssDownFirstPay=assDownFirstPay; AssApproved=assApproved; AssStudSign=assStudSign; AssStudNote=assStudNote; AssStmtAcct=assStmtAcct; AssShowTfAmt=assShowTfAmt;
			AssShowDue=assShowDue; AssLongSize=assLongSize; StudHideAssess=studHideAssess; StudHideStmtAcct=studHideStmtAcct; DisableAssPdfStud=disableAssPdfStud; DisableAssCertStud=disableAssCertStud;
			CoeHeight=coeHeight; CoeTopMargin=coeTopMargin; CorTopMargin=corTopMargin; CorShowLogo=corShowLogo; Year1Auto=year1Auto; Year0Auto=year0Auto;
			EditParentContact=editParentContact; DpEnable=dpEnable; DisableEnrollAuto=disableEnrollAuto; AutoRegular=autoRegular; NoRoundGrade=noRoundGrade; NoMissGrade=noMissGrade;
			EnrollHideNoSched=enrollHideNoSched; NoEvalNoEnroll=noEvalNoEnroll; RegOffice=regOffice; RegName=regName; RegPosition=regPosition; RegLgu=regLgu;
			RegAddr=regAddr; RegPhone=regPhone; RegWeb=regWeb; Autonomy=autonomy; AutonomyRes=autonomyRes; GradeCodes=gradeCodes;
			GradeCodeUnit=gradeCodeUnit; TorLastLine=torLastLine; IdleTimeout=idleTimeout; LicLms=licLms;
		}
	}
	/// <summary>
	/// Its first 19 positions match cb one for one. The remaining eight are cb properties placed in
	/// a different order, starting with Dept at 20.
	/// </summary>
	public sealed class cd<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20, T21, T22, T23, T24, T25, T26, T27> {
		public T1 rowId { get; } public T2 Cc { get; } public T3 Name { get; } public T4 capSep { get; } public T5 today { get; } public T6 appSettingsResult { get; }
		public T7 photo { get; } public T8 photoName { get; } public T9 govtCode { get; } public T10 schoolCode { get; } public T11 region { get; } public T12 division { get; }
		public T13 menu { get; } public T14 priv { get; } public T15 period { get; } public T16 periodName { get; } public T17 termCode { get; } public T18 start { get; }
		public T19 age { get; } public T20 Dept { get; } public T21 campus { get; } public T22 branchAddress { get; } public T23 MainCampus { get; } public T24 GradeCodes { get; }
		public T25 GradeCodeUnit { get; } public T26 IdleTimeout { get; } public T27 LicLms { get; }
		public cd(T1 rowId, T2 cc, T3 name, T4 capSep, T5 today, T6 appSettingsResult, T7 photo, T8 photoName, T9 govtCode, T10 schoolCode, T11 region, T12 division, T13 menu, T14 priv, T15 period, T16 periodName, T17 termCode, T18 start, T19 age, T20 dept, T21 campus, T22 branchAddress, T23 mainCampus, T24 gradeCodes, T25 gradeCodeUnit, T26 idleTimeout, T27 licLms) {
			this.rowId=rowId; Cc=cc; Name=name; this.capSep=capSep; this.today=today; this.appSettingsResult=appSettingsResult;
			this.photo=photo; this.photoName=photoName; this.govtCode=govtCode; this.schoolCode=schoolCode; this.region=region; this.division=division;
			this.menu=menu; this.priv=priv; this.period=period; this.periodName=periodName; this.termCode=termCode; this.start=start;
			this.age=age; Dept=dept; this.campus=campus; this.branchAddress=branchAddress; MainCampus=mainCampus; GradeCodes=gradeCodes;
			GradeCodeUnit=gradeCodeUnit; IdleTimeout=idleTimeout; LicLms=licLms;
		}
	}
}
