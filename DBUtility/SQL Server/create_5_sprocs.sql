-- T-SQL: the procedure that adds a group when it is new.
CREATE PROCEDURE sp_InsertTblGroups @GroupID INT, @Name NVARCHAR(255)
AS
BEGIN
  IF NOT EXISTS (SELECT 1 FROM tbl_Groups WHERE GroupID = @GroupID)
    INSERT INTO tbl_Groups (GroupID, Name) VALUES (@GroupID, @Name);
END
GO
