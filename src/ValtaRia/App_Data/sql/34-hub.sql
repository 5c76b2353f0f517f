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
