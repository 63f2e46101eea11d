/*
 * Holds the T-SQL that builds and upgrades the BC2SQL schema, as two arrays of batches whose
 * entries depend on their order. CreateBatches creates each metadata table only when it is
 * missing, then drops and recreates the ResetBC2SQLDatabase procedure. MigrationBatches brings
 * older layouts up to the current one. Every entry checks OBJECT_ID or COL_LENGTH first, so
 * running the same entries again leaves an up-to-date schema unchanged. The column widths of the
 * Log table match the caps that MSSQLLogRepository.Normalize applies, and the [Type] = 'Error'
 * filter there reads rows written through it.
 */
namespace MSSQL
{
    /// <summary>
    /// Schema scripts, one T-SQL batch per entry. DROP PROCEDURE and CREATE PROCEDURE are kept
    /// in separate batches because CREATE PROCEDURE must be the only statement in its batch.
    /// </summary>
    internal static class MSSQLSchemaScript
    {
        /// <summary>
        /// Every table except Log, LogEmailExclusion and TableReCreate has a primary key that leads
        /// with EnvironmentCode, so several environments can share one database. The reset
        /// procedure builds its staging schema name by appending "__stg", so 'PROD' also covers
        /// 'PROD__stg'. It joins one DROP TABLE per table found in either schema into a single
        /// line-feed-separated batch, which it runs only when non-empty. It then deletes that
        /// environment's rows from each of the eight listed BC2SQL tables, skipping any that do not
        /// exist. Table names go through QUOTENAME, and the code is passed as a parameter.
        /// </summary>
        public static readonly string[] CreateBatches =
        {
            @"IF OBJECT_ID('BC2SQL.Company', 'U') IS NULL
CREATE TABLE [BC2SQL].[Company](
    [EnvironmentCode] [nvarchar](50) NOT NULL,
    [Company ID] [uniqueidentifier] NOT NULL,
    [Company Name] [nvarchar](30) NOT NULL,
    [Company Code] [nvarchar](10) NULL,
    [Include Company] [bit] NOT NULL,
    CONSTRAINT [PK_BC2SQLCompany] PRIMARY KEY CLUSTERED ([EnvironmentCode] ASC, [Company ID] ASC)
);",
            @"IF OBJECT_ID('BC2SQL.Field', 'U') IS NULL
CREATE TABLE [BC2SQL].[Field](
    [EnvironmentCode] [nvarchar](50) NOT NULL,
    [Table ID] [int] NOT NULL,
    [Field ID] [int] NOT NULL,
    [Field Name] [nvarchar](250) NOT NULL,
    [Field Type] [nvarchar](100) NOT NULL,
    [Primary Key] [bit] NOT NULL,
    [System Id] [bit] NOT NULL,
    [Field Length] [int] NOT NULL,
    CONSTRAINT [PK_BC2SQLField] PRIMARY KEY CLUSTERED ([EnvironmentCode] ASC, [Table ID] ASC, [Field ID] ASC)
);",
            @"IF OBJECT_ID('BC2SQL.Log', 'U') IS NULL
CREATE TABLE [BC2SQL].[Log](
    [Id] [int] IDENTITY(1,1) NOT NULL,
    [EnvironmentCode] [nvarchar](50) NOT NULL,
    [Type] [nvarchar](10) NOT NULL,
    [Message] [nvarchar](1000) NOT NULL,
    [InnerMessage] [nvarchar](1000) NOT NULL,
    [StackTrace] [nvarchar](max) NOT NULL,
    [CreatedDateTime] [datetime] NOT NULL,
    CONSTRAINT [PK_BC2SQLLog] PRIMARY KEY CLUSTERED ([Id] ASC)
);",
            @"IF OBJECT_ID('BC2SQL.LogEmail', 'U') IS NULL
CREATE TABLE [BC2SQL].[LogEmail](
    [EnvironmentCode] [nvarchar](50) NOT NULL,
    [Email] [nvarchar](100) NOT NULL,
    [NotifyInterval] [int] NOT NULL,
    [LastCheck] [datetime] NULL,
    [LastDigest] [datetime] NULL,
    CONSTRAINT [PK_LogEmail] PRIMARY KEY CLUSTERED ([EnvironmentCode] ASC, [Email] ASC)
);",
            @"IF OBJECT_ID('BC2SQL.LogEmailExclusion', 'U') IS NULL
CREATE TABLE [BC2SQL].[LogEmailExclusion](
    [Id] [int] IDENTITY(1,1) NOT NULL,
    [EnvironmentCode] [nvarchar](50) NOT NULL,
    [ExclusionText] [nvarchar](1000) NOT NULL,
    [CreatedDateTime] [datetime] NOT NULL CONSTRAINT [DF_LogEmailExclusion_CreatedDateTime] DEFAULT (GETDATE()),
    CONSTRAINT [PK_LogEmailExclusion] PRIMARY KEY CLUSTERED ([Id] ASC)
);",
            @"IF OBJECT_ID('BC2SQL.Table', 'U') IS NULL
CREATE TABLE [BC2SQL].[Table](
    [EnvironmentCode] [nvarchar](50) NOT NULL,
    [Table ID] [int] NOT NULL,
    [Table Name] [nvarchar](250) NOT NULL,
    [Full Read] [bit] NOT NULL,
    CONSTRAINT [PK_BC2SQLTable] PRIMARY KEY CLUSTERED ([EnvironmentCode] ASC, [Table ID] ASC)
);",
            @"IF OBJECT_ID('BC2SQL.TableReCreate', 'U') IS NULL
CREATE TABLE [BC2SQL].[TableReCreate](
    [Id] [int] IDENTITY(1,1) NOT NULL,
    [EnvironmentCode] [nvarchar](50) NOT NULL,
    [Table ID] [int] NOT NULL,
    [TableNameToDrop] [nvarchar](100) NULL,
    [Company ID] [uniqueidentifier] NULL,
    [Requested] [datetime] NOT NULL,
    [Recreated] [datetime] NULL,
    [Reason] [nvarchar](50) NULL,
    CONSTRAINT [PK_BC2SQLTableReCreate] PRIMARY KEY CLUSTERED ([Id] ASC)
);",
            @"IF OBJECT_ID('BC2SQL.TableReCreateProgress', 'U') IS NULL
CREATE TABLE [BC2SQL].[TableReCreateProgress](
    [EnvironmentCode] [nvarchar](50) NOT NULL,
    [Table ID] [int] NOT NULL,
    [Company ID] [uniqueidentifier] NOT NULL,
    [LastPosition] [nvarchar](1000) NOT NULL,
    [TotalRecords] [int] NOT NULL,
    [RecordsFetched] [int] NOT NULL,
    [FetchStartRowVersion] [bigint] NOT NULL,
    [FetchStart] [datetime2](7) NOT NULL,
    [CompanyCompleted] [bit] NOT NULL,
    [FieldFingerprint] [nvarchar](64) NOT NULL,
    CONSTRAINT [PK_TableReCreateProgress] PRIMARY KEY CLUSTERED ([EnvironmentCode] ASC, [Table ID] ASC, [Company ID] ASC)
);",
            @"IF OBJECT_ID('dbo.ResetBC2SQLDatabase', 'P') IS NOT NULL
    DROP PROCEDURE [dbo].[ResetBC2SQLDatabase];",
            @"CREATE PROCEDURE [dbo].[ResetBC2SQLDatabase]
    @EnvironmentCode SYSNAME
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @StagingSchema SYSNAME = @EnvironmentCode + N'__stg';

    -- 1) Drop all tables in this environment's data schema and staging schema
    DECLARE @Commands TABLE (Id INT IDENTITY(1,1), Cmd NVARCHAR(MAX));

