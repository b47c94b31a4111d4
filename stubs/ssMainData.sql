-- Stand-in for the access-control database (ssMainData), as SQLite for the OLE DB stand-in in
-- OleDb.cs: the eleven tables that retrieveRequest reads, their columns in the order and types
-- that SafMSAccessQuery's rowdefs and comments give (INTEGER for SafInt32, TEXT for SafString,
-- no type for SafDoNotUse). Make a database with: sqlite3 ssMainData.db < ssMainData.sql
CREATE TABLE ssDoors (ID INTEGER, Sync TEXT, Name TEXT, IDController INTEGER, ReaderPhysical INTEGER,
  DeviceAddress INTEGER, Status INTEGER, GroupID INTEGER);
CREATE TABLE ssReaders (ID INTEGER, Sync TEXT, Name TEXT, IDController INTEGER, Settings INTEGER,
  Status INTEGER, TagholderGroup INTEGER, TagGroup INTEGER, PanicBehavior INTEGER);
CREATE TABLE ssController (ID INTEGER, Sync TEXT, Name TEXT, ControllerType INTEGER, SyncInterval INTEGER,
  HashCode INTEGER);
CREATE TABLE ssCounters (ID INTEGER, Sync TEXT, Name TEXT, Field4 INTEGER, Field5 INTEGER, Field6 INTEGER);
CREATE TABLE ssTagholders (ID INTEGER, Sync TEXT, Name TEXT, Validation TEXT, Field5 TEXT, Field6 TEXT,
  Field7 INTEGER, Field8 TEXT, Field9 INTEGER, Field10 INTEGER, Field11 TEXT);
CREATE TABLE ssInputs (ID INTEGER, Sync TEXT, Name TEXT, Address INTEGER, Field5, Field6, GroupID INTEGER,
  Door INTEGER, Code TEXT, Field10 INTEGER, Field11);
CREATE TABLE ssOutputs (ID INTEGER, Sync TEXT, Name TEXT, Address INTEGER, Field5, Field6, Field7 INTEGER,
  Door INTEGER, Controller INTEGER, Field10 INTEGER, Field11 TEXT, Field12 INTEGER, Field13);
CREATE TABLE ssZones (ID INTEGER, Sync TEXT, Name TEXT, Address INTEGER, MasterReader INTEGER, Field6,
  Field7 INTEGER, Field8);
CREATE TABLE ssDepartments (ID INTEGER, Sync INTEGER, Name TEXT, Field4 TEXT, Field5 INTEGER, Field6);
CREATE TABLE ssCompanies (ID INTEGER, Name TEXT, Field3 TEXT, Field4 TEXT, Field5 TEXT, Field6 TEXT,
  Field7 TEXT, Field8 INTEGER);
CREATE TABLE ssTagHolderTags (ID TEXT, Sync TEXT, Field3 INTEGER, Field4 INTEGER, Field5 INTEGER, Field6,
  Field7 TEXT);
