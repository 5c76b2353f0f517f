-- Tables of the account jobs (AccountController), named as src/ValtaRia/AccountSchema.cs names them.
CREATE TABLE `Track` (
  `Seq` INT NOT NULL,
  `Name` VARCHAR(120) NOT NULL DEFAULT '',
  `Date` INT NOT NULL DEFAULT 0,
  KEY (`Seq`)
);
-- Assessment lines: a student's fees of a period (assbyfee, subjectcharges, mergeassessno).
CREATE TABLE `Ass` (
  `Sub` INT UNSIGNED NOT NULL,
  `Period` SMALLINT UNSIGNED NOT NULL,
  `Fee` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `Amount` DECIMAL(12,2) NOT NULL DEFAULT 0,
  `Date` INT NOT NULL DEFAULT 0,
  `Validated` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `AdjNo` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  KEY (`Sub`, `Period`)
);
-- Assessment details of a period; copyassdet copies every column but Period.
CREATE TABLE `AssDet` (
  `Period` SMALLINT UNSIGNED NOT NULL,
  `Fee` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `Amount` DECIMAL(12,2) NOT NULL DEFAULT 0,
  KEY (`Period`)
);
-- Numbered details of an account (coamaxno).
CREATE TABLE `CoaDet` (
  `Coa` SMALLINT UNSIGNED NOT NULL,
  `No` INT NOT NULL,
  KEY (`Coa`)
);
-- E-payments by receipt number, verified by epayverify.
CREATE TABLE `EPay` (
  `ReceiptNo` INT UNSIGNED NOT NULL PRIMARY KEY,
  `Verifier` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `VerifiedTo` DATETIME NULL,
  `Status` TINYINT UNSIGNED NOT NULL DEFAULT 0
);
-- Payments uploaded for failed subjects (failedsubjpayment, failedsubjpaymentverify).
CREATE TABLE `FailedSubjPay` (
  `Id` INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Sub` INT UNSIGNED NOT NULL,
  `Period` SMALLINT UNSIGNED NOT NULL,
  `ReceiptNo` INT UNSIGNED NOT NULL DEFAULT 0,
  `Amount` DECIMAL(12,2) NOT NULL DEFAULT 0,
  `ReceiptPic` INT UNSIGNED NOT NULL DEFAULT 0,
  `UploadedOn` DATETIME NOT NULL,
  `Verifier` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `VerifiedOn` DATETIME NULL
);
-- Discount (grant) tags of students by period (grantenrolled).
CREATE TABLE `StdTag` (
  `Sub` INT UNSIGNED NOT NULL,
  `Period` SMALLINT UNSIGNED NOT NULL,
  `Grantee` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `DiscCode` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `ValidDate` INT NOT NULL DEFAULT 0,
  `ValidUser` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  KEY (`Sub`, `Period`)
);
-- Enrolled students and their grants (api/account/increment-grant). Its statements name the level and
-- discount columns two ways each (levelid/level_id, sidediscount/side_discount_ratio): both are here.
CREATE TABLE current_ob (
  enroll_no INT UNSIGNED NOT NULL PRIMARY KEY,
  period SMALLINT UNSIGNED NOT NULL,
  levelid TINYINT UNSIGNED NOT NULL DEFAULT 0,
  classid SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  year TINYINT UNSIGNED NOT NULL DEFAULT 0,
  scholar TINYINT UNSIGNED NOT NULL DEFAULT 0,
  sidediscount SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  side_discount_ratio SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  validated TINYINT UNSIGNED NOT NULL DEFAULT 0,
  forloc TINYINT UNSIGNED NOT NULL DEFAULT 0,
  dateval INT NOT NULL DEFAULT 0
);
CREATE TABLE enroll_info (
  enroll_no INT UNSIGNED NOT NULL PRIMARY KEY,
  period SMALLINT UNSIGNED NOT NULL,
  course_id SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  levelid TINYINT UNSIGNED NOT NULL DEFAULT 0,
  level_id TINYINT UNSIGNED NOT NULL DEFAULT 0,
  course_year TINYINT UNSIGNED NOT NULL DEFAULT 0,
  regular TINYINT UNSIGNED NOT NULL DEFAULT 0,
  scholarship TINYINT UNSIGNED NOT NULL DEFAULT 0,
  section VARCHAR(20) NOT NULL DEFAULT '',
  `rowOrder` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `user` SMALLINT UNSIGNED NOT NULL DEFAULT 0
);
