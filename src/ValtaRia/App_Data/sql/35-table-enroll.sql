-- Tables of the TableController and EnrollController jobs, as their SQL names them.
-- The user action log (TSql.UserAct), written when a request's ActForm is not 0.
CREATE TABLE `_tranlog` (
  `recoId` INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `recoTranType` INT UNSIGNED NOT NULL,
  `recoTranRefer` TINYINT UNSIGNED NOT NULL,
  `recoFormType` TINYINT UNSIGNED NOT NULL,
  `recoFormAct` TINYINT UNSIGNED NOT NULL,
  `recoRecordId` INT UNSIGNED NOT NULL,
  `recoInformation` VARCHAR(255) NOT NULL DEFAULT '',
  `recoTimeUtc` INT NOT NULL
);
-- Document numbers given out by newtranno, per document type and user.
CREATE TABLE `DocTran` (
  `DocType` TINYINT UNSIGNED NOT NULL,
  `User` SMALLINT UNSIGNED NOT NULL,
  `DocNo` INT UNSIGNED NOT NULL
);
-- Signatories of a user's forms (getsignatories, savesignatories): the table is named
-- `.miscs.user-signatories` in the program's database.
CREATE TABLE `.miscs.user-signatories` (
  `user` INT UNSIGNED,
  `act_type` TINYINT UNSIGNED NOT NULL,
  `act_form` TINYINT UNSIGNED NOT NULL,
  `level` TINYINT UNSIGNED NOT NULL,
  `no` TINYINT UNSIGNED NOT NULL,
  `name` VARCHAR(120) NOT NULL DEFAULT '',
  `position` VARCHAR(120) NOT NULL DEFAULT '',
  `heading` VARCHAR(120) NOT NULL DEFAULT '',
  `width` SMALLINT UNSIGNED NOT NULL DEFAULT 0
);
-- Row 1 holds the letters' version number in Remark (setletterversion).
CREATE TABLE `DAYBOOK_MANAGER` (
  `Id` INT UNSIGNED NOT NULL PRIMARY KEY,
  `Remark` VARCHAR(255) NOT NULL DEFAULT ''
);
-- A student's enlistment for a term, and its subjects (enlist).
CREATE TABLE `enlistment_detail` (
  `Id` INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Student` INT UNSIGNED NOT NULL,
  `Term` SMALLINT UNSIGNED NOT NULL,
  `Year` TINYINT UNSIGNED NOT NULL,
  `DateAssessed` INT NOT NULL
);
CREATE TABLE `enlistment_subject` (
  `Id` INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Enlistment` INT UNSIGNED NOT NULL,
  `Subject` SMALLINT UNSIGNED NOT NULL
);
-- A period's classes, their schedules and offerings, and the periods whose schedule was copied
-- (copysched).
CREATE TABLE `tblClass` (
  `Class` INT UNSIGNED NOT NULL PRIMARY KEY,
  `Period` SMALLINT UNSIGNED NOT NULL,
  `Term` TINYINT UNSIGNED NOT NULL,
  `Subject` SMALLINT UNSIGNED NOT NULL,
  `SubjectTo` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `Section` VARCHAR(20) CHARACTER SET latin1 NOT NULL DEFAULT '',
  `SectionFrom` VARCHAR(20) NOT NULL DEFAULT '',
  `ClassFrom` INT UNSIGNED NOT NULL DEFAULT 0
);
CREATE TABLE `tblClassSched` (
  `Class` INT UNSIGNED NOT NULL
);
CREATE TABLE `tblClassOffering` (
  `Class` INT UNSIGNED NOT NULL,
  `ClassSub` INT UNSIGNED NOT NULL
);
CREATE TABLE `tblClassSchedLock` (
  `Period` SMALLINT UNSIGNED NOT NULL,
  `Createdby` VARCHAR(20) NOT NULL,
  `Created` DATETIME NOT NULL
);
