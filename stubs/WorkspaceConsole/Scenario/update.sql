DROP TABLE IF EXISTS UpdateLog;
CREATE TABLE UpdateLog(Id INT, Note NVARCHAR(100));
GO
PRINT 'Writing the update log'
INSERT INTO UpdateLog VALUES (1, 'schema updated');
GO
