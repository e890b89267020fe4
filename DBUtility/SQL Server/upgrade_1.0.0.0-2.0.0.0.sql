-- T-SQL: the tables move from the user's schema to dbo.
ALTER SCHEMA dbo TRANSFER &SchemaName.tbl_Actions;
ALTER SCHEMA dbo TRANSFER &SchemaName.tbl_SocketConnections;
ALTER SCHEMA dbo TRANSFER &SchemaName.tbl_Transfers;
ALTER SCHEMA dbo TRANSFER &SchemaName.tbl_ResultCodes;
