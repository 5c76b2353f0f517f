-- Tables of the SignalR hub's jobs (ServerHub), as its SQL names them.
-- Receipt numbers (NewReceiptNo, Command 'R'): the numbers handed out, a row a number, by document type
-- and campus (CAMPUSID stays empty when no campus is given), and the receipts that used them.
CREATE TABLE tbSch_RECEIPTCOUNTERS (
  DOCTYPE TINYINT UNSIGNED NOT NULL,
  CAMPUSID TINYINT UNSIGNED,
  COUNTER INT UNSIGNED NOT NULL,
  USERID SMALLINT UNSIGNED NOT NULL
);
CREATE TABLE tbSch_RECEIPTS (
  DOCTYPE TINYINT UNSIGNED NOT NULL,
  CAMPUSID TINYINT UNSIGNED,
  RECEIPTNO INT UNSIGNED NOT NULL
);
-- A student's subject rows (Command 'P'): their latest TimeStamp heads the cache file TFile.RebuildCache
-- writes from ID and TimeStamp.
CREATE TABLE tbSch_Sub (
  ID INT UNSIGNED NOT NULL PRIMARY KEY,
  StudentId INT UNSIGNED NOT NULL,
  TimeStamp DATETIME NOT NULL
);
-- The same jobs through XSqlController.XCommand: 'A' hands out a person's next TorNo (People, PeopleTorNo),
-- 'R' the next receipt number of a document type (Receipts) and records it in the user's runno row.
CREATE TABLE People (
  PersonID INT UNSIGNED NOT NULL PRIMARY KEY,
  TorNo INT NOT NULL DEFAULT 0,
  Par INT NOT NULL DEFAULT 0,
  Absent INT NOT NULL DEFAULT 0
);
CREATE TABLE PeopleTorNo (
  PersonID INT UNSIGNED NOT NULL,
  `Level` INT NOT NULL DEFAULT 0,
  TorNo INT NOT NULL,
  `Time` INT NOT NULL DEFAULT 0
);
CREATE TABLE Receipts (
  DocType TINYINT UNSIGNED NOT NULL,
  CampusId TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `No` INT UNSIGNED NOT NULL,
  `Time` INT UNSIGNED,
  MasterNo INT UNSIGNED NOT NULL DEFAULT 0
);
CREATE TABLE runno (
  DocType TINYINT UNSIGNED NOT NULL,
  CampusId TINYINT UNSIGNED NOT NULL DEFAULT 0,
  UserId SMALLINT UNSIGNED NOT NULL,
  `Date` DATE,
  `Time` TIME,
  `No` INT UNSIGNED NOT NULL DEFAULT 0
);
