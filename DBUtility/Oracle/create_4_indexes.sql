CREATE INDEX IX_SocketConnections_Time_stamp ON tbl_SocketConnections (Time_stamp);
CREATE INDEX IX_Transfers_ConnectionID ON tbl_Transfers (ConnectionID);
