/*
 * Stores synchronized table data in SQL Server through ADO.NET. It creates and drops tables and
 * columns from TableSchema definitions, loads records with SqlBulkCopy or a temp-table MERGE, and
 * answers status and reconciliation queries keyed by [$systemId] and [CompanyCode]. Most
 * operations first ask INFORMATION_SCHEMA whether the table exists, on a connection of their own,
 * and then build SQL text with bracketed identifiers and parameterized values. Connections are
 * opened per call and never shared across calls, so steps that rely on a temp table or a
 * transaction stay on one connection. Full reloads are built in the staging schema and swapped
 * into the data schema by FlipTempTable.
 */
using Shared.Model;
using Shared.SQL.Interface;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using MSSQL.Interface;
using Shared.Helper;
using Shared.SQL;
using System.Data;
using System.Text;

namespace MSSQL
{
    public class MSSQLDataRepository : ISQLDataRepository
    {
        /// <summary>
        /// Read once in the constructor to pull the connection string and the environment code.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly IMSSQLUtilities _sqlUtilities;
        private readonly string _connString;
        /// <summary>
        /// Default schema for all data tables, taken from the EnvironmentCode setting and used as
        /// the schema name unchanged.
        /// </summary>
        private readonly string _dataSchema;
        /// <summary>
        /// Derived from the data schema with a "__stg" suffix, so EnvironmentCode "env" gives
        /// staging schema "env__stg".
        /// </summary>
        private readonly string _stagingSchema;

        /// <summary>
        /// Used for the aggregate status queries and for the MERGE in BulkUpsertViaTempTable.
        /// </summary>
        private const int DataStatusCommandTimeoutSeconds = 300;
        /// <summary>
        /// Used for company-wide deletes and for UPDATE STATISTICS, which can scan whole tables.
        /// </summary>
        private const int DataRecordDeleteCommandTimeoutSeconds = 600;

        public string StagingSchema => _stagingSchema;

        public MSSQLDataRepository(IConfiguration configuration,
            IMSSQLUtilities sqlUtilities)
        {
            _configuration = configuration;
            _sqlUtilities = sqlUtilities;
            _connString = _configuration.GetConnectionString("MicrosoftSql");
            _dataSchema = _configuration["EnvironmentCode"];
            _stagingSchema = $"{_dataSchema}__stg";
        }

        /// <summary>
        /// Each call returns a new, unopened connection that the caller must open and dispose;
        /// nothing in this class holds a connection between calls.
        /// </summary>
        private SqlConnection CreateConnection()
        {
            return new SqlConnection(_connString);
        }

        /// <summary>
        /// Drops the table if it exists and does nothing otherwise. A null or empty schema name
        /// falls back to the data schema.
        /// </summary>
        public async Task DropTable(TableSchema table, string schemaName)
        {
            if (string.IsNullOrEmpty(schemaName)) schemaName = _dataSchema;
            // The existence check runs on its own connection before the drop connection is
            // created.
            if (!await TableExist(table.TableName, schemaName)) return;

            var tableName = _sqlUtilities.HandleInvalidCharIdentifiers(table.TableName);

            using var connection = CreateConnection();
            var dropCmd = BuildDropTableCommand(tableName, schemaName);

            using var command = new SqlCommand(dropCmd, connection);
            connection.Open();
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// With table "Item" and schema "env" this returns "DROP TABLE [env].[Item]". The caller
        /// passes a name that has already gone through HandleInvalidCharIdentifiers, except
        /// FlipTempTable, which passes the "_OLD" name as given.
        /// </summary>
        internal string BuildDropTableCommand(string tableName, string schemaName)
        {
            var sb = new StringBuilder();
            sb.Append("DROP TABLE " + "[" + schemaName + "].[" + tableName + "]");
            return sb.ToString();
        }

        /// <summary>
        /// Loads every base table name in the schema and checks for the converted name with
        /// List.Contains. That comparison is ordinal and case-sensitive, whatever the server
        /// collation.
        /// </summary>
        private async Task<bool> TableExist(string tableName, string schemaName)
        {
            var allTables = await GetAllTablesBySchemaName(schemaName);
            var convertedTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName);
            return allTables.Contains(convertedTableName);
        }

        public async Task<bool> TableExists(string tableName, string schemaName)
        {
            return await TableExist(tableName, schemaName);
        }

        /// <summary>
        /// Reads TABLE_NAME for each base table (views are excluded) in the given schema. A null
        /// schema is sent as an empty string instead of DBNull.
        /// </summary>
        private async Task<List<string>> GetAllTablesBySchemaName(string schemaName)
        {
            var allTables = new List<string>();

            using var connection = CreateConnection();
            using var command = new SqlCommand(@"
                    Select *
                    from INFORMATION_SCHEMA.TABLES
                    WHERE [TABLE_TYPE] = 'BASE TABLE'
                    and [TABLE_SCHEMA] = @SchemaName", connection);

            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("SchemaName", schemaName ?? string.Empty));

            connection.Open();
            using SqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.CloseConnection);
            while (reader.Read())
            {
                allTables.Add(reader.GetString(reader.GetOrdinal("TABLE_NAME")));
            }

            return allTables;
        }

