-- Schema of a test-results database, source of the archive: the tables and views that
-- SQLServerDMO.TransferSchema copies and TransferData fills.
CREATE TABLE Applications_MD (AppId INTEGER, Name TEXT);
CREATE TABLE StatSourceTypes_MD (StatSourceTypeId INTEGER, AppId INTEGER, Name TEXT);
CREATE TABLE Stats_MD (StatId INTEGER, StatSourceTypeId INTEGER, Name TEXT);
CREATE TABLE SchemaVersions (SeqNum INTEGER, Major INTEGER, Minor INTEGER, Revision INTEGER, UpdatedOn DATETIME, ChangeId TEXT, Notes TEXT);
CREATE TABLE TestResult (TestResultId INTEGER PRIMARY KEY, AppId INTEGER, TestXml TEXT, AppTestXml TEXT, ReporterXmd TEXT, IsArchived INTEGER NOT NULL DEFAULT 0, ArchiveId TEXT, ArchivedOn DATETIME);
CREATE TABLE IID (IID INTEGER PRIMARY KEY, TestResultId INTEGER);
CREATE TABLE StatConsumers (StatConsumerId INTEGER PRIMARY KEY, TestResultId INTEGER, Name TEXT);
CREATE TABLE StatConsumerProperties (StatConsumerId INTEGER, Name TEXT, Value TEXT);
CREATE TABLE FilterLists (TestResultId INTEGER, Filter TEXT);
CREATE TABLE TestResultStats (IID INTEGER, StatId INTEGER, Value REAL);
CREATE TABLE Archives (ArchiveId TEXT PRIMARY KEY, ServerName TEXT, CatalogName TEXT);
CREATE TABLE ArchiveInfo (SourceServerName TEXT, SourceDatabaseName TEXT, SourceDatabaseSize INTEGER, UserName TEXT, ArchiveMode TEXT, SchemaTransferMechanism TEXT, DataTransferMechanism TEXT);
CREATE TABLE StringValuedStats (TestResultId INTEGER, StatId INTEGER, Value TEXT);
CREATE TABLE ViewIIDMap (IID INTEGER, ViewName TEXT);

CREATE VIEW vwStatConsumerAttributes AS
    SELECT sc.TestResultId, sc.StatConsumerId, sc.Name AS ConsumerName, p.Name, p.Value
    FROM StatConsumers sc INNER JOIN StatConsumerProperties p ON sc.StatConsumerId = p.StatConsumerId;
CREATE VIEW vwStatsDictionary AS
    SELECT a.AppId, a.Name AS AppName, sst.StatSourceTypeId, sst.Name AS SourceTypeName, s.StatId, s.Name AS StatName
    FROM Applications_MD a INNER JOIN StatSourceTypes_MD sst ON a.AppId = sst.AppId
    INNER JOIN Stats_MD s ON sst.StatSourceTypeId = s.StatSourceTypeId;
CREATE VIEW vwTestResults AS
    SELECT t.TestResultId, t.AppId, a.Name AS AppName, t.IsArchived, t.ArchiveId, t.ArchivedOn
    FROM TestResult t LEFT OUTER JOIN Applications_MD a ON t.AppId = a.AppId;
CREATE VIEW vwTestRunData AS
    SELECT i.TestResultId, s.IID, s.StatId, s.Value
    FROM TestResultStats s INNER JOIN IID i ON s.IID = i.IID;
CREATE VIEW vwIID AS
    SELECT i.IID, i.TestResultId, m.ViewName
    FROM IID i LEFT OUTER JOIN ViewIIDMap m ON i.IID = m.IID;
