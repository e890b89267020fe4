-- T-SQL: text columns become Unicode.
ALTER TABLE tbl_Actions ALTER COLUMN Name NVARCHAR(64) NOT NULL;
ALTER TABLE tbl_SocketConnections ALTER COLUMN SiteName NVARCHAR(255);
ALTER TABLE tbl_SocketConnections ALTER COLUMN UserName NVARCHAR(255);
ALTER TABLE tbl_Transfers ALTER COLUMN FileName NVARCHAR(1024);