        /// <summary>
        /// Creates the table only if it is absent, so calling it again is a no-op. Unlike
        /// DropTable, it does not replace an empty schema name with the data schema.
        /// </summary>
        public async Task CreateTable(TableSchema table, string schemaName)
        {
            if (await TableExist(table.TableName, schemaName)) return;

            using var connection = CreateConnection();
            string createCmd = BuildCreateTableCommand(table, schemaName);

            using var command = new SqlCommand(createCmd, connection);
            connection.Open();
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Produces one batch holding the CREATE TABLE and two nonclustered indexes. The primary
        /// key and the first index name [$systemId] and [SystemModifiedAt], which this method does
        /// not add, so table.Fields must supply columns with those names or the batch fails.
        /// </summary>
        internal string BuildCreateTableCommand(TableSchema table, string schemaName)
        {
            var tableName = _sqlUtilities.HandleInvalidCharIdentifiers(table.TableName);

            var sb = new StringBuilder();
            sb.Append("CREATE TABLE [");
            sb.Append(schemaName);
            sb.Append("].[");
            sb.Append(tableName);
            sb.Append("](");

            // Each field ends with a comma because the two system columns below always follow, so
            // no trailing comma is left before the constraint.
            foreach (var field in table.Fields)
            {
                sb.Append(BuildCreateFieldCommand(field));
                sb.Append(",");
            }

            // SyncRowVersion is added to every table and is the only generated column declared NOT
            // NULL; the reconciliation queries below compare it with incoming row versions.
            var systemRowVerField = new FieldSchema() { FieldName = "SyncRowVersion", FieldType = "BigInteger", FieldLength = 0 };
            sb.Append(BuildCreateFieldCommand(systemRowVerField));
            sb.Append(" NOT NULL,");

            // CompanyCode is added as a column so one physical table can hold rows for many
            // companies; every later query filters or joins on it.
            var systemCompanyField = new FieldSchema() { FieldName = "CompanyCode", FieldType = "Code", FieldLength = 10 };
            sb.Append(BuildCreateFieldCommand(systemCompanyField));
            sb.AppendLine(",");

            // A 17-digit UTC timestamp down to milliseconds makes the constraint and index names
            // unique, because they are schema-scoped and a table re-created under the same name
            // would otherwise clash.
            var uniqueTimestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            var pkName = $"pk_{tableName}_{uniqueTimestamp}";
            // The composite key means the same system id can exist once per company.
            sb.AppendLine($"CONSTRAINT [{pkName}] PRIMARY KEY ([$systemId], [CompanyCode])");
            sb.AppendLine(");");

            sb.AppendLine();

            var indexName = $"IX_{tableName}_{uniqueTimestamp}";

            // Supports the per-company MAX(SystemModifiedAt) status queries.
            sb.AppendLine(
                $"CREATE NONCLUSTERED INDEX [{indexName}_SystemModifiedAt_CompanyCode] " +
                $"ON [{schemaName}].[{tableName}] ([CompanyCode],[SystemModifiedAt]);");

            // Supports the per-company MAX(SyncRowVersion) lookup and the row-version comparisons.
            sb.AppendLine(
                $"CREATE NONCLUSTERED INDEX [{indexName}_SyncRowVersion_CompanyCode] " +
                $"ON [{schemaName}].[{tableName}] ([CompanyCode],[SyncRowVersion]);");

            return sb.ToString();
        }

        /// <summary>
        /// Builds "[name] [type]" and appends "(length) " only for the types AddFieldLength lists.
        /// A Text field of length 50 gives "[name] [mapped type](50) ", and a BigInteger field
        /// gives "[name] [mapped type]" with no length.
        /// </summary>
        private string BuildCreateFieldCommand(FieldSchema field)
        {
            var sb = new StringBuilder();
            sb.Append("[");
            sb.Append(_sqlUtilities.HandleInvalidCharIdentifiers(field.FieldName));
            sb.Append("] ");
            sb.Append("[");
            sb.Append(_sqlUtilities.MapToSQLDataType(field.FieldType));
            sb.Append("]");

            if (AddFieldLength(field.FieldType))
            {
                sb.Append("(");
                sb.Append(HandleFieldLength(field));
                sb.Append(") ");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the text placed inside the type's parentheses: Blob becomes MAX, Decimal is
        /// fixed at precision 38 and scale 20, RecordId at 200, and any other type uses
        /// FieldLength. This only matters for types AddFieldLength accepts; Option reaches the
        /// default case and uses FieldLength.
        /// </summary>
        private string HandleFieldLength(FieldSchema field)
        {
            switch (field.FieldType.ToLower())
            {
                case "blob":
                    return "MAX";
                case "code":
                case "text":
                case "enum":
                case "dateformula":
                case "tablefilter":
                    return field.FieldLength.ToString();
                case "decimal":
                    return "38,20";
                case "recordid":
                    return "200";
                default:
                    return field.FieldLength.ToString();
            }
        }

        /// <summary>
        /// Chooses which field types get a length suffix; the match ignores case through ToLower.
        /// Types not listed here get no parentheses even if FieldLength is set.
        /// </summary>
        private bool AddFieldLength(string bcFieldType)
        {
            switch (bcFieldType.ToLower())
            {
                case "blob":
                case "code":
                case "text":
                case "enum":
                case "dateformula":
                case "tablefilter":
                case "decimal":
                case "recordid":
                case "option":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Drops the column from the data-schema table if it is found; otherwise does nothing.
        /// </summary>
        public async Task DropColumn(FieldSchema field)
        {
            if (!await FieldExist(field)) return;

            var tableName = _sqlUtilities.HandleInvalidCharIdentifiers(field.TableName);
            StringBuilder sb = new();
            // Always targets the data schema; there is no schema argument.
            sb.Append("ALTER TABLE " + "[" + _dataSchema + "].[");
            sb.Append(tableName);
            sb.Append("] DROP COLUMN ");
            sb.Append("[");
            sb.Append(_sqlUtilities.HandleInvalidCharIdentifiers(field.FieldName));
            sb.Append("] ");
            var dropColumnQuery = sb.ToString();

            using var connection = CreateConnection();
            using var command = new SqlCommand(dropColumnQuery, connection);
            connection.Open();
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Compares the converted field name with the list of column names, using an ordinal,
        /// case-sensitive match.
        /// </summary>
        private async Task<bool> FieldExist(FieldSchema field)
        {
            var tableName = _sqlUtilities.HandleInvalidCharIdentifiers(field.TableName);
            var convertedFieldName = _sqlUtilities.HandleInvalidCharIdentifiers(field.FieldName);
            var allFields = await GetAllFields(tableName);
            return allFields.Contains(convertedFieldName);
        }

        /// <summary>
        /// Filters INFORMATION_SCHEMA.COLUMNS by table name only, so columns of a same-named table
        /// in any schema, such as the staging schema, are included.
        /// </summary>
        private async Task<List<string>> GetAllFields(string tableName)
        {
            var allFields = new List<string>();

            using var connection = CreateConnection();
            using var command = new SqlCommand(
                    "Select [COLUMN_NAME] from INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = @TableName", connection);

            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("TableName", tableName));

            connection.Open();
            using SqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.CloseConnection);
            while (reader.Read())
            {
                allFields.Add(reader.GetString(reader.GetOrdinal("COLUMN_NAME")));
            }

            return allFields;
        }

        /// <summary>
        /// Returns one DataStatus per (table, company) pair that has rows. Tables come from the
        /// data schema and must match a TableSchema by exact TableName, and CompanyCode values that
        /// match no Company are skipped. Pairs with no rows produce no entry.
        /// </summary>
        public async Task<List<DataStatus>> GetBC2SQLDataStatus(List<Company> companies, List<TableSchema> tables)
        {
            var dataStatuses = new List<DataStatus>();

            var tableNames = await GetAllTablesBySchemaName(_dataSchema);
            if (tableNames.Count == 0) return dataStatuses;

            // A single open connection serves every table, which works because each reader is
            // disposed at the end of its loop pass before the next command runs.
            using var connection = CreateConnection();
            await connection.OpenAsync();

            foreach (var tableName in tableNames)
            {
                var table = tables.FirstOrDefault(x => x.TableName == tableName);
                if (table is null) continue;

                // SINGLE AGGREGATE QUERY PER TABLE — returns all companies at once
                string statusQuery =
                    $"SELECT CompanyCode, MAX([SystemModifiedAt]) AS LastModified, COUNT(*) AS TotalRecords " +
                    $"FROM [{_dataSchema}].[{tableName}] GROUP BY CompanyCode";

                using var command = new SqlCommand(statusQuery, connection);
                // Status queries scan whole tables, so they get the longer 300-second timeout
                // instead of the default.
                command.CommandTimeout = DataStatusCommandTimeoutSeconds;

                using SqlDataReader reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var code = reader.GetString(reader.GetOrdinal("CompanyCode"));
                    var company = companies.FirstOrDefault(x => x.CompanyCode == code);
                    if (company is null) continue;

                    dataStatuses.Add(new DataStatus
                    {
                        TableId = table.TableId,
                        CompanyId = company.CompanyId,
                        TotalRecords = reader.GetInt32(reader.GetOrdinal("TotalRecords")),
                        LastModified = reader.GetDateTime(reader.GetOrdinal("LastModified")),
                    });
                }
            }

            return dataStatuses;
        }

        /// <summary>
        /// Returns null when the name is empty, the table is missing, or the company has no rows;
        /// otherwise returns the count and latest SystemModifiedAt for that company.
        /// </summary>
        public async Task<SQLTableStatus> GetBC2SQLTableStatus(string companyCode, string tableName)
        {
            if (string.IsNullOrEmpty(tableName)) return null;
            if (!await TableExist(tableName, _dataSchema)) return null;

            using var connection = CreateConnection();
            await connection.OpenAsync();

            var query =
                $"SELECT MAX([SystemModifiedAt]) AS LastModified, COUNT(*) AS TotalRecords " +
                $"FROM [{_dataSchema}].[{tableName}] WHERE [CompanyCode] = @CompanyCode";

            using var command = new SqlCommand(query, connection)
            {
                CommandTimeout = DataStatusCommandTimeoutSeconds
            };

            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("CompanyCode", companyCode));

            using var reader = await command.ExecuteReaderAsync();
            // An aggregate without GROUP BY always returns one row, so this early return only
            // guards against an unexpected empty result.
            if (!await reader.ReadAsync()) return null;

            var totalRecords = reader.GetInt32(reader.GetOrdinal("TotalRecords"));
            // With zero rows MAX returns NULL, and GetDateTime would throw on it; returning null
            // here avoids reading LastModified.
            if (totalRecords == 0) return null;

            return new SQLTableStatus
            {
                TableName = tableName,
                CompanyCode = companyCode,
                TotalRecords = totalRecords,
                LastModified = reader.GetDateTime(reader.GetOrdinal("LastModified"))
            };
        }

        /// <summary>
        /// Chooses the load path by whether the target table is empty: an empty table gets a plain
        /// bulk insert, and a populated one gets a MERGE through a temp table. Both paths run on
        /// this one connection. Null or empty Records is a no-op, and the table is not checked for
        /// existence, so a missing table raises a SqlException from the count query.
        /// </summary>
        public async Task UpsertData(TableData tableData)
        {
            if (tableData.Records == null || tableData.Records.Count == 0) return;

            using var connection = CreateConnection();

            await connection.OpenAsync();

            if (await TableIsEmpty(connection, _sqlUtilities.HandleInvalidCharIdentifiers(tableData.TableName)))
            {
                await BulkInsertData(connection, tableData, _dataSchema);
            }
            else
            {
                await BulkUpsertViaTempTable(connection, tableData);
            }

            await connection.CloseAsync();
        }

        /// <summary>
        /// Bulk-inserts into the given schema. If SQL Server reports a duplicate key, it falls back
        /// to ReplaceData, which deletes the clashing rows and inserts the whole set again. Other
        /// SQL errors propagate.
        /// </summary>
        public async Task BulkInsertData(TableData tableData, string schemaName)
        {
            try
            {
                using var connection = CreateConnection();
                await connection.OpenAsync();
                await BulkInsertData(connection, tableData, schemaName);
                await connection.CloseAsync();
            }
            catch (SqlException ex) when (IsDuplicateKeyViolation(ex))
            {
                await ReplaceData(tableData, schemaName);
            }
        }

        /// <summary>
        /// Numbers 2627 and 2601 are SQL Server's duplicate-key errors for a unique constraint or
        /// primary key and for a unique index.
        /// </summary>
        private static bool IsDuplicateKeyViolation(SqlException ex)
        {
            return ex.Errors.Cast<SqlError>()
                .Any(e => e.Number == 2627 || e.Number == 2601);
        }

        /// <summary>
        /// Deletes every incoming system id for the record set's company and then bulk-inserts all
        /// records, both inside one transaction so the table never shows the
        /// deleted-but-not-reinserted state. Each record must carry a field flagged SystemId, or
        /// First throws.
        /// </summary>
        private async Task ReplaceData(TableData tableData, string schemaName)
        {
            var tableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableData.TableName);

            var systemIds = tableData.Records
                .Select(r => r.Fields.First(f => f.SystemId).FieldValue)
                .Select(v => v is Guid g ? g : Guid.Parse(v.ToString() ?? Guid.Empty.ToString()))
                .ToList();

            using var connection = CreateConnection();
            await connection.OpenAsync();

            using var transaction = connection.BeginTransaction();

            // DELETE in batches to keep each statement under the SQL Server 2100-parameter limit.
            const int batchSize = 1000;
            // For 2,500 ids this runs three DELETEs of 1000, 1000 and 500 ids, each with @p0 to
            // @p(n-1) plus @CompanyCode, so at most 1001 parameters.
            for (var i = 0; i < systemIds.Count; i += batchSize)
            {
                var batch = systemIds.Skip(i).Take(batchSize).ToList();

                var sb = new StringBuilder();
                sb.Append("DELETE FROM [");
                sb.Append(schemaName);
                sb.Append("].[");
                sb.Append(tableName);
                sb.Append("] WHERE [CompanyCode] = @CompanyCode AND [$systemId] IN (");

                for (var j = 0; j < batch.Count; j++)
                {
                    if (j > 0) sb.Append(',');
                    sb.Append("@p" + j);
                }

                sb.Append(')');

                using var deleteCmd = new SqlCommand(sb.ToString(), connection, transaction);
                deleteCmd.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("CompanyCode", tableData.CompanyCode));

                for (var j = 0; j < batch.Count; j++)
                {
                    deleteCmd.Parameters.Add(new SqlParameter("@p" + j, SqlDbType.UniqueIdentifier) { Value = batch[j] });
                }

                await deleteCmd.ExecuteNonQueryAsync();
            }

            // Passing the transaction is required: a SqlBulkCopy on a connection with an open
            // transaction must enlist in it.
            await BulkInsertData(connection, tableData, schemaName, transaction);

            // If any delete or the insert throws, Commit is never reached and disposing the
            // transaction rolls back all the batches.
            transaction.Commit();

            await connection.CloseAsync();
        }

