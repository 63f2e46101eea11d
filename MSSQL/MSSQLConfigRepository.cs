/*
 * Reads and writes the tool's own setup tables in the BC2SQL schema of SQL Server, and filters or
 * stamps every row with the EnvironmentCode from configuration so several environments can share
 * one database. EnsureBC2SQLTables must run before the other methods, because it creates or
 * migrates those tables, the per-environment schemas and the default exclusion rows. Each public
 * method opens its own short-lived connection, runs one or two parameterised commands and maps the
 * rows into Shared.Model objects. Table rebuilds use two tables: TableReCreate holds requests
 * until they get a Recreated timestamp, and TableReCreateProgress holds one progress row per table
 * and company.
 */
namespace MSSQL;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using MSSQL.Interface;
using Shared.Model;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Shared.SQL.Interface;
using Shared.SQL;

/// <summary>
/// The class keeps no mutable state after construction, and every call reopens a connection, so one
/// instance can serve any number of calls. The steps of a multi-step method, such as check, delete
/// and then insert, do not share a transaction. If a later step fails, the earlier steps stay
/// applied.
/// </summary>
public class MSSQLConfigRepository : ISQLConfigRepository
{
    private readonly IConfiguration _configuration;
    private readonly IMSSQLUtilities _sqlUtilities;
    /// <summary>
    /// Read from the MicrosoftSql connection string when the object is constructed. The
    /// null-forgiving operator only silences the compiler and nothing here checks the value, so a
    /// missing entry shows up only when a method tries to connect.
    /// </summary>
    private readonly string _connString;
    /// <summary>
    /// Scopes every row this class reads or writes. It is also the name of the replication schema
    /// that EnsureBC2SQLTables creates.
    /// </summary>
    private readonly string _environmentCode;
    /// <summary>
    /// Built by adding a suffix: for example, EnvironmentCode PROD gives PROD__stg.
    /// EnsureBC2SQLTables creates this schema beside the environment schema.
    /// </summary>
    private readonly string _stagingSchema;

    /// <summary>
    /// All settings are copied into readonly fields once, so later changes to the configuration do
    /// not reach this instance.
    /// </summary>
    public MSSQLConfigRepository(IConfiguration configuration, IMSSQLUtilities sqlUtilities)
    {
        _configuration = configuration;
        _sqlUtilities = sqlUtilities;
        _connString = _configuration.GetConnectionString("MicrosoftSql")!;
        _environmentCode = _configuration["EnvironmentCode"]!;
        _stagingSchema = _environmentCode + "__stg";
    }

    /// <summary>
    /// Returns a new, unopened connection on every call. Each caller opens it and disposes it
    /// through using, and SqlClient's pooling handles the reuse of physical connections.
    /// </summary>
    private SqlConnection CreateConnection()
    {
        return new SqlConnection(_connString);
    }

    /// <summary>
    /// Called once per command rather than cached, because a SqlParameter can belong to only one
    /// command's parameter collection at a time.
    /// </summary>
    private SqlParameter EnvParam()
    {
        return _sqlUtilities.CreateSqlParameterNVarChar("EnvironmentCode", _environmentCode);
    }

    public async Task EnsureBC2SQLTables()
    {
        using var connection = CreateConnection();
        // Every batch below runs in order on this one connection.
        connection.Open();

        // Create base tables on first run; evolve existing databases via migrations.
        using var tableCheck = new SqlCommand(
            "SELECT COUNT(*) FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id " +
            "WHERE s.name = 'BC2SQL' AND t.name = 'Company'", connection);
        // The BC2SQL.Company table serves as the marker: if it is absent, the database counts as
        // new. COUNT(*) always returns exactly one row, so the cast never meets a null.
        bool firstRun = (int)(await tableCheck.ExecuteScalarAsync())! == 0;

        if (firstRun)
        {
            // On a new database only the create batches run, so together they must produce the
            // current layout without help from the migrations.
            foreach (var statement in MSSQLSchemaScript.CreateBatches)
            {
                using var command = new SqlCommand(statement, connection);
                await command.ExecuteNonQueryAsync();
            }
        }
        else
        {
            // Every later start runs all MigrationBatches again. Each batch must therefore succeed
            // on a database that already has its change applied.
            foreach (var statement in MSSQLSchemaScript.MigrationBatches)
            {
                using var command = new SqlCommand(statement, connection);
                await command.ExecuteNonQueryAsync();
            }
        }

        // Create an own schema per environment for the replication tables.
        foreach (var schema in new[] { _environmentCode, _stagingSchema })
        {
            // dbo always exists in SQL Server, so an EnvironmentCode of dbo, in any letter case,
            // uses that schema directly. For example, code dbo skips dbo and creates only
            // dbo__stg.
            if (string.Equals(schema, "dbo", StringComparison.OrdinalIgnoreCase))
                continue;
            // sp_executesql wrapper avoids the command-batch requirement for CREATE SCHEMA
            using var schemaCommand = new SqlCommand(
                "IF NOT EXISTS (SELECT 1 FROM sys.schemas WHERE name = @schema)\n" +
                "                      BEGIN\n" +
                "                          DECLARE @sql NVARCHAR(MAX) = N'CREATE SCHEMA ' + QUOTENAME(@schema) + N';';\n" +
                "                          EXEC sp_executesql @sql;\n" +
                "                      END", connection);
            // The schema name travels as a parameter, and QUOTENAME brackets it inside the dynamic
            // SQL, so a code containing spaces or brackets still forms one valid identifier. The
            // IF NOT EXISTS guard makes reruns do nothing.
            schemaCommand.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("schema", schema));
            await schemaCommand.ExecuteNonQueryAsync();
        }

