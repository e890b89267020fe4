-- A finished transfer is completed.
UPDATE tbl_Transfers SET Completed = 1 WHERE Status = 1 AND Completed = 0;
