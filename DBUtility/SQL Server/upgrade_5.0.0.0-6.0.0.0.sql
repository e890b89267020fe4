-- A completed transfer is finished (status 1).
UPDATE tbl_Transfers SET Status = 1 WHERE Completed = 1 AND Status <> 1;