        // Default exclusion texts (log entries you never want to receive), once per environment
        foreach (var excludeText in LogEmailExclusionDefaults.Defaults)
        {
            // The check and the insert sit in one batch for each text, so restarts never duplicate
            // a text. Because each default is checked on its own, a default text deleted from the
            // table comes back on the next start.
            using var excludeCommand = new SqlCommand(
                "IF NOT EXISTS (SELECT 1 FROM [BC2SQL].[LogEmailExclusion] WHERE [EnvironmentCode] = @EnvironmentCode AND [ExclusionText] = @ExclusionText)\n                      INSERT INTO [BC2SQL].[LogEmailExclusion] ([EnvironmentCode],[ExclusionText]) VALUES (@EnvironmentCode,@ExclusionText);",
                connection);
            excludeCommand.Parameters.Add(EnvParam());
            excludeCommand.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("ExclusionText", excludeText));
            await excludeCommand.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Combines this environment's cloud setup row and on-premises setup row into one TenantSetup.
    /// Either row may be missing; its slot then stays null when both are handed to FromSetupRows.
    /// </summary>
    public async Task<TenantSetup> GetTenantSetup()
    {
        TenantSetup? onlineSetup = null;
        TenantSetup? onPremSetup = null;

        using var connection = CreateConnection();
        // UNION ALL needs matching column lists, so each half fills the columns it lacks with
        // empty strings and marks itself with the IsOnPrem bit. For example, an on-premises row
        // comes back with an empty EnvironmentName.
        using var command = new SqlCommand(
            "SELECT CAST(0 AS bit) AS [IsOnPrem], [ClientId], [ClientSecret], [AADTenantId], [EnvironmentName], [EnvironmentCode], N'' AS [BCBaseUrl], N'' AS [Scope]\n                FROM [BC2SQL].[TenantSetup] WHERE [EnvironmentCode] = @EnvironmentCode\n                UNION ALL\n                SELECT CAST(1 AS bit), [ClientId], [ClientSecret], [AADTenantId], N'', [EnvironmentCode], [BCBaseUrl], [Scope]\n                FROM [BC2SQL].[OnPremSetup] WHERE [EnvironmentCode] = @EnvironmentCode",
            connection);
        command.Parameters.Add(EnvParam());

        connection.Open();
        using var adoDataReader = await command.ExecuteReaderAsync();

        // GetString throws on a NULL value, so every selected column must hold a value.
        while (adoDataReader.Read())
        {
            var row = new TenantSetup
            {
                IsOnPrem = adoDataReader.GetBoolean(adoDataReader.GetOrdinal("IsOnPrem")),
                ClientId = adoDataReader.GetString(adoDataReader.GetOrdinal("ClientId")),
                ClientSecret = adoDataReader.GetString(adoDataReader.GetOrdinal("ClientSecret")),
                AADTenantId = adoDataReader.GetString(adoDataReader.GetOrdinal("AADTenantId")),
                EnvironmentName = adoDataReader.GetString(adoDataReader.GetOrdinal("EnvironmentName")),
                EnvironmentCode = adoDataReader.GetString(adoDataReader.GetOrdinal("EnvironmentCode")),
                BCBaseUrl = adoDataReader.GetString(adoDataReader.GetOrdinal("BCBaseUrl")),
                Scope = adoDataReader.GetString(adoDataReader.GetOrdinal("Scope")),
            };
            // If a table holds several rows for the environment, each later row replaces the
            // earlier one of its kind, so only the last row read counts.
            if (row.IsOnPrem) onPremSetup = row; else onlineSetup = row;
        }
        connection.Close();

        return TenantSetup.FromSetupRows(onlineSetup, onPremSetup, _environmentCode);
    }

    /// <summary>
    /// Delete the data, but not the database setup
    /// </summary>
    public async Task ResetBC2SQLDatabase()
    {
        // Calls the stored procedure by name with only the environment code, so the procedure
        // itself decides which rows are affected.
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "ResetBC2SQLDatabase", connection);
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(EnvParam());

