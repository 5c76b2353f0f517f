namespace ValtaRia.Controllers {
	// The statements and names that AdmissionController reads. An application is a row of
	// ADM_APPLY; a passed application gets a student row (SUB) that its SUB column points at.
	internal static class Sql {
		public const string		Field_Id = "Id", Field_MappedUserId = "UserId", Field_ServiceFile = "ServiceFile", Field_Date = "Date",
								Field_LastName = "LastName", Field_FirstName = "FirstName", Field_MiddleName = "MiddleName", Field_BirthDate = "BirthDate",
								Field_Start = "Start", Field_End = "End", Field_Status = "Status", Field_ControlNo = "ControlNo", Field_Sex = "Sex",
								Field_HomeStreet = "HomeStreet", Field_HomeAddress = "HomeAddress", Field_Level = "Level", Field_Dept = "Dept",
								Field_FirstCourse = "FirstCourse", Field_FirstCurriculum = "FirstCurriculum", Field_IsTransferee = "IsTransferee",
								Field_IsNotTransferee = "IsNotTransferee", Field_PeriodCreated = "PeriodCreated";
		public const string		And = ",";
		public const string		FmtCategoryExists = "A student account for {0} already exists.";

		// Students made from the applications that a user passed: student id, application id.
		public const string		Select_AdmResetPassed = "SELECT SUB, ID FROM ADM_APPLY WHERE USER=?UserId AND SUB<>0";
		// Any enrolment of the application's student; none means the student can be reset.
		public const string		Select_AdmSvcEFileId = "SELECT SUB_ENROLL.ID FROM SUB_ENROLL INNER JOIN ADM_APPLY ON SUB_ENROLL.SUB=ADM_APPLY.SUB WHERE ADM_APPLY.ID=?Id LIMIT 1";
		public const string		Select_AdmSvcEFileIdsFromAccnt = "SELECT STUD_DOC.ID FROM STUD_DOC INNER JOIN ADM_APPLY ON STUD_DOC.SUB=ADM_APPLY.SUB WHERE ADM_APPLY.ID=?Id";
		public const string		Delete_AdmSvcEFileIdsFromAccnt = "DELETE STUD_DOC FROM STUD_DOC INNER JOIN ADM_APPLY ON STUD_DOC.SUB=ADM_APPLY.SUB WHERE ADM_APPLY.ID=?Id";
		public const string		Delete_AdmSvcEFileId = "DELETE FROM SUB WHERE ID=?ServiceFile";
		public const string		Update_AdmSvcEFileArrId = "UPDATE ADM_APPLY SET SUB=0, EXAM_REMARK=0 WHERE ID=?Id";
		// Moves an application to its second choice of course.
		public const string		Update_AdmSvcEFileRemark = "UPDATE ADM_APPLY SET COURSE=COURSE2, COURSE2=0 WHERE ID=?Id AND COURSE2<>0";
		public const string		Select_AdmSvcEFileIdByName = "SELECT ID FROM ADM_APPLY WHERE LAST_NAME=?LastName AND FIRST_NAME=?FirstName AND MIDDLE_NAME=?MiddleName AND BIRTH_DATE=?BirthDate LIMIT 1";
		// Campus, level, id number format and period of the prefixes open on a date; then the
		// curriculum of each period.
		public const string		Select_AdmIdNoFormatPeriodAndCurr = "SELECT CAMPUS, LEVEL, FORMAT, PERIOD FROM ID_NO_PREFIX WHERE ?Date BETWEEN START AND END ORDER BY CAMPUS, LEVEL";
		public const string		Select_AdmPeriodCurrsFrom = "SELECT PERIOD, CURR FROM ADM_PERIOD_CURR WHERE ?Date BETWEEN START AND END ORDER BY PERIOD, CURR";
		// Exam results between two exam dates: the caller fills campus (2), courses (3, 19, 20),
		// country (9), user (18 or 17), passing scores and departments from the lookups.
		public const string		Select_AdmSvcSchlPssed = "SELECT ID, CONTROL_NO, '', COURSE, LAST_NAME, FIRST_NAME, MIDDLE_NAME, SEX, BIRTH_DATE, COUNTRY, EXAM_DATE, EXAM_SCORE, EXAM_REMARK, STATUS, LEVEL, DEPT, CURR, PERIOD, USER, '', '', COURSE, COURSE2, COURSE3, EXAM_SCHED, '', '', '', '', '', '', '', SUB, DATE, CAMPUS FROM ADM_APPLY WHERE EXAM_DATE BETWEEN ?Start AND ?End AND EXAM_REMARK IN (1,2,3) AND STATUS=?Status";
		public const string		Select_AdmSvcSchlFlsed = "SELECT ID, CONTROL_NO, '', COURSE, LAST_NAME, FIRST_NAME, MIDDLE_NAME, SEX, BIRTH_DATE, COUNTRY, EXAM_DATE, EXAM_SCORE, EXAM_REMARK, STATUS, LEVEL, DEPT, CURR, USER, COURSE2, COURSE3, DATE, CAMPUS FROM ADM_APPLY WHERE EXAM_DATE BETWEEN ?Start AND ?End AND EXAM_REMARK NOT IN (1,2,3) AND STATUS=?Status";
		public const string		Select_AdmSvcSchlCountxEnd = " ORDER BY ";
		public const string		Select_AdmSvcEFileFromSchedSettingResultNameExamines = "SELECT * FROM ADM_APPLY WHERE CONTROL_NO=?ControlNo AND STATUS NOT IN (";
	}

	internal static class Status {
		public const byte		SvcEFile_Enrolled = 4, SvcEFile_Waitlisted = 5, SvcEFile_Blocked = 6, SvcEFile_Rejected = 7;
	}

	internal static class Susc {
		public const string		TransferToDeptCourse = "Moved to the second course: application ";
	}

	internal static partial class Tools {
		public const string		InsertStudAcct_Personal_Addr_Ssnp_Scfp_Pref = "UPDATE SUB SET SEX=?Sex, BIRTH_DATE=?BirthDate, HOME_STREET=?HomeStreet, HOME_ADDRESS=?HomeAddress, LEVEL=?Level, DEPT=?Dept, COURSE=?FirstCourse, CURR=?FirstCurriculum, TRANSFEREE=?IsTransferee, FRESHMAN=?IsNotTransferee, PERIOD=?PeriodCreated, DATE=?Date WHERE ID=?Id";
	}

	internal static class Tmp {
		internal static class Curr {
			// Gives a reset student's documents back to the application: "UPDATE <db>.id_doc ...".
			public const string	Update_ControlNoKeyId_1 = "UPDATE ", Update_ControlNoKeyId_2 = ".id_doc SET SUB=0 WHERE ID=?ServiceFile";
		}
	}
}
