-- Tables of the account jobs (AccountController), named as src/ValtaRia/AccountSchema.cs names them.
CREATE TABLE `Track` (
  `Seq` INT NOT NULL,
  `Name` VARCHAR(120) NOT NULL DEFAULT '',
  `Date` INT NOT NULL DEFAULT 0,
  KEY (`Seq`)
);