    INSERT @Commands (Cmd)
    SELECT N'DROP TABLE ' + QUOTENAME(s.name) + N'.' + QUOTENAME(t.name) + N';'
    FROM sys.tables t
    JOIN sys.schemas s ON s.schema_id = t.schema_id
    WHERE s.name IN (@EnvironmentCode, @StagingSchema)
    ORDER BY s.name, t.name;

    DECLARE @sql NVARCHAR(MAX) = N'';
    SELECT @sql = CASE WHEN LEN(@sql) = 0 THEN Cmd ELSE @sql + CHAR(10) + Cmd END
    FROM @Commands
    ORDER BY Id;

    IF LEN(@sql) > 0
        EXEC sp_executesql @sql;

    -- 2) Delete this environment's rows from specific BC2SQL metadata tables
    DECLARE @deleteSql NVARCHAR(MAX);

    DECLARE @TablesToClear TABLE (TableName SYSNAME);
    INSERT INTO @TablesToClear (TableName)
    VALUES (N'Company'), (N'Field'), (N'Log'), (N'LogEmail'), (N'LogEmailExclusion'), (N'Table'), (N'TableReCreate'), (N'TableReCreateProgress');

    DECLARE @tbl SYSNAME;

    DECLARE c CURSOR LOCAL FAST_FORWARD FOR
    SELECT TableName FROM @TablesToClear;

