INSERT INTO DeployLog (Step) VALUES ('post-execution')
GO
