-- Read by TWebUtil.Initialize at start-up: the primary company's licence, and the upgrade rows
-- that must hold a connection upgrade newer than the program's TApp.UpgradeVersion.
CREATE TABLE companies (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(255) NOT NULL DEFAULT '',
  is_primary TINYINT(1) NOT NULL DEFAULT 0,
  license VARCHAR(1024) NOT NULL DEFAULT ''
);
CREATE TABLE software_upgrades (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  version VARCHAR(20) NOT NULL,
  url VARCHAR(255) NOT NULL DEFAULT '',
  is_connection TINYINT(1) NOT NULL DEFAULT 0
);
-- Program.ExecOnceAtStartup numbers the grade remarks from this table.
CREATE TABLE dbtable_41 (
  id TINYINT UNSIGNED NOT NULL PRIMARY KEY,
  dbtable_index VARCHAR(10) NOT NULL DEFAULT ''
);