    OPEN c;
    FETCH NEXT FROM c INTO @tbl;

    WHILE @@FETCH_STATUS = 0
    BEGIN
        IF EXISTS (
            SELECT 1
            FROM sys.tables t
            JOIN sys.schemas s ON s.schema_id = t.schema_id
            WHERE s.name = N'BC2SQL' AND t.name = @tbl
        )
        BEGIN
            SET @deleteSql = N'DELETE FROM [BC2SQL].' + QUOTENAME(@tbl) + N' WHERE [EnvironmentCode] = @ec;';
            EXEC sp_executesql @deleteSql, N'@ec SYSNAME', @ec = @EnvironmentCode;
        END;

        FETCH NEXT FROM c INTO @tbl;
    END

    CLOSE c;
    DEALLOCATE c;
END;",
        };

        /// <summary>
        /// COL_LENGTH returns NULL when the column or table is absent and -1 for max types, so the
        /// StackTrace batch runs only while that column is not yet nvarchar(max). EnvironmentCode
        /// is added as NOT NULL with a 'dbo' default, so existing rows take 'dbo'; the primary key
        /// is then rebuilt with that column first. A TableReCreateProgress table that still has
        /// FetchStartUnixEpoch, or lacks RecordsFetched, is dropped with its rows and recreated in
        /// the current shape. The procedure is dropped before CREATE PROCEDURE runs, which requires
        /// a batch of its own.
        /// </summary>
        public static readonly string[] MigrationBatches =
        {
            @"IF COL_LENGTH('BC2SQL.Company','EnvironmentCode') IS NULL
BEGIN
    ALTER TABLE [BC2SQL].[Company] ADD [EnvironmentCode] [nvarchar](50) NOT NULL CONSTRAINT [DF_BC2SQLCompany_EnvironmentCode] DEFAULT 'dbo';
    ALTER TABLE [BC2SQL].[Company] DROP CONSTRAINT [PK_BC2SQLCompany];
    ALTER TABLE [BC2SQL].[Company] ADD CONSTRAINT [PK_BC2SQLCompany] PRIMARY KEY CLUSTERED ([EnvironmentCode] ASC, [Company ID] ASC);
END;",
            @"IF COL_LENGTH('BC2SQL.Field','EnvironmentCode') IS NULL
BEGIN
    ALTER TABLE [BC2SQL].[Field] ADD [EnvironmentCode] [nvarchar](50) NOT NULL CONSTRAINT [DF_BC2SQLField_EnvironmentCode] DEFAULT 'dbo';
    ALTER TABLE [BC2SQL].[Field] DROP CONSTRAINT [PK_BC2SQLField];
    ALTER TABLE [BC2SQL].[Field] ADD CONSTRAINT [PK_BC2SQLField] PRIMARY KEY CLUSTERED ([EnvironmentCode] ASC, [Table ID] ASC, [Field ID] ASC);
END;",
            @"IF COL_LENGTH('BC2SQL.Table','EnvironmentCode') IS NULL
BEGIN
    ALTER TABLE [BC2SQL].[Table] ADD [EnvironmentCode] [nvarchar](50) NOT NULL CONSTRAINT [DF_BC2SQLTable_EnvironmentCode] DEFAULT 'dbo';
    ALTER TABLE [BC2SQL].[Table] DROP CONSTRAINT [PK_BC2SQLTable];
    ALTER TABLE [BC2SQL].[Table] ADD CONSTRAINT [PK_BC2SQLTable] PRIMARY KEY CLUSTERED ([EnvironmentCode] ASC, [Table ID] ASC);
END;",
            @"IF OBJECT_ID('BC2SQL.SynchStatus', 'U') IS NOT NULL
    DROP TABLE [BC2SQL].[SynchStatus];",
            @"IF COL_LENGTH('BC2SQL.LogEmail','EnvironmentCode') IS NULL
BEGIN
    ALTER TABLE [BC2SQL].[LogEmail] ADD [EnvironmentCode] [nvarchar](50) NOT NULL CONSTRAINT [DF_LogEmail_EnvironmentCode] DEFAULT 'dbo';
    ALTER TABLE [BC2SQL].[LogEmail] DROP CONSTRAINT [PK_LogEmail];
    ALTER TABLE [BC2SQL].[LogEmail] ADD CONSTRAINT [PK_LogEmail] PRIMARY KEY CLUSTERED ([EnvironmentCode] ASC, [Email] ASC);
END;",
            @"IF COL_LENGTH('BC2SQL.Log','EnvironmentCode') IS NULL
    ALTER TABLE [BC2SQL].[Log] ADD [EnvironmentCode] [nvarchar](50) NOT NULL CONSTRAINT [DF_BC2SQLLog_EnvironmentCode] DEFAULT 'dbo';",
            @"IF COL_LENGTH('BC2SQL.TableReCreate','EnvironmentCode') IS NULL
    ALTER TABLE [BC2SQL].[TableReCreate] ADD [EnvironmentCode] [nvarchar](50) NOT NULL CONSTRAINT [DF_BC2SQLTableReCreate_EnvironmentCode] DEFAULT 'dbo';",
            @"IF OBJECT_ID('BC2SQL.TenantSetup', 'U') IS NOT NULL AND COL_LENGTH('BC2SQL.TenantSetup','EnvironmentCode') IS NULL
    ALTER TABLE [BC2SQL].[TenantSetup] ADD [EnvironmentCode] [nvarchar](50) NOT NULL CONSTRAINT [DF_TenantSetup_EnvironmentCode] DEFAULT 'dbo';",
            @"IF COL_LENGTH('BC2SQL.LogEmail','LastDigest') IS NULL
    ALTER TABLE [BC2SQL].[LogEmail] ADD [LastDigest] [datetime] NULL;",
            @"IF COL_LENGTH('BC2SQL.Log','StackTrace') IS NOT NULL AND COL_LENGTH('BC2SQL.Log','StackTrace') <> -1
    ALTER TABLE [BC2SQL].[Log] ALTER COLUMN [StackTrace] [nvarchar](max) NOT NULL;",
            @"IF OBJECT_ID('BC2SQL.LogEmailExclusion', 'U') IS NULL
CREATE TABLE [BC2SQL].[LogEmailExclusion](
    [Id] [int] IDENTITY(1,1) NOT NULL,
    [EnvironmentCode] [nvarchar](50) NOT NULL,
    [ExclusionText] [nvarchar](1000) NOT NULL,
    [CreatedDateTime] [datetime] NOT NULL CONSTRAINT [DF_LogEmailExclusion_CreatedDateTime] DEFAULT (GETDATE()),
    CONSTRAINT [PK_LogEmailExclusion] PRIMARY KEY CLUSTERED ([Id] ASC)
);",
            @"IF COL_LENGTH('BC2SQL.TableReCreateProgress','FetchStartUnixEpoch') IS NOT NULL
    DROP TABLE [BC2SQL].[TableReCreateProgress];",
            @"IF OBJECT_ID('BC2SQL.TableReCreateProgress', 'U') IS NOT NULL
   AND COL_LENGTH('BC2SQL.TableReCreateProgress','RecordsFetched') IS NULL
    DROP TABLE [BC2SQL].[TableReCreateProgress];",
            @"IF OBJECT_ID('BC2SQL.TableReCreateProgress', 'U') IS NULL
CREATE TABLE [BC2SQL].[TableReCreateProgress](
    [EnvironmentCode] [nvarchar](50) NOT NULL,
    [Table ID] [int] NOT NULL,
    [Company ID] [uniqueidentifier] NOT NULL,
    [LastPosition] [nvarchar](1000) NOT NULL,
    [TotalRecords] [int] NOT NULL,
    [RecordsFetched] [int] NOT NULL,
    [FetchStartRowVersion] [bigint] NOT NULL,
    [FetchStart] [datetime2](7) NOT NULL,
    [CompanyCompleted] [bit] NOT NULL,
    [FieldFingerprint] [nvarchar](64) NOT NULL,
    CONSTRAINT [PK_TableReCreateProgress] PRIMARY KEY CLUSTERED ([EnvironmentCode] ASC, [Table ID] ASC, [Company ID] ASC)
);",
            @"IF OBJECT_ID('dbo.ResetBC2SQLDatabase', 'P') IS NOT NULL
    DROP PROCEDURE [dbo].[ResetBC2SQLDatabase];",
            @"CREATE PROCEDURE [dbo].[ResetBC2SQLDatabase]
    @EnvironmentCode SYSNAME
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @StagingSchema SYSNAME = @EnvironmentCode + N'__stg';

    DECLARE @Commands TABLE (Id INT IDENTITY(1,1), Cmd NVARCHAR(MAX));

    INSERT @Commands (Cmd)
    SELECT N'DROP TABLE ' + QUOTENAME(s.name) + N'.' + QUOTENAME(t.name) + N';'
    FROM sys.tables t
    JOIN sys.schemas s ON s.schema_id = t.schema_id
    WHERE s.name IN (@EnvironmentCode, @StagingSchema)
    ORDER BY s.name, t.name;

    DECLARE @sql NVARCHAR(MAX) = N'';
    SELECT @sql = CASE WHEN LEN(@sql) = 0 THEN Cmd ELSE @sql + CHAR(10) + Cmd END
    FROM @Commands
    ORDER BY Id;

    IF LEN(@sql) > 0
        EXEC sp_executesql @sql;

    DECLARE @deleteSql NVARCHAR(MAX);

    DECLARE @TablesToClear TABLE (TableName SYSNAME);
    INSERT INTO @TablesToClear (TableName)
    VALUES (N'Company'), (N'Field'), (N'Log'), (N'LogEmail'), (N'LogEmailExclusion'), (N'Table'), (N'TableReCreate'), (N'TableReCreateProgress');

    DECLARE @tbl SYSNAME;

    DECLARE c CURSOR LOCAL FAST_FORWARD FOR
    SELECT TableName FROM @TablesToClear;

    OPEN c;
    FETCH NEXT FROM c INTO @tbl;

    WHILE @@FETCH_STATUS = 0
    BEGIN
        IF EXISTS (
            SELECT 1
            FROM sys.tables t
            JOIN sys.schemas s ON s.schema_id = t.schema_id
            WHERE s.name = N'BC2SQL' AND t.name = @tbl
        )
        BEGIN
            SET @deleteSql = N'DELETE FROM [BC2SQL].' + QUOTENAME(@tbl) + N' WHERE [EnvironmentCode] = @ec;';
            EXEC sp_executesql @deleteSql, N'@ec SYSNAME', @ec = @EnvironmentCode;
        END;

        FETCH NEXT FROM c INTO @tbl;
    END

    CLOSE c;
    DEALLOCATE c;
END;",
        };
    }
}
