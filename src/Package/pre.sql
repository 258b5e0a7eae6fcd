CREATE TABLE DeployLog (Step NVARCHAR(50) NOT NULL)
GO
INSERT INTO DeployLog (Step) VALUES ('pre-execution')
GO