        public async Task DeleteData(string tableName, string companyCode)
        {
            await DeleteData(tableName, companyCode, _dataSchema);
        }

        /// <summary>
        /// Deletes every row of one company from the table in the given schema; a missing table is
        /// a no-op.
        /// </summary>
        public async Task DeleteData(string tableName, string companyCode, string schemaName)
        {
            if (!await TableExist(tableName, schemaName)) return;

            var convertedTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName);

            using var connection = CreateConnection();

            await connection.OpenAsync();

            await DataRecordDelete(connection, convertedTableName, companyCode, schemaName);

            await connection.CloseAsync();
        }

        /// <summary>
        /// Streams tableData through TableDataDataReader and maps each reader column to the
        /// destination column of the same name, so every column the reader exposes must exist in
        /// the target. TableLock takes a bulk update lock on the table for the copy, and rows are
        /// sent in batches of 20,000 with a 60-second timeout.
        /// </summary>
        private async Task BulkInsertData(
            SqlConnection connection,
            TableData tableData,
            string schemaName,
            SqlTransaction transaction = null)
        {
            if (tableData.Records == null || tableData.Records.Count == 0) return;

            using var bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.TableLock, transaction)
            {
                BatchSize = 20_000,
                BulkCopyTimeout = 60,
                DestinationTableName = $"[{schemaName}].[{_sqlUtilities.HandleInvalidCharIdentifiers(tableData.TableName)}]"
            };

            using var reader = new TableDataDataReader(tableData);

            for (var i = 0; i < reader.FieldCount; i++)
            {
                var fieldName = reader.GetName(i);
                bulkCopy.ColumnMappings.Add(fieldName, fieldName);
            }

            await bulkCopy.WriteToServerAsync(reader);
        }

        /// <summary>
        /// Copies the records into #upsert_tmp and merges them into the data-schema table on
        /// (system id, CompanyCode), updating matches and inserting the rest. The temp table lives
        /// only in this connection's session, so the create, the bulk copy and the MERGE must all
        /// run on the same connection.
        /// </summary>
        private async Task BulkUpsertViaTempTable(SqlConnection connection, TableData tableData)
        {
            var tableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableData.TableName);

            // ① CREATE TEMP TABLE — SELECT TOP 0 to copy exact schema from target, no deprecated SQL types
            using var createCmd = new SqlCommand(
                $"SELECT TOP 0 * INTO #upsert_tmp FROM [{_dataSchema}].[{tableName}]", connection);
            await createCmd.ExecuteNonQueryAsync();

            // ② BULK INSERT into temp table
            using (var bulkCopy = new SqlBulkCopy(connection))
            {
                bulkCopy.BatchSize = 20_000;
                bulkCopy.BulkCopyTimeout = 60;
                bulkCopy.DestinationTableName = "#upsert_tmp";

                using (var reader = new TableDataDataReader(tableData))
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        var fieldName = reader.GetName(i);
                        bulkCopy.ColumnMappings.Add(fieldName, fieldName);
                    }

                    // Without UseInternalTransaction or an outer transaction, the copy into the
                    // temp table is not atomic, which only affects the session-local temp table.
                    await bulkCopy.WriteToServerAsync(reader);
                }
            }

            // ③ Get system ID column name and all column names
            var sysIdCol = tableData.Records.First().Fields.First(f => f.SystemId).FieldName;

            var allCols = tableData.Records.First().Fields.Select(f => f.FieldName).ToList();
            allCols.Add("CompanyCode"); // injected column

            // The match columns are left out of the SET list. For fields [$systemId], [No], [Name]
            // this yields "target.[No] = source.[No], target.[Name] = source.[Name]", while the
            // insert list is "[$systemId], [No], [Name], [CompanyCode]".
            var updateCols = string.Join(", ", allCols.Where(c => c != sysIdCol && c != "CompanyCode")
                .Select(c => $"target.{QuoteIdentifier(c)} = source.{QuoteIdentifier(c)}"));
            var insertCols = string.Join(", ", allCols.Select(c => QuoteIdentifier(c)));
            var insertVals = string.Join(", ", allCols.Select(c => "source." + QuoteIdentifier(c)));
            var sysIdColQuoted = QuoteIdentifier(sysIdCol);

            // ④ MERGE via temp table; CompanyCode injected per-row, not a fixed parameter
            var mergeSql =
                $"MERGE INTO [{_dataSchema}].[{tableName}] AS target " +
                $"USING #upsert_tmp AS source " +
                $"ON (target.{sysIdColQuoted} = source.{sysIdColQuoted} AND target.[CompanyCode] = source.[CompanyCode]) " +
                $"WHEN MATCHED THEN UPDATE SET {updateCols} " +
                $"WHEN NOT MATCHED THEN INSERT ({insertCols}) VALUES ({insertVals});";

            using var mergeCmd = new SqlCommand(mergeSql, connection)
            {
                CommandTimeout = DataStatusCommandTimeoutSeconds
            };
            await mergeCmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Brackets an identifier and doubles any closing bracket, so "a]b" becomes "[a]]b]". Only
        /// the MERGE column names use it; the other builders wrap names in brackets without
        /// escaping.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Returns a command with no connection, for DataRecordDelete to attach one. The company
        /// code is a parameter, while schema and table names are concatenated into the text.
        /// </summary>
        internal SqlCommand BuildDataRecordDeleteCommand(string tableName, string companyCode, string schemaName)
        {
            var cmd = new SqlCommand() { CommandTimeout = DataRecordDeleteCommandTimeoutSeconds };
            StringBuilder sb = new();
            sb.Append("Delete from " + "[" + schemaName + "].[");
            sb.Append(tableName);
            sb.Append("] WHERE ");
            sb.Append("[CompanyCode] = @PrimaryKeyCompanyCode");
            cmd.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("PrimaryKeyCompanyCode", companyCode));
            cmd.CommandText = sb.ToString();
            return cmd;
        }

        /// <summary>
        /// Builds a COUNT(*) over the data-schema table only; the caller supplies the connection.
        /// </summary>
        internal SqlCommand BuildTableIsEmptyCommand(string tableName)
        {
            var cmd = new SqlCommand();
            StringBuilder sb = new();
            sb.Append("Select count(*)");
            sb.Append(" from " + "[" + _dataSchema + "].[");
            sb.Append(tableName);
            sb.Append("]");
            cmd.CommandText = sb.ToString();
            return cmd;
        }

        private async Task DataRecordDelete(SqlConnection connection, string tableName, string companyCode, string schemaName)
        {
            using SqlCommand cmd = BuildDataRecordDeleteCommand(tableName, companyCode, schemaName);
            cmd.Connection = connection;
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// COUNT(*) comes back as a boxed int, so the as int? cast succeeds, and the result is true
        /// only for exactly zero rows.
        /// </summary>
        private async Task<bool> TableIsEmpty(SqlConnection connection, string tableName)
        {
            using SqlCommand cmd = BuildTableIsEmptyCommand(tableName);
            cmd.Connection = connection;
            var result = await cmd.ExecuteScalarAsync() as int?;
            return result == 0;
        }

        /// <summary>
        /// Swaps a fully loaded staging table into the data schema in one transaction: it renames
        /// the current table to "&lt;name&gt;_OLD", moves the staging table across with ALTER
        /// SCHEMA TRANSFER, and drops the old copy. For "Item" the order is Item to Item_OLD,
        /// env__stg.Item to env.Item, then drop env.Item_OLD. Errors are returned in the
        /// OperationResult, not thrown.
        /// </summary>
        public async Task<OperationResult> FlipTempTable(string tableName)
        {
            var op = new OperationResult();

            using var connection = CreateConnection();

            await connection.OpenAsync();

            var oldTableName = tableName + "_OLD";

            // Checked on a separate connection before the transaction starts; when no current
            // table exists, the rename and drop are skipped and only the transfer runs.
            var originalTableExist = await TableExist(tableName, _dataSchema);

            using var transaction = connection.BeginTransaction();

            try
            {
                SqlCommand command;
                if (originalTableExist)
                {
                    // The rename must come first, because the transfer fails if a table with the
                    // same name already exists in the data schema.
                    string renameOriginal = BuildTableRenameCommand(tableName, oldTableName);
                    command = new(renameOriginal, connection, transaction);
                    await command.ExecuteNonQueryAsync();
                }

                command = new(BuildAlterTableSchemaCommand(tableName, _stagingSchema, _dataSchema), connection, transaction);
                await command.ExecuteNonQueryAsync();

                if (originalTableExist)
                {
                    command = new(BuildDropTableCommand(oldTableName, _dataSchema), connection, transaction);
                    await command.ExecuteNonQueryAsync();
                }
                transaction.Commit();
            }
            catch (Exception e)
            {
                // A rollback undoes the rename too, so the current table keeps its name if the
                // transfer or drop fails.
                transaction.Rollback();
                op.Success = false;
                op.AddMessage("Error: " + e.Message);
                if (e.InnerException is not null) op.AddMessage("Error: " + e.InnerException.Message);
            }
            finally
            {
                await connection.CloseAsync();
            }

            return op;
        }

        /// <summary>
        /// With "Item", "env__stg" and "env" this gives "ALTER SCHEMA [env] TRANSFER
        /// [env__stg].[Item]", which moves the table with its data, constraints and indexes.
        /// </summary>
        private string BuildAlterTableSchemaCommand(string tableName, string fromSchema, string toSchema)
        {
            var sb = new StringBuilder();
            sb.Append("ALTER SCHEMA ");
            sb.Append("[" + toSchema + "] ");
            sb.Append("TRANSFER ");
            sb.Append("[" + fromSchema + "].[" + tableName + "]");
            return sb.ToString();
        }

        /// <summary>
        /// sp_rename takes the qualified current name and a bare new name, so the renamed table
        /// stays in the data schema: "EXEC sp_rename '[env].[Item]', 'Item_OLD'".
        /// </summary>
        private string BuildTableRenameCommand(string from, string to)
        {
            var sb = new StringBuilder();
            sb.Append("EXEC sp_rename ");
            sb.Append("'[" + _dataSchema + "].[" + from + "]'");
            sb.Append(", ");
            sb.Append("'" + to + "'");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the given system ids that have no row for the company in the data-schema table.
        /// When the table does not exist, every id is reported missing; when the input or table
        /// name is empty, the result is empty.
        /// </summary>
        public async Task<BCSystemIds> GetMissingSystemIds(BCSystemIds systemIds, string companyCode, string tableName)
        {
            var missingSystemIds = new BCSystemIds();

            if (systemIds?.SystemIds == null || systemIds.SystemIds.Count == 0)
                return missingSystemIds;

            if (string.IsNullOrEmpty(tableName)) return missingSystemIds;
            if (!await TableExist(tableName, _dataSchema))
            {
                missingSystemIds.SystemIds = [.. systemIds.SystemIds];
                return missingSystemIds;
            }

            // The temp table, the bulk copy and the join all depend on this one connection,
            // because #tmp_bc_sysids exists only in its session.
            using var connection = CreateConnection();
            await connection.OpenAsync();

            // ① Temp table for all BC system IDs
            using (var cmd = new SqlCommand(
                "CREATE TABLE #tmp_bc_sysids (sysid uniqueidentifier NOT NULL);", connection))
            {
                await cmd.ExecuteNonQueryAsync();
            }

            // ② Bulk-insert BC system IDs
            var dt = new System.Data.DataTable();
            dt.Columns.Add("sysid", typeof(Guid));
            foreach (var id in systemIds.SystemIds)
                dt.Rows.Add(id);

            using (var bulkCopy = new SqlBulkCopy(connection))
            {
                bulkCopy.DestinationTableName = "#tmp_bc_sysids";
                bulkCopy.ColumnMappings.Add("sysid", "sysid");
                await bulkCopy.WriteToServerAsync(dt);
            }

            // ③ Index for efficient join
            using (var cmd = new SqlCommand(
                "CREATE INDEX IX_tmp_bc_sysids ON #tmp_bc_sysids (sysid);", connection))
            {
                await cmd.ExecuteNonQueryAsync();
            }

            // ④ Single set-based query — only IDs that didn't come back from SQL
            var query =
                $"SELECT t.sysid FROM #tmp_bc_sysids t " +
                $"LEFT JOIN [{_dataSchema}].[{tableName}] p " +
                $"  ON p.[$systemId] = t.sysid AND p.[CompanyCode] = @CompanyCode " +
                $"WHERE p.[$systemId] IS NULL;";

            using (var cmd = new SqlCommand(query, connection))
            {
                cmd.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("CompanyCode", companyCode));
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    missingSystemIds.SystemIds.Add(reader.GetGuid(0));
            }

            await connection.CloseAsync();
            return missingSystemIds;
        }

        /// <summary>
        /// Sorts the given (system id, row version) pairs into Missing, for ids with no row for the
        /// company, and Outdated, for rows whose stored SyncRowVersion is lower than the given
        /// version. Rows at or above the given version are not returned; if the table does not
        /// exist, every id goes to Missing.
        /// </summary>
        public async Task<StaleSystemIds> GetStaleSystemIds(BCSystemIdRowVersions bcRowVersions, string companyCode, string tableName)
        {
            var staleSystemIds = new StaleSystemIds();

            // Only a null object is checked here; a null RowVersions collection would throw on
            // Count.
            if (bcRowVersions == null || bcRowVersions.RowVersions.Count == 0)
                return staleSystemIds;

            if (string.IsNullOrEmpty(tableName)) return staleSystemIds;
            if (!await TableExist(tableName, _dataSchema))
            {
                staleSystemIds.Missing = [.. bcRowVersions.RowVersions.Keys];
                return staleSystemIds;
			}

            using var connection = CreateConnection();
            await connection.OpenAsync();

            // ① Temp table for BC system IDs + row versions
            using (var cmd = new SqlCommand(
                "CREATE TABLE #tmp_bc_verify (sysid uniqueidentifier NOT NULL, rowversion bigint NOT NULL);",
                connection))
            {
                await cmd.ExecuteNonQueryAsync();
            }

            // ② Bulk-insert BC system IDs and row versions
            var dt = new System.Data.DataTable();
            dt.Columns.Add("sysid", typeof(Guid));
            dt.Columns.Add("rowversion", typeof(long));
            foreach (var (sysId, rowVersion) in bcRowVersions.RowVersions)
                dt.Rows.Add(sysId, rowVersion);

            using (var bulkCopy = new SqlBulkCopy(connection))
            {
                bulkCopy.DestinationTableName = "#tmp_bc_verify";
                bulkCopy.ColumnMappings.Add("sysid", "sysid");
                bulkCopy.ColumnMappings.Add("rowversion", "rowversion");
                await bulkCopy.WriteToServerAsync(dt);
            }

            // ③ Index for efficient join
            using (var cmd = new SqlCommand(
                "CREATE INDEX IX_tmp_bc_verify ON #tmp_bc_verify (sysid);",
                connection))
            {
                await cmd.ExecuteNonQueryAsync();
            }

            // ④ Single set-based query — missing (p is NULL → missing=1) or outdated (SyncRowVersion < rowversion → missing=0)
            var query =
                $"SELECT t.sysid, CASE WHEN p.[$systemId] IS NULL THEN 1 ELSE 0 END AS missing FROM #tmp_bc_verify t " +
                $"LEFT JOIN [{_dataSchema}].[{tableName}] p " +
                $"  ON p.[$systemId] = t.sysid AND p.[CompanyCode] = @CompanyCode " +
                $"WHERE p.[$systemId] IS NULL OR ISNULL(p.[SyncRowVersion], 0) < t.rowversion;";

            using (var cmd = new SqlCommand(query, connection))
            {
                cmd.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("CompanyCode", companyCode));
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // The CASE expression yields an int, which is why GetInt32 reads the flag in
                    // column 1.
                    if (reader.GetInt32(1) == 1) staleSystemIds.Missing.Add(reader.GetGuid(0));
                    else staleSystemIds.Outdated.Add(reader.GetGuid(0));
                }
            }

            await connection.CloseAsync();
            return staleSystemIds;
        }

        /// <summary>
        /// Returns every system id the company has in the data-schema table, or an empty list when
        /// the name is empty or the table is missing. The whole list is read into memory.
        /// </summary>
        public async Task<List<Guid>> GetAllSystemIds(string companyCode, string tableName)
        {
            var result = new List<Guid>();

            if (string.IsNullOrEmpty(tableName)) return result;
            if (!await TableExist(tableName, _dataSchema)) return result;

            using var connection = CreateConnection();
            await connection.OpenAsync();

            var sb = new StringBuilder();
            sb.Append("SELECT [$systemId] FROM [");
            sb.Append(_dataSchema);
            sb.Append("].[");
            sb.Append(tableName);
            sb.Append("] WHERE [CompanyCode] = @CompanyCode");

            using var command = new SqlCommand(sb.ToString(), connection);
            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("CompanyCode", companyCode));

            using SqlDataReader reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) result.Add(reader.GetGuid(reader.GetOrdinal("$systemId")));

            await connection.CloseAsync();
            return result;
        }

        /// <summary>
        /// Returns null when the table name is empty or the table does not exist, and 0 when it
        /// exists but holds no rows for the company, since MAX over no rows yields DBNull. Callers
        /// can use this to tell the two cases apart.
        /// </summary>
        public async Task<long?> GetMaxSyncRowVersion(string companyCode, string tableName)
        {
            if (string.IsNullOrEmpty(tableName)) return null;
            if (!await TableExist(tableName, _dataSchema)) return null;

            using var connection = CreateConnection();
            await connection.OpenAsync();

            var sb = new StringBuilder();
            sb.Append("SELECT MAX([SyncRowVersion]) FROM [");
            sb.Append(_dataSchema);
            sb.Append("].[");
            sb.Append(tableName);
            sb.Append("] WHERE [CompanyCode] = @CompanyCode");

            using var command = new SqlCommand(sb.ToString(), connection);
            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("CompanyCode", companyCode));

            var result = await command.ExecuteScalarAsync();
            await connection.CloseAsync();

            // The unboxing cast needs the column to come back as a 64-bit value; any other type
            // throws InvalidCastException.
            return result == null || result == DBNull.Value ? 0L : (long)result;
        }

        /// <summary>
        /// Lowers every SyncRowVersion above the limit to the limit for one company. With a limit
        /// of 500, stored values 300, 500 and 700 become 300, 500 and 500. A limit of zero or less,
        /// or a missing table, is a no-op.
        /// </summary>
        public async Task ClampSyncRowVersion(string tableName, string companyCode, long maxRowVersion, string schemaName)
        {
            if (maxRowVersion <= 0) return;
            if (!await TableExist(tableName, schemaName)) return;

            var convertedTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName);

            using var connection = CreateConnection();
            await connection.OpenAsync();

            var sb = new StringBuilder();
            sb.Append("UPDATE [");
            sb.Append(schemaName);
            sb.Append("].[");
            sb.Append(convertedTableName);
            sb.Append("] SET [SyncRowVersion] = @MaxRowVersion WHERE [CompanyCode] = @CompanyCode AND [SyncRowVersion] > @MaxRowVersion");

            using var command = new SqlCommand(sb.ToString(), connection);
            command.Parameters.Add(_sqlUtilities.CreateSqlParameterBigInteger("MaxRowVersion", maxRowVersion));
            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("CompanyCode", companyCode));

            await command.ExecuteNonQueryAsync();
            await connection.CloseAsync();
        }

        /// <summary>
        /// Deletes the listed system ids for the company in batches of 1000 ids, one DELETE per
        /// batch. There is no transaction, so each batch commits on its own, and a failure partway
        /// leaves the earlier batches deleted.
        /// </summary>
        public async Task DeleteRecordsBySystemIds(List<Guid> systemIds, string companyCode, string tableName)
        {
            if (systemIds == null || systemIds.Count == 0) return;
            if (!await TableExist(tableName, _dataSchema)) return;

            using var connection = CreateConnection();
            await connection.OpenAsync();

            const int batchSize = 1000;
            for (var i = 0; i < systemIds.Count; i += batchSize)
            {
                var batch = systemIds.Skip(i).Take(batchSize).ToList();

                var sb = new StringBuilder();
                sb.Append("DELETE FROM [");
                sb.Append(_dataSchema);
                sb.Append("].[");
                sb.Append(tableName);
                sb.Append("] WHERE [CompanyCode] = @CompanyCode AND [$systemId] IN (");

                for (var j = 0; j < batch.Count; j++)
                {
                    if (j > 0) sb.Append(',');
                    sb.Append("@p" + j);
                }

                sb.Append(')');

                using var command = new SqlCommand(sb.ToString(), connection);
                command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("CompanyCode", companyCode));
                for (var j = 0; j < batch.Count; j++)
                    command.Parameters.Add(new SqlParameter("@p" + j, SqlDbType.UniqueIdentifier) { Value = batch[j] });

                await command.ExecuteNonQueryAsync();
            }

            await connection.CloseAsync();
        }

        /// <summary>
        /// Runs UPDATE STATISTICS on each base table in the data schema, one at a time on a single
        /// connection with the 600-second timeout. An exception stops the loop, and the remaining
        /// tables are not updated.
        /// </summary>
        public async Task RunStatisticsMaintenanceAsync()
        {
            var tableNames = await GetAllTablesBySchemaName(_dataSchema);
            if (tableNames.Count == 0) return;

            using var connection = CreateConnection();
            await connection.OpenAsync();

            foreach (var tableName in tableNames)
            {
                using var command = new SqlCommand(
                    $"UPDATE STATISTICS [{_dataSchema}].[{tableName}]", connection);
                command.CommandTimeout = DataRecordDeleteCommandTimeoutSeconds;
                await command.ExecuteNonQueryAsync();
            }

            await connection.CloseAsync();
        }
    }
}
