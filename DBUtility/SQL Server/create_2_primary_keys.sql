ALTER TABLE tbl_Actions ADD CONSTRAINT PK_Actions PRIMARY KEY (ActionID);
ALTER TABLE tbl_Groups ADD CONSTRAINT PK_Groups PRIMARY KEY (GroupID);
ALTER TABLE tbl_SocketConnections ADD CONSTRAINT PK_SocketConnections PRIMARY KEY (ConnectionID);
ALTER TABLE tbl_Transfers ADD CONSTRAINT PK_Transfers PRIMARY KEY (TransferID);
ALTER TABLE tbl_AdhocTransactions ADD CONSTRAINT PK_AdhocTransactions PRIMARY KEY (TransactionID);
