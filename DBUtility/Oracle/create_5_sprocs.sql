-- PL/SQL: the procedure that adds a group when it is new.
CREATE OR REPLACE PROCEDURE sp_InsertTblGroups (pGroupID IN INTEGER, pName IN NVARCHAR2) AS
BEGIN
  INSERT INTO tbl_Groups (GroupID, Name) SELECT pGroupID, pName FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM tbl_Groups WHERE GroupID = pGroupID);
END;
/
