-- The rows that start-up reads. The licence column holds no valid key: the licence check refuses.
INSERT INTO companies (name, is_primary, license) VALUES ('School', 1, '');
INSERT INTO software_upgrades (version, url, is_connection) VALUES ('2022.12.11', '', 1);
-- SETUP row 1: DpFeeComp is numeric; DpPassword, DpFeeDstc, Company and Address are read through
-- TSecurity.Decrypt256Ex, which gives back a value that is not cipher text as it is.
INSERT INTO SETUP (Id, Company, Address, TelNo, DpEnable, DpMerchantId, DpPassword, DpSubDomain, DpFeeComp, DpFeeDstc, LicLms)
VALUES (1, 'School', 'Address', '000-0000', '0', '', '', 'test', '0', '0', '');
INSERT INTO CAMPUS (Id, Code, Name, ShortName, Address, TelNo) VALUES (1, 'MAIN', 'Main Campus', 'Main', 'Address', '000-0000');
