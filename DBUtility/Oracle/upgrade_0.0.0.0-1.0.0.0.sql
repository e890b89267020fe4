-- PL/SQL types: text columns become Unicode.
ALTER TABLE tbl_Actions MODIFY (Name NVARCHAR2(64));
ALTER TABLE tbl_SocketConnections MODIFY (SiteName NVARCHAR2(255), UserName NVARCHAR2(255));
ALTER TABLE tbl_Transfers MODIFY (FileName NVARCHAR2(1024));
