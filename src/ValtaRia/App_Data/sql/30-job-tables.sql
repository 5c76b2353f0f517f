-- Tables of the jobs, as their SQL names them.
-- Gate log (AdminController.AccountsInOut): who passed which gate (IO) when (dt), and why.
CREATE TABLE login (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  sub INT UNSIGNED NOT NULL,
  dt INT UNSIGNED NOT NULL,
  IO TINYINT UNSIGNED NOT NULL DEFAULT 0,
  remark INT UNSIGNED NOT NULL DEFAULT 0
);
CREATE TABLE app_utility (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Remarks VARCHAR(255) NOT NULL DEFAULT ''
);
CREATE TABLE students (
  id INT UNSIGNED NOT NULL PRIMARY KEY
);
-- LMS answers (LmsController): an answer's attachment, and the saved answers of a test, one row
-- a test item (REPLACE keys them by answer sheet and item).
CREATE TABLE lmsansresult (
  Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Attach VARCHAR(255) NOT NULL DEFAULT ''
);
CREATE TABLE lmstestansresult (
  Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TestAnsId INT UNSIGNED NOT NULL,
  TestItemId INT UNSIGNED NOT NULL,
  Score TINYINT UNSIGNED NOT NULL DEFAULT 0,
  CanvasEdited TINYINT UNSIGNED NOT NULL DEFAULT 0,
  AnsDoc VARCHAR(255) NOT NULL DEFAULT '',
  UNIQUE KEY (TestAnsId, TestItemId)
);
CREATE TABLE lmstestansresultdetail (
  Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TestResultId INT UNSIGNED NOT NULL,
  TestItemId INT UNSIGNED NOT NULL,
  AnsDoc VARCHAR(255) NOT NULL DEFAULT '',
  Score TINYINT UNSIGNED NOT NULL DEFAULT 0,
  DetailsSaved TINYINT UNSIGNED NOT NULL DEFAULT 0,
  UNIQUE KEY (TestResultId, TestItemId)
);
-- When a student last opened a resource (AdminController.SaveResOpened); dt orders the rows.
CREATE TABLE reslog (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  sub INT UNSIGNED NOT NULL,
  resource SMALLINT UNSIGNED NOT NULL,
  period SMALLINT UNSIGNED NOT NULL,
  LastDate INT NOT NULL,
  dt TIMESTAMP(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
);
