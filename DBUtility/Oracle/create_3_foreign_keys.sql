ALTER TABLE tbl_Transfers ADD CONSTRAINT FK_Transfers_SocketConnections FOREIGN KEY (ConnectionID) REFERENCES tbl_SocketConnections (ConnectionID);
ALTER TABLE tbl_Transfers ADD CONSTRAINT FK_Transfers_Actions FOREIGN KEY (ActionID) REFERENCES tbl_Actions (ActionID);
ALTER TABLE tbl_AdhocTransactionFiles ADD CONSTRAINT FK_AdhocTransactionFiles FOREIGN KEY (TransactionID) REFERENCES tbl_AdhocTransactions (TransactionID);
