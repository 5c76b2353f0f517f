-- Tables of the Admin, Admission and LMS jobs, as their SQL names them.
-- A school's name and its school years (AdminController.UsageSummary reads them in each
-- database named <Database>_<suffix>).
CREATE TABLE school_setup (
  Region VARCHAR(255) NOT NULL DEFAULT '',
  Acronym VARCHAR(255) NOT NULL DEFAULT ''
);
CREATE TABLE school_years (
  DtNum INT NOT NULL
);
-- The activity log that AdminController.UserAct reads: a user's entry, and the act and subject
-- it was on (SecureId is the entry's HlId; LogAct an app_utility id).
CREATE TABLE loghistory (
  HlId INT UNSIGNED NOT NULL,
  HlType TINYINT UNSIGNED NOT NULL,
  LogType TINYINT UNSIGNED NOT NULL,
  Info VARCHAR(255) NOT NULL DEFAULT '',
  Dt INT NOT NULL
);
CREATE TABLE logsys_history (
  SecureId INT UNSIGNED NOT NULL,
  LogAct TINYINT UNSIGNED NOT NULL,
  SideId INT UNSIGNED NOT NULL
);
-- A student's enrolment number in a period, and the subjects enrolled under it.
CREATE TABLE EnrollNo (
  EnrollNo INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Sub INT UNSIGNED NOT NULL,
  Period SMALLINT UNSIGNED NOT NULL
);
CREATE TABLE EnrolledSubject (
  EnrollNo INT UNSIGNED NOT NULL,
  Subject INT UNSIGNED NOT NULL,
  subj_class INT UNSIGNED NOT NULL DEFAULT 0
);
-- A class of a period and section, and its schedule rows (AdminController.MergeClass).
CREATE TABLE subj_class (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  period SMALLINT UNSIGNED NOT NULL,
  section SMALLINT UNSIGNED NOT NULL,
  MergeParentId INT UNSIGNED NOT NULL DEFAULT 0
);
CREATE TABLE subj_sched (
  subj_class INT UNSIGNED NOT NULL,
  subject INT UNSIGNED NOT NULL,
  Instructor SMALLINT UNSIGNED NOT NULL,
  Day TINYINT UNSIGNED NOT NULL,
  Start TINYINT UNSIGNED NOT NULL,
  End TINYINT UNSIGNED NOT NULL,
  Lab TINYINT UNSIGNED NOT NULL DEFAULT 0,
  No TINYINT UNSIGNED NOT NULL
);
-- AdminController.EnrollCleanup: deletes a period's enrolment numbers that have no enrolled
-- subject, of one student (pSub) or of all (0); the caller answers the rows deleted.
DELIMITER //
CREATE PROCEDURE proc_enrollno_cleanup(IN pPeriod SMALLINT UNSIGNED, IN pSub INT UNSIGNED)
BEGIN
  DELETE FROM EnrollNo WHERE Period=pPeriod AND (pSub=0 OR Sub=pSub)
    AND NOT EXISTS (SELECT 1 FROM EnrolledSubject WHERE EnrolledSubject.EnrollNo=EnrollNo.EnrollNo);
END //
DELIMITER ;
-- Id number formats of a campus and level, and the curriculum of a period, each open between
-- two day numbers (AdmissionController.IdNoFormatCurr2).
CREATE TABLE ID_NO_PREFIX (
  CAMPUS TINYINT UNSIGNED NOT NULL,
  LEVEL TINYINT UNSIGNED NOT NULL,
  FORMAT VARCHAR(40) NOT NULL DEFAULT '',
  PERIOD SMALLINT UNSIGNED NOT NULL,
  START INT NOT NULL,
  END INT NOT NULL
);
CREATE TABLE ADM_PERIOD_CURR (
  PERIOD SMALLINT UNSIGNED NOT NULL,
  CURR SMALLINT UNSIGNED NOT NULL,
  START INT NOT NULL,
  END INT NOT NULL
);
-- LMS tests (LmsController): a test, a student's answer sheet of it, a checked canvas answer,
-- a class meeting and the attendance of a class day.
CREATE TABLE lmstest (
  Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Url VARCHAR(255) NOT NULL DEFAULT '',
  Name VARCHAR(255) NOT NULL DEFAULT '',
  SchedId INT UNSIGNED NOT NULL DEFAULT 0
);
CREATE TABLE lmstestans (
  Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ClassId INT UNSIGNED NOT NULL,
  TestId INT UNSIGNED NOT NULL,
  SubId INT UNSIGNED NOT NULL,
  MemberIds VARCHAR(255) NOT NULL DEFAULT '',
  EndDate INT NOT NULL DEFAULT 0
);
-- A subject's test items, and the items of a test (DeleteTestItemDuplicates).
CREATE TABLE lmstestitem (
  Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  SubId SMALLINT UNSIGNED NOT NULL,
  Code VARCHAR(20) NOT NULL,
  Active TINYINT UNSIGNED NOT NULL DEFAULT 1
);
CREATE TABLE lmstestdetail (
  Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TestItemId INT UNSIGNED NOT NULL
);
CREATE TABLE lmstestanswer (
  Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Score TINYINT UNSIGNED NOT NULL DEFAULT 0,
  AnsDoc VARCHAR(255) NOT NULL DEFAULT '',
  DetailsSaved TINYINT UNSIGNED NOT NULL DEFAULT 0
);
CREATE TABLE lmsmeetsch (
  Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ClassId INT UNSIGNED NOT NULL,
  InstId SMALLINT UNSIGNED NOT NULL,
  Date INT NOT NULL,
  StartTime TINYINT UNSIGNED NOT NULL,
  EndTime TINYINT UNSIGNED NOT NULL,
  InstNo TINYINT UNSIGNED NOT NULL,
  Status TINYINT UNSIGNED NOT NULL,
  Test MEDIUMINT UNSIGNED NOT NULL
);
CREATE TABLE lmsschatt (
  ClassId INT UNSIGNED NOT NULL,
  Date INT NOT NULL,
  Start TINYINT UNSIGNED NOT NULL,
  Stop TINYINT UNSIGNED NOT NULL,
  Total TINYINT UNSIGNED NOT NULL,
  PRIMARY KEY (ClassId, Date)
);
-- A student's answer sheet number of a class test, kept in the database main (Lms.NewTestAnsId),
-- and a test item's correct answer, which Lms.CopyTestAns copies to another test of the class and
-- marks in the results.
CREATE TABLE main.LmsTestAns (
  AnsId INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Date INT NOT NULL,
  Class INT UNSIGNED NOT NULL,
  TestId MEDIUMINT UNSIGNED NOT NULL,
  Subject INT UNSIGNED NOT NULL,
  Total TINYINT UNSIGNED NOT NULL,
  TestItem INT UNSIGNED NOT NULL DEFAULT 0,
  Correct TINYINT UNSIGNED NOT NULL DEFAULT 0
);
CREATE TABLE main.LmsTestResult (
  AnsId INT UNSIGNED NOT NULL,
  Correct TINYINT UNSIGNED NOT NULL
);
