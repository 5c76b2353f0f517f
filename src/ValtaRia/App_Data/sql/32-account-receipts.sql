-- Tables of the account reports and e-payments (AccountController), named as src/ValtaRia/AccountSchema.cs names them.
-- Receipts (Rcp) and their lines by fee and fund (RcpDet); dates are day numbers (TDate.Now).
CREATE TABLE `Rcp` (
  `Receipt` INT UNSIGNED NOT NULL,
  `Sub` INT UNSIGNED NOT NULL,
  `Date` INT NOT NULL DEFAULT 0,
  `PrintDate` INT NOT NULL DEFAULT 0,
  `Period` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `Cancelled` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  PRIMARY KEY (`Receipt`, `Sub`)
);
CREATE TABLE `RcpDet` (
  `Receipt` INT UNSIGNED NOT NULL,
  `Sub` INT UNSIGNED NOT NULL,
  `Fee` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `Fund` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `Amount` DECIMAL(12,2) NOT NULL DEFAULT 0,
  `Coa` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `Service` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  KEY (`Receipt`, `Sub`)
);
-- A student's bill of a period.
CREATE TABLE `SubBill` (
  `Sub` INT UNSIGNED NOT NULL,
  `Period` SMALLINT UNSIGNED NOT NULL,
  `CompTag` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `DueDate` INT NOT NULL DEFAULT 0,
  `Balance` DECIMAL(12,2) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Sub`, `Period`)
);
-- Document settings the receipt list shows.
CREATE TABLE `DocInfo` (
  `Div` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `DocFund` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `DocSvc` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `DocInfo1` VARCHAR(255) NOT NULL DEFAULT '',
  `DocInfo2` VARCHAR(255) NOT NULL DEFAULT '',
  `DocInfo3` VARCHAR(255) NOT NULL DEFAULT ''
);
-- Forms of the cash disbursements; type 1 are the e-payment forms.
CREATE TABLE `Cds` (
  `Form` VARCHAR(60) NOT NULL,
  `CashAdvance` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `Type` TINYINT UNSIGNED NOT NULL DEFAULT 0
);
-- Payments sent by the students (exppay), and the e-wallet ledger those into a bank's e-wallet go to.
CREATE TABLE `ExpPay` (
  `Id` BIGINT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Date` INT NOT NULL DEFAULT 0,
  `Receipt` INT UNSIGNED NOT NULL DEFAULT 0,
  `Sub` INT UNSIGNED NOT NULL,
  `Province` VARCHAR(60) NOT NULL DEFAULT '',
  `Payment` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `ControlNo` VARCHAR(60) NOT NULL DEFAULT '',
  `Sender` VARCHAR(120) NOT NULL DEFAULT '',
  `Bank` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `PayTo` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `Amount` DECIMAL(12,2) NOT NULL DEFAULT 0,
  `EPayPic` INT UNSIGNED NOT NULL DEFAULT 0
);
CREATE TABLE `EWallet` (
  `Id` BIGINT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Trans` BIGINT NOT NULL DEFAULT 0,
  `Date` INT NOT NULL DEFAULT 0,
  `Sub` INT UNSIGNED NOT NULL,
  `Payment` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `Amount` DECIMAL(12,2) NOT NULL DEFAULT 0
);
