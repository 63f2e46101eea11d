-- Setup tables of the SQL Server warehouse (the installer's job; EnsureBC2SQLTables creates the rest).
-- Run once against the warehouse database:   sqlcmd -d BC2SQL -i MSSQL/setup.sql
-- then add one row per environment, in TenantSetup for BC online or in OnPremSetup for BC on-prem
-- (never both); EnvironmentCode is the setting "EnvironmentCode":
--   INSERT INTO [BC2SQL].[TenantSetup] ([EnvironmentCode],[ClientId],[ClientSecret],[AADTenantId],[EnvironmentName])
--   VALUES (N'demo', N'<client id>', N'<client secret>', N'<Entra tenant id>', N'<BC environment name>');
--   INSERT INTO [BC2SQL].[OnPremSetup] ([EnvironmentCode],[ClientId],[ClientSecret],[AADTenantId],[BCBaseUrl],[Scope])
--   VALUES (N'demo', N'<client id>', N'<client secret>', N'<tenant id>', N'https://bc.example/BC', N'api://<app id>/.default');
IF NOT EXISTS (SELECT 1 FROM sys.schemas WHERE name = 'BC2SQL')
    EXEC sp_executesql N'CREATE SCHEMA [BC2SQL];';
GO

IF OBJECT_ID('BC2SQL.TenantSetup') IS NULL
CREATE TABLE [BC2SQL].[TenantSetup](
    [EnvironmentCode] [nvarchar](50)  NOT NULL,
    [ClientId]        [nvarchar](100) NOT NULL,
    [ClientSecret]    [nvarchar](250) NOT NULL,
    [AADTenantId]     [nvarchar](100) NOT NULL,
    [EnvironmentName] [nvarchar](100) NOT NULL,
    CONSTRAINT [PK_TenantSetup] PRIMARY KEY CLUSTERED ([EnvironmentCode] ASC)
);
GO

IF OBJECT_ID('BC2SQL.OnPremSetup') IS NULL
CREATE TABLE [BC2SQL].[OnPremSetup](
    [EnvironmentCode] [nvarchar](50)  NOT NULL,
    [ClientId]        [nvarchar](100) NOT NULL,
    [ClientSecret]    [nvarchar](250) NOT NULL,
    [AADTenantId]     [nvarchar](100) NOT NULL,
    [BCBaseUrl]       [nvarchar](250) NOT NULL,
    [Scope]           [nvarchar](250) NOT NULL,
    CONSTRAINT [PK_OnPremSetup] PRIMARY KEY CLUSTERED ([EnvironmentCode] ASC)
);
GO
