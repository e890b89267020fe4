-- A transfer that never completed and has no status is aborted (status 2).
UPDATE tbl_Transfers SET Status = 2 WHERE Status = 0 AND Completed = 0;