        connection.Open();
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reports failure by returning false rather than throwing. Any exception is swallowed,
    /// including a connection error and the no-rows case below.
    /// </summary>
    public async Task<bool> UpdateEnvironmentName(string newEnvironmentName)
    {
        try
        {
            using var connection = CreateConnection();

            using var command = new SqlCommand(
                "UPDATE [BC2SQL].[TenantSetup] SET [EnvironmentName] = @EnvironmentName Where [EnvironmentCode] = @EnvironmentCode",
                connection);

            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("EnvironmentName", newEnvironmentName));
            command.Parameters.Add(EnvParam());

            connection.Open();
            var noOfRows = await command.ExecuteNonQueryAsync();
            if (noOfRows == 0)
            {
                // Reached when no TenantSetup row exists for this environment. Only TenantSetup
                // stores an environment name, so an environment with only an OnPremSetup row
                // always gets false here.
                throw new Exception("No records was updated");
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns every notification address stored for this environment, or an empty list when there
    /// are none.
    /// </summary>
    public async Task<List<LogEmail>> GetBC2SQLLogEmails()
    {
        var logEmails = new List<Shared.Model.LogEmail>();
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Select * from [BC2SQL].[LogEmail] Where [EnvironmentCode] = @EnvironmentCode",
            connection);
        command.Parameters.Add(EnvParam());

        connection.Open();
        // CloseConnection ties the connection's lifetime to the reader, and the reader is disposed
        // at method exit together with the connection's own using.
        using var adoDataReader = await command.ExecuteReaderAsync(CommandBehavior.CloseConnection);

        while (adoDataReader.Read())
        {
            logEmails.Add(new LogEmail
            {
                Email = adoDataReader.GetString(adoDataReader.GetOrdinal("Email")),
                NotifyInterval = adoDataReader.GetInt32(adoDataReader.GetOrdinal("NotifyInterval")),
                LastCheck = adoDataReader.IsDBNull(adoDataReader.GetOrdinal("LastCheck")) ? null : adoDataReader.GetDateTime(adoDataReader.GetOrdinal("LastCheck")),
                LastDigest = adoDataReader.IsDBNull(adoDataReader.GetOrdinal("LastDigest")) ? null : adoDataReader.GetDateTime(adoDataReader.GetOrdinal("LastDigest")),
            });
        }
        return logEmails;
    }

    /// <summary>
    /// Returns all companies of the environment, including those whose Include Company flag is
    /// false.
    /// </summary>
    public async Task<List<Company>> GetBC2SQLCompanies()
    {
        var companies = new List<Company>();
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Select * from [BC2SQL].[Company] Where [EnvironmentCode] = @EnvironmentCode",
            connection);
        command.Parameters.Add(EnvParam());

        connection.Open();
        using var adoDataReader = await command.ExecuteReaderAsync(CommandBehavior.CloseConnection);

        while (adoDataReader.Read())
        {
            // GetOrdinal needs the exact column names, spaces included. A renamed column throws
            // IndexOutOfRangeException on the first row.
            companies.Add(new Company
            {
                CompanyId = adoDataReader.GetGuid(adoDataReader.GetOrdinal("Company ID")),
                CompanyName = adoDataReader.GetString(adoDataReader.GetOrdinal("Company Name")),
                CompanyCode = adoDataReader.GetString(adoDataReader.GetOrdinal("Company Code")),
                IncludeCompany = adoDataReader.GetBoolean(adoDataReader.GetOrdinal("Include Company"))
            });
        }

        return companies;
    }

