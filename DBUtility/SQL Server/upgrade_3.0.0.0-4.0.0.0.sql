DROP TABLE tbl_ResultCodes;
