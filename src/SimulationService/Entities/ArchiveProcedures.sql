-- The stored procedures ArchiveService calls, for SQL Server: run this script on the service's
-- database there (MULTICASE_DATABASE=SqlServer, see the README). They use SQL Server's backup and
-- restore and cannot run on PostgreSQL. Table names are those of RepositoryContext.

CREATE OR ALTER PROCEDURE GetDbSize
    @ParamOut INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    -- Data files only (the log is not counted), in 8 KB pages; the result is in MB.
    SELECT @ParamOut = CAST(SUM(CAST(size AS BIGINT)) * 8 / 1024 AS INT) FROM sys.database_files
    WHERE type = 0;
END
GO

CREATE OR ALTER PROCEDURE CloneDBUsingBackupRestore
    @TargetDatabaseFolder NVARCHAR(3000),
    @DatabaseName SYSNAME,
    @TargetDatabaseName SYSNAME = NULL
AS
BEGIN
    SET NOCOUNT ON;
    -- Without a target the copy is named after the source.
    IF @TargetDatabaseName IS NULL OR @TargetDatabaseName = N''
        SET @TargetDatabaseName = @DatabaseName + N'_Copy';

    DECLARE @BackupFile NVARCHAR(4000) = @TargetDatabaseFolder + @DatabaseName + N'.bak';
    BACKUP DATABASE @DatabaseName TO DISK = @BackupFile WITH COPY_ONLY, INIT;

    -- Each file of the source is restored into the target folder under the target's name.
    DECLARE @Move NVARCHAR(MAX) = N'';
    SELECT @Move = @Move + N', MOVE N''' + REPLACE(mf.name, N'''', N'''''') + N''' TO N'''
        + REPLACE(@TargetDatabaseFolder + @TargetDatabaseName + N'_' + CAST(mf.file_id AS NVARCHAR(10))
            + CASE mf.type WHEN 1 THEN N'.ldf' ELSE N'.mdf' END, N'''', N'''''') + N''''
    FROM sys.master_files mf
    WHERE mf.database_id = DB_ID(@DatabaseName);

    DECLARE @Restore NVARCHAR(MAX) = N'RESTORE DATABASE ' + QUOTENAME(@TargetDatabaseName)
        + N' FROM DISK = N''' + REPLACE(@BackupFile, N'''', N'''''') + N''' WITH REPLACE' + @Move;
    EXEC sp_executesql @Restore;
END
GO

CREATE OR ALTER PROCEDURE ArchiveRequests
    @DatabaseIdentifier UNIQUEIDENTIFIER
AS
BEGIN
    SET NOCOUNT ON;
    -- An error undoes both statements.
    SET XACT_ABORT ON;

    -- The clone ArchiveService made: this database's name followed by the identifier in "N" form.
    -- Only the requests it holds, and that were neither queued nor running there, are archived.
    DECLARE @Clone SYSNAME = DB_NAME() + LOWER(REPLACE(CONVERT(NVARCHAR(36), @DatabaseIdentifier), N'-', N''));
    DECLARE @Held TABLE (ScenarioExecutionRequestId UNIQUEIDENTIFIER PRIMARY KEY);
    DECLARE @SelectHeld NVARCHAR(MAX) = N'SELECT r.ScenarioExecutionRequestId FROM '
        + QUOTENAME(@Clone) + N'.dbo.ScenarioExecutionRequests r WHERE NOT EXISTS (SELECT 1 FROM '
        + QUOTENAME(@Clone) + N'.dbo.ExecutionQueueInfos q WHERE q.ScenarioExecutionRequestId = '
        + N'r.ScenarioExecutionRequestId AND q.InQueueStatus IN (1, 2, 3))';
    INSERT INTO @Held EXEC sp_executesql @SelectHeld;

    BEGIN TRANSACTION;

    -- Those held requests not yet archived, nor queued or running here (InQueueStatus 1, 2 and 3:
    -- Queued, ReadyForExecution and Running), are recorded as held by the archive database.
    INSERT INTO RequestArchivedDates (ScenarioExecutionRequestId, ArchivedDBIdentifier, ArchivedDate)
    SELECT r.ScenarioExecutionRequestId, @DatabaseIdentifier, CAST(GETDATE() AS DATE)
    FROM ScenarioExecutionRequests r
    JOIN @Held h ON h.ScenarioExecutionRequestId = r.ScenarioExecutionRequestId
    WHERE NOT EXISTS (SELECT 1 FROM RequestArchivedDates a
                      WHERE a.ScenarioExecutionRequestId = r.ScenarioExecutionRequestId)
      AND NOT EXISTS (SELECT 1 FROM ExecutionQueueInfos q
                      WHERE q.ScenarioExecutionRequestId = r.ScenarioExecutionRequestId
                        AND q.InQueueStatus IN (1, 2, 3));

    -- Their run values now live in the archive only.
    DELETE v
    FROM VariableValues v
    JOIN Runs ru ON ru.RunId = v.RunId
    JOIN RequestArchivedDates a ON a.ScenarioExecutionRequestId = ru.ScenarioExecutionRequestId
    WHERE a.ArchivedDBIdentifier = @DatabaseIdentifier;

    COMMIT TRANSACTION;
END
GO