    /// <summary>
    /// Works as an upsert keyed by Company ID and environment: an existing row is deleted and the
    /// full row is inserted again. The check, delete and insert each use their own connection, so a
    /// failed insert leaves the company deleted.
    /// </summary>
    public async Task InsertBC2SQLCompany(Company bcCompany)
    {
        //The following code is confusing to me as -well, was not able to find a good MERGE example code that worked with this logic
        //so therefore this logic is used instead, check first id it already exist, if it doest delete the record, insert always after this.
        if (await BC2SQLCompanyExist(bcCompany))
        {
            await DeleteBC2SQLCompany(bcCompany);
        }

        using var connection = CreateConnection();
        using var command = new SqlCommand(
            $@"
                    INSERT INTO [BC2SQL].[Company]
                    ([EnvironmentCode],[Company ID],[Company Name],[Company Code],[Include Company])
                    VALUES(@EnvironmentCode,@CompanyId,@CompanyName,@CompanyCode,@IncludeCompany)",
            connection);

        command.Parameters.Add(EnvParam());
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterGuid("CompanyId", bcCompany.CompanyId));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("CompanyName", bcCompany.CompanyName));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("CompanyCode", bcCompany.CompanyCode));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterBoolean("IncludeCompany", bcCompany.IncludeCompany));

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was inserted");
        }
    }

    /// <summary>
    /// count(*) always yields one row, and the nullable cast together with count &gt; 0 turns it
    /// into a plain existence test. Assigning the connection after construction has the same effect
    /// as passing it to the constructor.
    /// </summary>
    private async Task<bool> BC2SQLCompanyExist(Company bcCompany)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Select count(*) from [BC2SQL].[Company] Where [Company ID] = @CompanyId AND [EnvironmentCode] = @EnvironmentCode");
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterGuid("CompanyId", bcCompany.CompanyId));
        command.Parameters.Add(EnvParam());
        command.Connection = connection;

        connection.Open();
        var count = (int?)await command.ExecuteScalarAsync();
        return count > 0;
    }

    /// <summary>
    /// Changes the name, code and include flag of a stored company. Company ID is the lookup key,
    /// so it cannot change here, and a missing row raises an exception instead of inserting one.
    /// </summary>
    public async Task UpdateBC2SQLCompany(Company bcCompany)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "UPDATE [BC2SQL].[Company] SET [Company Name] = @CompanyName, [Company Code] = @CompanyCode, [Include Company] = @IncludeCompany  Where [Company ID] = @CompanyId AND [EnvironmentCode] = @EnvironmentCode",
            connection);

        command.Parameters.Add(_sqlUtilities.CreateSqlParameterGuid("CompanyId", bcCompany.CompanyId));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("CompanyName", bcCompany.CompanyName));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("CompanyCode", bcCompany.CompanyCode));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterBoolean("IncludeCompany", bcCompany.IncludeCompany));
        command.Parameters.Add(EnvParam());

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was inserted");
        }
    }

    public async Task DeleteBC2SQLCompany(Company bcCompany)
    {
        // A null company is ignored, whereas a company with no stored row makes the method throw
        // below. InsertBC2SQLCompany calls this only after it has confirmed that the row exists.
        if (bcCompany is null)
        {
            return;
        }

        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Delete from [BC2SQL].[Company] Where [Company ID] = @CompanyId AND [EnvironmentCode] = @EnvironmentCode",
            connection);

        command.Parameters.Add(_sqlUtilities.CreateSqlParameterGuid("CompanyId", bcCompany.CompanyId));
        command.Parameters.Add(EnvParam());

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was deleted");
        }
    }

    /// <summary>
    /// Unlike the company and field inserts, this insert does not check first whether the Table ID
    /// is already stored for the environment.
    /// </summary>
    public async Task InsertBC2SQLTable(TableSchema bcTable)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            $@"
                    INSERT INTO [BC2SQL].[Table]
                    ([EnvironmentCode],[Table ID],[Table Name],[Full Read])
                    VALUES(@EnvironmentCode,@TableId,@TableName,@FullRead)",
            connection);

        command.Parameters.Add(EnvParam());
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", bcTable.TableId));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("TableName", bcTable.TableName));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterBoolean("FullRead", bcTable.FullRead));

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was inserted");
        }
    }

    /// <summary>
    /// Keyed by Table ID and environment, so the ID itself cannot be changed here. Zero matched
    /// rows throws.
    /// </summary>
    public async Task UpdateBC2SQLTable(TableSchema bcTable)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "UPDATE [BC2SQL].[Table] SET [Table Name] = @TableName, [Full Read] = @FullRead Where [Table ID] = @TableId AND [EnvironmentCode] = @EnvironmentCode",
            connection);

        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", bcTable.TableId));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("TableName", bcTable.TableName));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterBoolean("FullRead", bcTable.FullRead));
        command.Parameters.Add(EnvParam());

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was updated");
        }
    }

    /// <summary>
    /// This statement removes only the table entry. Its Field rows, rebuild requests and progress
    /// rows are removed through their own delete methods. An absent table affects no rows and
    /// raises no error.
    /// </summary>
    public async Task DeleteBC2SQLTable(TableSchema table)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "DELETE FROM [BC2SQL].[Table] WHERE [Table ID] = @TableId AND [EnvironmentCode] = @EnvironmentCode",
            connection);

        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", table.TableId));
        command.Parameters.Add(EnvParam());

        connection.Open();
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Drops only the pending requests of the table, those whose Recreated is still NULL, across
    /// all companies. Requests that already have a Recreated timestamp stay in place.
    /// </summary>
    public async Task DeleteTableReCreate(TableSchema table)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "DELETE FROM [BC2SQL].[TableReCreate] WHERE [Table ID] = @TableId AND Recreated IS NULL AND [EnvironmentCode] = @EnvironmentCode",
            connection);

        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", table.TableId));
        command.Parameters.Add(EnvParam());

        connection.Open();
        await command.ExecuteNonQueryAsync();
    }

    public async Task<List<TableSchema>> GetBC2SQLTables()
    {
        var tables = new List<TableSchema>();
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Select * from [BC2SQL].[Table] Where [EnvironmentCode] = @EnvironmentCode",
            connection);
        command.Parameters.Add(EnvParam());

        connection.Open();
        using var adoDataReader = await command.ExecuteReaderAsync(CommandBehavior.CloseConnection);

        while (adoDataReader.Read())
        {
            tables.Add(new TableSchema
            {
                TableId = adoDataReader.GetInt32(adoDataReader.GetOrdinal("Table ID")),
                TableName = adoDataReader.GetString(adoDataReader.GetOrdinal("Table Name")),
                FullRead = adoDataReader.GetBoolean(adoDataReader.GetOrdinal("Full Read")),
            });
        }

        return tables;
    }

    /// <summary>
    /// Returns the same rows with each name passed through HandleInvalidCharIdentifiers. Only the
    /// returned objects change; nothing is written back to the database.
    /// </summary>
    public async Task<List<TableSchema>> GetBC2SQLTablesConvertedNames()
    {
        var tablesConverted = await GetBC2SQLTables();
        foreach (var table in tablesConverted)
        {
            table.TableName = _sqlUtilities.HandleInvalidCharIdentifiers(table.TableName);
        }

        return tablesConverted;
    }

    /// <summary>
    /// True when at least one request for this environment is still pending, that is, has no
    /// Recreated timestamp.
    /// </summary>
    public async Task<bool> TablesToReCreateExist()
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Select count(*) from [BC2SQL].[TableReCreate] Where ReCreated is NULL AND [EnvironmentCode] = @EnvironmentCode");
        command.Parameters.Add(EnvParam());
        command.Connection = connection;

        connection.Open();
        var count = (int?)await command.ExecuteScalarAsync();
        return count > 0;
    }

    /// <summary>
    /// TableName is filled from TableNameToDrop rather than from the Table row, and FullRead keeps
    /// its default value. ORDER BY gives callers a stable order by Table ID.
    /// </summary>
    public async Task<List<TableSchema>> TablesToReCreate()
    {
        var tables = new List<TableSchema>();
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Select [Table ID], [TableNameToDrop] from [BC2SQL].[TableReCreate] Where ReCreated is NULL AND [EnvironmentCode] = @EnvironmentCode ORDER BY [Table ID]",
            connection);
        command.Parameters.Add(EnvParam());

        connection.Open();
        using var adoDataReader = await command.ExecuteReaderAsync(CommandBehavior.CloseConnection);

        while (adoDataReader.Read())
        {
            tables.Add(new TableSchema
            {
                TableId = adoDataReader.GetInt32(adoDataReader.GetOrdinal("Table ID")),
                TableName = adoDataReader.GetString(adoDataReader.GetOrdinal("TableNameToDrop"))
            });
        }

        return tables;
    }

    /// <summary>
    /// Does nothing when the table already has a pending request. Repeated calls before the rebuild
    /// therefore collapse into one request, and the first reason and name given are kept.
    /// </summary>
    public async Task InsertTableToReCreate(int tableId, string reason, string tableNameToDrop)
    {
        if (await TableToReCreateExist(tableId))
        {
            return;
        }

        using var connection = CreateConnection();
        using var command = new SqlCommand(
            $@"
                    INSERT INTO [BC2SQL].[TableReCreate]
                    ([EnvironmentCode],[Table ID],[TableNameToDrop],[Requested],[Reason])
                    VALUES(@EnvironmentCode,@TableId,@TableNameToDrop,@Requested,@Reason)",
            connection);
        command.Parameters.Add(EnvParam());
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", tableId));
        // Requested takes the local time from DateTime.Now, as the Recreated stamps below do, so
        // all these timestamps follow the clock and time zone of the machine running this code.
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterDateTime("Requested", DateTime.Now));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("Reason", Shared.SQL.TableReCreateReason.Fit(reason)));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("TableNameToDrop", tableNameToDrop));

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was inserted");
        }
    }

    /// <summary>
    /// The duplicate check looks only at Table ID. A pending request for the same table under any
    /// company, or under none, also makes this call return without inserting.
    /// </summary>
    public async Task InsertTableToReCreate(int tableId, string reason, string tableNameToDrop, Guid companyId)
    {
        if (await TableToReCreateExist(tableId))
        {
            return;
        }

        using var connection = CreateConnection();
        using var command = new SqlCommand(
            $@"
                    INSERT INTO [BC2SQL].[TableReCreate]
                    ([EnvironmentCode],[Table ID],[TableNameToDrop],[Requested],[Reason],[Company ID])
                    VALUES(@EnvironmentCode,@TableId,@TableNameToDrop,@Requested,@Reason,@CompanyId)",
            connection);
        command.Parameters.Add(EnvParam());
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", tableId));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterDateTime("Requested", DateTime.Now));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("Reason", Shared.SQL.TableReCreateReason.Fit(reason)));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("TableNameToDrop", tableNameToDrop));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterGuid("CompanyId", companyId));

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was inserted");
        }
    }

    /// <summary>
    /// Stamps every pending request of the table with the local time, whatever company it carries.
    /// With nothing pending the method returns quietly, so the throw fires only if the rows change
    /// between the check and the update.
    /// </summary>
    public async Task UpdateTableToReCreate(int tableId)
    {
        if (!await TableToReCreateExist(tableId))
        {
            return;
        }

        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "UPDATE [BC2SQL].[TableReCreate] SET [Recreated] = @Recreated Where [Table ID] = @TableId and [Recreated] is null AND [EnvironmentCode] = @EnvironmentCode",
            connection);
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", tableId));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterDateTime("Recreated", DateTime.Now));
        command.Parameters.Add(EnvParam());

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was updated");
        }
    }

    /// <summary>
    /// The existence check and the update both look only at pending rows for this table and
    /// company, so an earlier request's Recreated time stays.
    /// </summary>
    public async Task UpdateTableToReCreate(int tableId, Guid companyId)
    {
        if (!await TableToReCreateExist(tableId, companyId))
        {
            return;
        }

        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "UPDATE [BC2SQL].[TableReCreate] SET [Recreated] = @Recreated Where [Table ID] = @TableId AND [Company ID] = @CompanyId AND [Recreated] is null AND [EnvironmentCode] = @EnvironmentCode",
            connection);
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", tableId));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterDateTime("Recreated", DateTime.Now));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterGuid("CompanyId", companyId));
        command.Parameters.Add(EnvParam());

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was updated");
        }
    }

    /// <summary>
    /// Returns one row per company that has stored progress for the table; an empty list means no
    /// progress row exists. Every column is read with a non-null getter, so a NULL value throws.
    /// </summary>
    public async Task<List<TableReCreateProgress>> GetTableReCreateProgress(int tableId)
    {
        var progressRows = new List<TableReCreateProgress>();
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Select * from [BC2SQL].[TableReCreateProgress] Where [Table ID] = @TableId AND [EnvironmentCode] = @EnvironmentCode",
            connection);
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", tableId));
        command.Parameters.Add(EnvParam());

        connection.Open();
        using var adoDataReader = await command.ExecuteReaderAsync(CommandBehavior.CloseConnection);

        while (adoDataReader.Read())
        {
            progressRows.Add(new TableReCreateProgress
            {
                TableId = adoDataReader.GetInt32(adoDataReader.GetOrdinal("Table ID")),
                CompanyId = adoDataReader.GetGuid(adoDataReader.GetOrdinal("Company ID")),
                LastPosition = adoDataReader.GetString(adoDataReader.GetOrdinal("LastPosition")),
                TotalRecords = adoDataReader.GetInt32(adoDataReader.GetOrdinal("TotalRecords")),
                RecordsFetched = adoDataReader.GetInt32(adoDataReader.GetOrdinal("RecordsFetched")),
                FetchStartRowVersion = adoDataReader.GetInt64(adoDataReader.GetOrdinal("FetchStartRowVersion")),
                FetchStart = adoDataReader.GetDateTime(adoDataReader.GetOrdinal("FetchStart")),
                CompanyCompleted = adoDataReader.GetBoolean(adoDataReader.GetOrdinal("CompanyCompleted")),
                FieldFingerprint = adoDataReader.GetString(adoDataReader.GetOrdinal("FieldFingerprint")),
            });
        }

        return progressRows;
    }

    /// <summary>
    /// Runs an update first and inserts only when no row matched, both on the same open connection;
    /// the key is table, company and environment. A null LastPosition is stored as an empty string,
    /// so GetTableReCreateProgress later reads it back as empty, not null.
    /// </summary>
    public async Task UpsertTableReCreateProgress(TableReCreateProgress progress)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            @"UPDATE [BC2SQL].[TableReCreateProgress]
                    SET [LastPosition] = @LastPosition, [TotalRecords] = @TotalRecords, [RecordsFetched] = @RecordsFetched,
                        [FetchStartRowVersion] = @FetchStartRowVersion, [FetchStart] = @FetchStart,
                        [CompanyCompleted] = @CompanyCompleted, [FieldFingerprint] = @FieldFingerprint
                    WHERE [Table ID] = @TableId AND [Company ID] = @CompanyId AND [EnvironmentCode] = @EnvironmentCode", connection);
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", progress.TableId));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterGuid("CompanyId", progress.CompanyId));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("LastPosition", progress.LastPosition ?? ""));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TotalRecords", progress.TotalRecords));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("RecordsFetched", progress.RecordsFetched));
        // FetchStartRowVersion is sent as a bigint, matching the GetInt64 read in
        // GetTableReCreateProgress.
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterBigInteger("FetchStartRowVersion", progress.FetchStartRowVersion));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterDateTime("FetchStart", progress.FetchStart));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterBoolean("CompanyCompleted", progress.CompanyCompleted));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("FieldFingerprint", progress.FieldFingerprint));
        command.Parameters.Add(EnvParam());

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();

        if (noOfRows == 0)
        {
            // The insert builds every parameter again because the existing ones already belong to
            // the update command's collection and cannot be shared.
            using var insertCommand = new SqlCommand(
            $@"
                    INSERT INTO [BC2SQL].[TableReCreateProgress]
                    ([EnvironmentCode],[Table ID],[Company ID],[LastPosition],[TotalRecords],[RecordsFetched],[FetchStartRowVersion],[FetchStart],[CompanyCompleted],[FieldFingerprint])
                    VALUES(@EnvironmentCode,@TableId,@CompanyId,@LastPosition,@TotalRecords,@RecordsFetched,@FetchStartRowVersion,@FetchStart,@CompanyCompleted,@FieldFingerprint)",
            connection);
            insertCommand.Parameters.Add(EnvParam());
            insertCommand.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", progress.TableId));
            insertCommand.Parameters.Add(_sqlUtilities.CreateSqlParameterGuid("CompanyId", progress.CompanyId));
            insertCommand.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("LastPosition", progress.LastPosition ?? ""));
            insertCommand.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TotalRecords", progress.TotalRecords));
            insertCommand.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("RecordsFetched", progress.RecordsFetched));
            insertCommand.Parameters.Add(_sqlUtilities.CreateSqlParameterBigInteger("FetchStartRowVersion", progress.FetchStartRowVersion));
            insertCommand.Parameters.Add(_sqlUtilities.CreateSqlParameterDateTime("FetchStart", progress.FetchStart));
            insertCommand.Parameters.Add(_sqlUtilities.CreateSqlParameterBoolean("CompanyCompleted", progress.CompanyCompleted));
            insertCommand.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("FieldFingerprint", progress.FieldFingerprint));
            noOfRows = await insertCommand.ExecuteNonQueryAsync();
            if (noOfRows == 0)
            {
                throw new Exception("No records was inserted");
            }
        }
    }

    /// <summary>
    /// Clears the progress of every company for the table in this environment. There is no
    /// row-count check, so a table without progress causes no error.
    /// </summary>
    public async Task DeleteTableReCreateProgress(int tableId)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "DELETE FROM [BC2SQL].[TableReCreateProgress] WHERE [Table ID] = @TableId AND [EnvironmentCode] = @EnvironmentCode",
            connection);

        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", tableId));
        command.Parameters.Add(EnvParam());

        connection.Open();
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Pending means Recreated IS NULL; requests for the same table that already have a Recreated
    /// value do not count.
    /// </summary>
    private async Task<bool> TableToReCreateExist(int tableId)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Select count(*) from [BC2SQL].[TableReCreate] Where [Table ID] = @TableId and ReCreated is NULL AND [EnvironmentCode] = @EnvironmentCode",
            connection);
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", tableId));
        command.Parameters.Add(EnvParam());

        connection.Open();
        var count = (int?)await command.ExecuteScalarAsync();
        return count > 0;
    }

    /// <summary>
    /// The same test narrowed to one company. It is used by the company overload of
    /// UpdateTableToReCreate.
    /// </summary>
    private async Task<bool> TableToReCreateExist(int tableId, Guid companyId)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Select count(*) from [BC2SQL].[TableReCreate] Where [Table ID] = @TableId  AND [Company ID] = @CompanyId AND ReCreated is NULL AND [EnvironmentCode] = @EnvironmentCode",
            connection);
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", tableId));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterGuid("CompanyId", companyId));
        command.Parameters.Add(EnvParam());

        connection.Open();
        var count = (int?)await command.ExecuteScalarAsync();
        return count > 0;
    }

    /// <summary>
    /// Removes every field row of the table in this environment. A table without fields affects
    /// zero rows and raises no error.
    /// </summary>
    public async Task DeleteBC2SQLFields(int tableId)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "DELETE FROM [BC2SQL].[Field] WHERE [Table ID] = @TableId AND [EnvironmentCode] = @EnvironmentCode",
            connection);

        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", tableId));
        command.Parameters.Add(EnvParam());

        connection.Open();
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reads all fields of the environment, then loads the table list and copies each field's table
    /// name from the Table row with the matching Table ID.
    /// </summary>
    public async Task<List<FieldSchema>> GetBC2SQLFields()
    {
        var fields = new List<FieldSchema>();
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Select * from [BC2SQL].[Field] Where [EnvironmentCode] = @EnvironmentCode",
            connection);
        command.Parameters.Add(EnvParam());

        connection.Open();
        using var adoDataReader = await command.ExecuteReaderAsync(CommandBehavior.CloseConnection);

        while (adoDataReader.Read())
        {
            fields.Add(new FieldSchema
            {
                TableID = adoDataReader.GetInt32(adoDataReader.GetOrdinal("Table ID")),
                FieldID = adoDataReader.GetInt32(adoDataReader.GetOrdinal("Field ID")),
                FieldName = adoDataReader.GetString(adoDataReader.GetOrdinal("Field Name")),
                FieldType = adoDataReader.GetString(adoDataReader.GetOrdinal("Field Type")),
                FieldLength = adoDataReader.GetInt32(adoDataReader.GetOrdinal("Field Length")),
                PrimaryKey = adoDataReader.GetBoolean(adoDataReader.GetOrdinal("Primary Key")),
                SystemId = adoDataReader.GetBoolean(adoDataReader.GetOrdinal("System Id"))
            });
        }

        var tables = await GetBC2SQLTables();
        foreach (var field in fields)
        {
            // First throws InvalidOperationException when a field's Table ID has no Table row. For
            // example, a table deleted through DeleteBC2SQLTable while its fields remain makes
            // this whole method fail.
            field.TableName = tables.Where(x => x.TableId == field.TableID).Select(x => x.TableName).First();
        }

        return fields;
    }

    /// <summary>
    /// Fields already stored for the same table and field ID are skipped. A changed name, type or
    /// length of an existing field is therefore not written here, and the stored values stay as
    /// first inserted.
    /// </summary>
    public async Task InsertBC2SQLField(FieldSchema bcField)
    {
        if (await FieldExistInBC2SQL(bcField))
        {
            return;
        }

        using var connection = CreateConnection();
        using var command = new SqlCommand(
            $@"
                    INSERT INTO [BC2SQL].[Field]
                    ([EnvironmentCode],[Table ID],[Field ID],[Field Name],[Field Type],[Primary Key],[System Id],[Field Length])
                    VALUES(@EnvironmentCode,@TableId,@FieldId,@FieldName,@FieldType,@PrimaryKey,@SystemId,@FieldLength)",
            connection);

        command.Parameters.Add(EnvParam());
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", bcField.TableID));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("FieldId", bcField.FieldID));
        // Parameters bind by name, so their order here does not need to follow the column list.
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("FieldType", bcField.FieldType));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("FieldName", bcField.FieldName));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterBoolean("PrimaryKey", bcField.PrimaryKey));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterBoolean("SystemId", bcField.SystemId));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("FieldLength", bcField.FieldLength));

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was inserted");
        }
    }

    /// <summary>
    /// An absent field makes the method return quietly. The no-rows throw is reachable only if the
    /// row disappears between the existence check and the delete.
    /// </summary>
    public async Task DeleteBC2SQLField(FieldSchema bcField)
    {
        if (!await FieldExistInBC2SQL(bcField))
        {
            return;
        }

        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Delete from [BC2SQL].[Field] Where [Table ID] = @TableId and [Field ID] = @FieldId AND [EnvironmentCode] = @EnvironmentCode",
            connection);

        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", bcField.TableID));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("FieldId", bcField.FieldID));
        command.Parameters.Add(EnvParam());
        connection.Open();

        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was deleted");
        }
    }

    /// <summary>
    /// SingleRow limits the reader to at most one row, so the list only records whether a matching
    /// row came back.
    /// </summary>
    private async Task<bool> FieldExistInBC2SQL(FieldSchema bcField)
    {
        var fields = new List<FieldSchema>();
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Select * from [BC2SQL].[Field] Where [Table ID] = @TableId and [Field ID] = @FieldId AND [EnvironmentCode] = @EnvironmentCode",
            connection);
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("TableId", bcField.TableID));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("FieldId", bcField.FieldID));
        command.Parameters.Add(EnvParam());

        connection.Open();
        using var adoDataReader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
        while (adoDataReader.Read())
        {
            fields.Add(new FieldSchema
            {
                TableID = adoDataReader.GetInt32(adoDataReader.GetOrdinal("Table ID")),
                FieldID = adoDataReader.GetInt32(adoDataReader.GetOrdinal("Field ID"))
            });
        }

        return fields.Count() != 0;
    }

    /// <summary>
    /// Replaces an existing entry for the address by deleting it and inserting it again. The insert
    /// writes only Email and NotifyInterval, so re-adding an address discards its stored LastCheck
    /// and LastDigest and leaves those columns at the table's defaults.
    /// </summary>
    public async Task InsertBC2SQLLogEmail(LogEmail logEmail)
    {
        if (await BC2SQLLogEmailExist(logEmail))
        {
            await DeleteBC2SQLLogEmail(logEmail);
        }

        using var connection = CreateConnection();
        using var command = new SqlCommand(
            $@"
                    INSERT INTO [BC2SQL].[LogEmail]
                    ([EnvironmentCode],[Email],[NotifyInterval])
                    VALUES(@EnvironmentCode,@Email,@NotifyInterval)",
            connection);
        command.Parameters.Add(EnvParam());
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("Email", logEmail.Email));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("NotifyInterval", logEmail.NotifyInterval));

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was inserted");
        }
    }

    /// <summary>
    /// Changes only the interval and keeps LastCheck and LastDigest, unlike InsertBC2SQLLogEmail.
    /// An address that is not stored throws.
    /// </summary>
    public async Task UpdateBC2SQLLogEmail(LogEmail logEmail)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            $@"
                    UPDATE [BC2SQL].[LogEmail] SET [NotifyInterval] = @NotifyInterval Where [Email] = @Email AND [EnvironmentCode] = @EnvironmentCode",
            connection);
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("Email", logEmail.Email));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("NotifyInterval", logEmail.NotifyInterval));
        command.Parameters.Add(EnvParam());

        connection.Open();
        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was updated");
        }
    }

    /// <summary>
    /// A null entry is ignored, whereas a stored address that is missing throws below.
    /// </summary>
    public async Task DeleteBC2SQLLogEmail(LogEmail logEmail)
    {
        if (logEmail is null)
        {
            return;
        }

        using var connection = CreateConnection();
        using var command = new SqlCommand(
            $@"Delete from [BC2SQL].[LogEmail] Where [Email] = @Email AND [EnvironmentCode] = @EnvironmentCode",
            connection);

        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("Email", logEmail.Email));
        command.Parameters.Add(EnvParam());
        connection.Open();

        var noOfRows = await command.ExecuteNonQueryAsync();
        if (noOfRows == 0)
        {
            throw new Exception("No records was deleted");
        }
    }

    /// <summary>
    /// There is no row-count check, so an unknown address updates nothing and raises no error.
    /// </summary>
    public async Task UpdateBC2SQLLogEmailLastCheck(string email, DateTime lastCheck)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            $@"
                    UPDATE [BC2SQL].[LogEmail] SET [LastCheck] = @LastCheck Where [Email] = @Email AND [EnvironmentCode] = @EnvironmentCode",
            connection);

        command.Parameters.Add(_sqlUtilities.CreateSqlParameterDateTime("LastCheck", lastCheck));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("Email", email));
        command.Parameters.Add(EnvParam());

        connection.Open();
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Follows the same pattern as the LastCheck update, applied to the LastDigest column; an
    /// unknown address is likewise ignored.
    /// </summary>
    public async Task UpdateBC2SQLLogEmailLastDigest(string email, DateTime lastDigest)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            $@"
                    UPDATE [BC2SQL].[LogEmail] SET [LastDigest] = @LastDigest Where [Email] = @Email AND [EnvironmentCode] = @EnvironmentCode",
            connection);

        command.Parameters.Add(_sqlUtilities.CreateSqlParameterDateTime("LastDigest", lastDigest));
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("Email", email));
        command.Parameters.Add(EnvParam());

        connection.Open();
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The address comparison follows the column's collation, so the database, not this code,
    /// decides whether letter case matters.
    /// </summary>
    private async Task<bool> BC2SQLLogEmailExist(LogEmail logEmail)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(
            "Select count(*) from [BC2SQL].[LogEmail] Where [Email] = @Email AND [EnvironmentCode] = @EnvironmentCode");
        command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("Email", logEmail.Email));
        command.Parameters.Add(EnvParam());
        command.Connection = connection;

        connection.Open();
        var count = (int?)await command.ExecuteScalarAsync();
        return count > 0;
    }
}
