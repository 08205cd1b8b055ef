-- Sample ERP database for the SQL Server stand-in: items and stock, item images, a table for
-- SQL imports, and the SAP Business One document tables that the SAPbobsCOM stand-in writes.
CREATE TABLE OITM (ItemCode TEXT PRIMARY KEY, ItemName TEXT, OnHand REAL);
INSERT INTO OITM VALUES ('A100', 'Widget', 12), ('B200', 'Gadget', 4), ('C300', 'Sprocket', 0);

CREATE TABLE OITW (ItemCode TEXT, WhsCode TEXT, OnHand REAL);
INSERT INTO OITW VALUES ('A100', '01', 10), ('A100', '02', 2), ('B200', '01', 4), ('C300', '01', 0);

CREATE TABLE ItemImages (Name TEXT, Image BLOB);
INSERT INTO ItemImages VALUES ('A100', X'89504E470D0A1A0A0000000D4948445200000002000000020802000000FDD49A730000001049444154789C63F8CFC000440C100A001FEE03FD8B5F14D40000000049454E44AE426082');

CREATE TABLE telrenix_import_test_table (Code TEXT, Description TEXT, Quantity INTEGER NOT NULL);

CREATE TABLE ORDR (DocEntry INTEGER PRIMARY KEY, DocNum INTEGER, CardCode TEXT, ShipToCode TEXT,
    DocDate TEXT, DocDueDate TEXT, SalesPersonCode INTEGER, DocumentsOwner INTEGER, DocCurrency TEXT,
    TransportationCode INTEGER, Confirmed INTEGER, Reference1 TEXT, DiscountPercent REAL, Comments TEXT,
    NumAtCard TEXT, U_Source TEXT);
CREATE TABLE RDR1 (DocEntry INTEGER, LineNum INTEGER, ItemCode TEXT, BackOrder INTEGER, Quantity REAL,
    UnitPrice REAL, Price REAL, DiscountPercent REAL, WarehouseCode TEXT, ShipToCode TEXT, CostingCode TEXT,
    CostingCode2 TEXT, CostingCode3 TEXT, CostingCode4 TEXT, CostingCode5 TEXT, Currency TEXT,
    BaseEntry INTEGER, BaseLine INTEGER, BaseType INTEGER);
CREATE TABLE OQUT AS SELECT * FROM ORDR WHERE 0;
CREATE TABLE QUT1 AS SELECT * FROM RDR1 WHERE 0;
CREATE TABLE ORIN AS SELECT * FROM ORDR WHERE 0;
CREATE TABLE RIN1 AS SELECT * FROM RDR1 WHERE 0;
INSERT INTO ORDR (DocEntry, DocNum, CardCode, DocDate, Comments) VALUES (1, 1001, 'C001', '2026-01-05', 'Opening order');
