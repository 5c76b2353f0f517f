-- The rows that start-up reads. The licence column holds no valid key: the licence check refuses.
INSERT INTO companies (name, is_primary, license) VALUES ('School', 1, '');
INSERT INTO software_upgrades (version, url, is_connection) VALUES ('2022.12.11', '', 1);
-- SETUP row 1: DpFeeComp is numeric; DpPassword (''), DpFeeDstc ('0'), Company ('School') and
-- Address ('Address') are stored as TSecurity.Encrypt256Ex makes them, for Decrypt256Ex.
INSERT INTO SETUP (Id, Company, Address, TelNo, DpEnable, DpMerchantId, DpPassword, DpSubDomain, DpFeeComp, DpFeeDstc, LicLms)
VALUES (1, 'r666fF7hbe76S7+S2FBpFeSy0O1o1+Ca4dlDtzukWEM=', '/8gmIl6BFY36EaFUVT4Qx5ZF8ZIwGe40JcAEZWw3uu8=', '000-0000', '0', '', 'GYPZWTbDHwHVqX37l9AG5NMgEBiF7lpACY6uzw9BCeE=', 'test', '0', 'EeY8gXiAUQQeHyHxp4/5su2HOo+kHsFntxei4QXf/i4=', '');
-- ExecOnceAtStartup's grade remark numbers.
INSERT INTO dbtable_41 (id, dbtable_index) VALUES (1, '1'), (2, '2'), (3, '3');
INSERT INTO CAMPUS (Id, Code, Name, ShortName, Address, TelNo) VALUES (1, 'MAIN', 'Main Campus', 'Main', 'Address', '000-0000');
