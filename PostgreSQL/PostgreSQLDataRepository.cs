/*
 * Keeps PostgreSQL tables that hold per-company copies of typed record sets, keyed by (_$systemid,
 * companycode). It creates and drops tables from TableSchema definitions, loads records with
 * binary COPY, and upserts them through a temporary table. It also reports row counts and
 * last-modified times, compares supplied system ids and row versions with stored rows, and moves
 * staged tables from the staging schema into the active schema. Each database method opens its own
 * connections from the configured string, and most first check that the table exists through
 * information_schema on a separate connection. Every table and column name goes through
 * HandleInvalidCharIdentifiers and lower-casing at each use, so the names used when creating a
 * table are the same ones later queries use.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Configuration;
using Npgsql;
using NpgsqlTypes;
using PostgreSQL.Interface;
using Shared.Helper;
using Shared.Model;
using Shared.SQL;
using Shared.SQL.Interface;

namespace PostgreSQL
{
    public class PostgreSQLDataRepository : ISQLDataRepository
    {
        /// <summary>
        /// Read only by the constructor, for the connection string and the environment code; no
        /// other method uses it.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Supplies HandleInvalidCharIdentifiers, which every table and column name passes through
        /// before it is lower-cased and written into SQL text.
        /// </summary>
        private readonly IPostgreSQLUtilities _sqlUtilities;
        /// <summary>
        /// Read once at construction. Each operation opens a fresh NpgsqlConnection from it rather
        /// than sharing one connection across calls.
        /// </summary>
        private readonly string _connString;
        /// <summary>
        /// Active schema name, always lower case because the constructor lower-cases it. Some
        /// statements use it unquoted and others pass it through QuoteSchemaName.
        /// </summary>
        private readonly string _dataSchema;
        /// <summary>
        /// Schema that holds tables while they are built; FlipTempTable moves a table from here
        /// into the active schema.
        /// </summary>
        private readonly string _stagingSchema;
        /// <summary>
        /// Used for the status aggregate queries and for the upsert INSERT ... SELECT, which can
        /// scan whole tables. Other commands keep the driver's default timeout.
        /// </summary>
        private const int DataStatusCommandTimeoutSeconds = 300;

        /// <summary>
        /// Lets callers pass the staging schema as schemaName to CreateTable, BulkInsertData,
        /// DeleteData or ClampSyncRowVersion.
        /// </summary>
        public string StagingSchema => _stagingSchema;

        public PostgreSQLDataRepository(IConfiguration configuration, IPostgreSQLUtilities sqlUtilities)
        {
            _configuration = configuration;
            _sqlUtilities = sqlUtilities;
            // A missing connection string fails when the repository is constructed, not on the
            // first query.
            _connString = _configuration.GetConnectionString("PostgreSql") ?? throw new InvalidOperationException("Connection string 'PostgreSql' not found.");
            // Example: EnvironmentCode "PROD" gives data schema "prod" and staging schema
            // "prod__stg". Without the key, the schemas are "public" and "public__stg".
            _dataSchema = (_configuration["EnvironmentCode"] ?? "public").ToLowerInvariant();
            _stagingSchema = _dataSchema + "__stg";
        }

        public async Task DropTable(TableSchema table, string schemaName)
        {
            // A null or empty schema falls back to the active schema. CreateTable has no such
            // fallback and uses schemaName as given.
            if (string.IsNullOrEmpty(schemaName))
                schemaName = _dataSchema;
            // The existence check uses its own connection, so checking and dropping are separate
            // round trips. The "if exists" in the drop covers a table removed between them.
            var tableExists = await TableExist(table.TableName, schemaName);
            if (!tableExists)
                return;
            // Converted the same way BuildCreateTableCommand converts it, so the drop targets the
            // table name that was created.
            string convertedTableName = _sqlUtilities.HandleInvalidCharIdentifiers(table.TableName).ToLowerInvariant();
            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();
            string command = BuildDropTableCommand(schemaName, convertedTableName);
            await using (var cmd = new NpgsqlCommand(command, connection))
            {
                await cmd.ExecuteNonQueryAsync();
                return;
            }
        }

        private string BuildDropTableCommand(string schemaName, string tableName)
        {
            // The schema is quoted and the table name is not. The table name is already lower
            // case, so PostgreSQL's folding of unquoted identifiers leaves it as stored.
            return $"drop table if exists {QuoteSchemaName(schemaName)}.{tableName};";
        }

        private static string QuoteSchemaName(string schemaName)
        {
            // Lower-cases the name and doubles any embedded double quote before wrapping it, so
            // the quoted name matches what information_schema reports. Example: Stg"A becomes
            // "stg""a".
            return "\"" + schemaName.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
        }

        private async Task<bool> TableExist(string tableName, string schemaName)
        {
            // The name is converted and lower-cased here even when the caller has already done so.
            // It is then compared case-sensitively with the names information_schema returns.
            string convertedTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName).ToLowerInvariant();
            // Every existence check lists the whole schema and then searches the list; no query
            // targets the single table.
            var tables = await GetAllTablesBySchemaName(schemaName.ToLowerInvariant());
            return tables.Contains(convertedTableName);
        }

        // Exposed schema-specific wrapper for use by external callers
        public async Task<bool> TableExists(string tableName, string schemaName)
        {
            return await TableExist(tableName, schemaName);
        }

        private async Task<List<string>> GetAllTablesBySchemaName(string schemaName)
        {
            List<string> all = [];
            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();
            // Only rows with table_type BASE TABLE are returned, so views in the schema never
            // count as existing tables for any caller.
            var query = @"
            select table_name
            from information_schema.tables
            where table_type = 'BASE TABLE'
            and table_schema = @schema";
            await using var cmd = new NpgsqlCommand(query, connection);
            cmd.Parameters.Add("@schema", NpgsqlDbType.Text).Value = schemaName.ToLowerInvariant();
            // CloseConnection closes the connection when the reader is disposed; the await using
            // on the connection disposes it as well.
            await using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.CloseConnection);
            while (await reader.ReadAsync())
            {
                // column name is "table_name" - read by name
                all.Add(reader.GetString(reader.GetOrdinal("table_name")));
            }
            // Empty when the schema does not exist or has no base tables.
            return all;
        }

        public async Task CreateTable(TableSchema table, string schemaName)
        {
            // An existing table is left as it is. Its columns are not altered even if the
            // TableSchema has changed.
            var tableExists = await TableExist(table.TableName, schemaName);
            if (tableExists)
                return;
            // The command text holds a create table statement and two create index statements; all
            // three run in the single ExecuteNonQueryAsync below.
            string command = BuildCreateTableCommand(table, schemaName);

            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();
            await using var cmd = new NpgsqlCommand(command, connection);
            await cmd.ExecuteNonQueryAsync();
            return;
        }

        /// <summary>
        /// The fields must include ones that convert to "_$systemid" and "systemmodifiedat",
        /// because the primary key and the first index name those columns directly. For a table
        /// whose converted name is item and one Text field "name" of length 50, in schema prod, the
        /// result starts with: create table "prod".item (name varchar(50), syncrowversion bigint
        /// not null, companycode varchar(10), constraint pk_item_&lt;suffix&gt; ...
        /// </summary>
        private string BuildCreateTableCommand(TableSchema table, string schemaName)
        {
            string convertedTableName = _sqlUtilities.HandleInvalidCharIdentifiers(table.TableName).ToLowerInvariant();

            StringBuilder builder = new();
            builder.Append($"create table {QuoteSchemaName(schemaName)}.{convertedTableName} (");
            // Writing ", " after each field is safe because the extra columns and the constraint
            // always follow, so there is never a trailing comma before the closing parenthesis.
            foreach (var field in table.Fields)
            {
                builder.Append(BuildCreateFieldCommand(field));
                builder.Append(", ");
            }

            // Add sync row version column.
            var rowVersionField = new FieldSchema { FieldName = "SyncRowVersion", FieldType = "BigInteger", FieldLength = 0 };
            // Becomes "syncrowversion bigint". AddFieldLength is false for biginteger, so no
            // length is added.
            builder.Append(BuildCreateFieldCommand(rowVersionField));
            builder.Append(" not null, ");

            // Add CompanyCode field
            var companyField = new FieldSchema { FieldName = "CompanyCode", FieldType = "Code", FieldLength = 10 };
            // Becomes "companycode varchar(10)": Code maps to varchar, and its FieldLength of 10
            // is appended.
            builder.Append(BuildCreateFieldCommand(companyField));
            builder.Append(", ");

            // A 17-digit timestamp down to milliseconds. It is shared by the key and both indexes
            // of one table, so their names stay distinct from those of a same-named table in the
            // other schema.
            var suffix = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");

            // Primary key constraint name must be unique per schema - include a timestamp suffix so
            // the same table name can exist in multiple schemas simultaneously.
            string pkName = $"pk_{convertedTableName}_{suffix}";
            // This composite key is the conflict target of BulkUpsertViaTempTable, and the unique
            // violation that BulkInsertData catches as 23505.
            builder.Append($"constraint {pkName} primary key (_$systemid, companycode)");

            builder.Append(");");

            // Create index on companycode and any delta sync (systemmodifiedat)
            string idxName = $"ix_{convertedTableName}_{suffix}";
            // The row-version index below reuses this name with "_rv" appended.
            builder.Append($" create index {idxName} ");
            builder.Append($"on {QuoteSchemaName(schemaName)}.{convertedTableName} ");
            // Serves the per-company MAX(systemmodifiedat) queries in GetBC2SQLDataStatus and
            // GetBC2SQLTableStatus.
            builder.Append("(companycode,systemmodifiedat);");

            // Create index on rowversion.
            builder.Append($" create index {idxName}_rv ");
            builder.Append($"on {QuoteSchemaName(schemaName)}.{convertedTableName} ");
            // Serves the per-company syncrowversion lookups in GetMaxSyncRowVersion,
            // ClampSyncRowVersion and GetStaleSystemIds.
            builder.Append("(companycode,syncrowversion);");

            return builder.ToString();
        }

        /// <summary>
        /// Produces "name type" or "name type(length)". Examples: Decimal field "amount" gives
        /// "amount numeric(38,20)"; Blob field "pic" gives "pic bytea".
        /// </summary>
        private string BuildCreateFieldCommand(FieldSchema field)
        {
            string convertedFieldName =
                _sqlUtilities.HandleInvalidCharIdentifiers(field.FieldName).ToLowerInvariant();
            string postgreSQLFieldType = MapToPostgreSQLDataType(field.FieldType);
            StringBuilder builder = new();
            builder.Append(convertedFieldName);
            builder.Append(" ");
            builder.Append(postgreSQLFieldType);
            // A length is appended only when the type takes one, the length text is not blank, and
            // the mapped type starts with varchar or numeric. Example: Option with FieldLength 30
            // gives varchar(30); Integer gives plain integer.
            if (AddFieldLength(field.FieldType))
            {
                string fieldLength = HandleFieldLength(field);
                if (!string.IsNullOrWhiteSpace(fieldLength))
                {
                    if (postgreSQLFieldType.StartsWith("varchar", StringComparison.OrdinalIgnoreCase) ||
                        postgreSQLFieldType.StartsWith("numeric", StringComparison.OrdinalIgnoreCase))
                    {
                        builder.Append("(")
                            .Append(fieldLength)
                            .Append(")");
                    }
                }
            }

            return builder.ToString();
        }

        private string HandleFieldLength(FieldSchema field)
        {
            string fieldType = field.FieldType.ToLowerInvariant();
            // For these varchar-mapped types, FieldLength becomes the varchar length. Example:
            // Code 20 gives "20".
            if (fieldType is "text" or "code" or "enum" or "dateformula" or "tablefilter")
            {
                return field.FieldLength.ToString();
            }
            if (fieldType is "blob")
            {
                // Unreachable from BuildCreateFieldCommand, because AddFieldLength is false for
                // blob; the blank result would skip the length anyway.
                return "";
            }
            if (fieldType == "decimal")
            {
                // Precision 38 and scale 20 are fixed for every Decimal, whatever FieldLength
                // holds.
                return "38,20";
            }
            if (fieldType == "recordid")
            {
                // RecordId always gets a length of 200.
                return "200";
            }
            else
            {
                // Every other type, option included, uses FieldLength as it stands.
                return field.FieldLength.ToString();
            }
        }

        /// <summary>
        /// Only the listed types return true. Integer, guid, datetime and all other types get no
        /// parenthesised length.
        /// </summary>
        private bool AddFieldLength(string bcFieldType)
        {
            string lowerCaseFieldType = bcFieldType.ToLowerInvariant();
            return lowerCaseFieldType switch
            {
                "blob" => false,                 // type has no length
                "code" => true,
                "text" => true,
                "enum" => true,
                "dateformula" => true,
                "tablefilter" => true,
                "decimal" => true,
                "recordid" => true,
                "option" => true,
                _ => false
            };
        }

        private string MapToPostgreSQLDataType(string bcType)
        {
            // Matching ignores case, so "Code", "CODE" and "code" all map to varchar.
            switch (bcType.ToLowerInvariant())
            {
                case "integer":
                    return "integer";
                case "biginteger":
                    return "bigint";
                case "code":
                    return "varchar";
                case "date":
                    return "date";
                case "datetime":
                    // Pairs with the TimestampTz type that MapPgType gives DateTime values in
                    // binary COPY.
                    return "timestamp with time zone";
                case "time":
                    return "time";
                case "dateformula":
                    return "varchar";
                case "decimal":
                    return "numeric";
                case "boolean":
                    return "boolean";
                case "enum":
                    return "varchar";
                case "option": // use varchar to ensure the value in BC being placed in SQL.
                    return "varchar";
                case "guid":
                    return "uuid";
                case "blob":
                    return "bytea";
                case "text":
                    return "varchar";
                case "tablefilter":
                    return "varchar";
                case "duration":
                    // Stored as a 64-bit count; BulkCopyToTarget writes Duration values as Int64.
                    return "bigint";
                case "media":
                    // Media and mediaset hold identifiers only, so they are uuid columns;
                    // MapBcType sends their values as Guid.
                    return "uuid";
                case "mediaset":
                    return "uuid";
                case "recordid":
                    return "varchar";
                default:
                    // Any other name is used as a raw PostgreSQL type if it has only letters,
                    // digits, underscores and spaces. Example: "double precision" passes, while
                    // "varchar(5)" throws ArgumentException because of the parentheses.
                    string pgType = bcType.ToLowerInvariant();
                    if (!pgType.All(c => char.IsLetterOrDigit(c) || c == '_' || c == ' '))
                        throw new ArgumentException($"Unsupported field type '{bcType}'.", nameof(bcType));
                    return pgType;
            }
        }

        public async Task DropColumn(FieldSchema field)
        {
            // FieldExist looks only in the active schema, so DropColumn never reaches a staging
            // table.
            var fieldExists = await FieldExist(field);
            if (!fieldExists)
                return;

            string convertedTableName = _sqlUtilities.HandleInvalidCharIdentifiers(field.TableName).ToLowerInvariant();
            string convertedFieldName = _sqlUtilities.HandleInvalidCharIdentifiers(field.FieldName).ToLowerInvariant();

            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();
            // Works on the active schema with unquoted names. "if exists" covers a column removed
            // between the check and this statement.
            string sql = $"alter table {_dataSchema}.{convertedTableName} drop column if exists {convertedFieldName};";
            await using var cmd = new NpgsqlCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
            return;
        }

        private async Task<bool> FieldExist(FieldSchema field)
        {
            string convertedTableName =
                _sqlUtilities.HandleInvalidCharIdentifiers(field.TableName).ToLowerInvariant();
            string convertedFieldName = _sqlUtilities.HandleInvalidCharIdentifiers(field.FieldName).ToLowerInvariant();
            // Compared case-sensitively with the column names information_schema reports.
            var fields = await GetAllFields(convertedTableName);
            return fields.Contains(convertedFieldName);
        }

        private async Task<List<string>> GetAllFields(string tableName)
        {
            List<string> all = [];
            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();

            // Limited to the active schema. A table name that is not found gives an empty list, so
            // FieldExist returns false.
            var query = @"
            select column_name
            from information_schema.columns
            where table_schema = @schema
              and table_name   = @table;
        ";
            await using var cmd = new NpgsqlCommand(query, connection);
            cmd.Parameters.Add("@schema", NpgsqlDbType.Text).Value = _dataSchema;
            cmd.Parameters.Add("@table", NpgsqlDbType.Text).Value = tableName;
            await using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.CloseConnection);

            while (await reader.ReadAsync())
            {
                // column name is in the first column of result (`column_name`), read by name:
                all.Add(reader.GetString(reader.GetOrdinal("column_name")));
            }
            return all;
        }

        public async Task<List<DataStatus>> GetBC2SQLDataStatus(List<Company> companies, List<TableSchema> tables)
        {
            // Holds one entry per (table, company) pair that has rows and appears in both supplied
            // lists; anything unmatched is skipped.
            List<DataStatus> dataStatuses = [];

            // Query the active schema for the table list.
            List<string> tableNames = await GetAllTablesBySchemaName(_dataSchema);

            // An active schema with no tables returns the empty list without opening a second
            // connection.
            if (tableNames.Count == 0)
                return dataStatuses;

            await using NpgsqlConnection connection = new(_connString);
            // One connection serves every per-table query. Each reader is disposed at the end of
            // its loop pass, before the next command, since a connection runs one reader at a
            // time.
            await connection.OpenAsync();
            foreach (var tableName in tableNames)
            {
                // TableName is compared exactly with the lower-case name from information_schema.
                // A TableSchema whose name differs in case or characters matches nothing, and that
                // table is skipped.
                var table = tables.FirstOrDefault(x => x.TableName == tableName);
                if (table == null)
                    continue;

                // The table name is double-quoted here, so it must match the stored name character
                // for character.
                var query =
                    $"SELECT companycode, MAX(systemmodifiedat) AS lastmodified, COUNT(*) AS totalrecords " +
                    $"FROM {_dataSchema}.\"{tableName}\" GROUP BY companycode";

                // COUNT(*) reads every row of the table, hence the longer timeout.
                await using var command = new NpgsqlCommand(query, connection) { CommandTimeout = DataStatusCommandTimeoutSeconds };
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Each companycode group is mapped back to its Company by exact code; codes
                    // with rows but no Company entry are skipped.
                    var company = companies.FirstOrDefault(x => x.CompanyCode == reader.GetString(reader.GetOrdinal("companycode")));
                    if (company == null)
                        continue;

                    // Each group has at least one row, so MAX(systemmodifiedat) for it is only
                    // null if every row in it holds a null there.
                    dataStatuses.Add(new DataStatus
                    {
                        TableId = table.TableId,
                        CompanyId = company.CompanyId,
                        TotalRecords = reader.GetInt32(reader.GetOrdinal("totalrecords")),
                        LastModified = reader.GetDateTime(reader.GetOrdinal("lastmodified"))
                    });
                }
            }
            return dataStatuses;
        }

        public async Task<SQLTableStatus?> GetBC2SQLTableStatus(string companyCode, string tableName)
        {
            // An empty name returns null without touching the database.
            if (string.IsNullOrEmpty(tableName))
                return null;

            // Match how CreateTable/InsertData store table names
            string pgTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName).ToLowerInvariant();

            var exists = await TableExist(pgTableName, _dataSchema);
            if (!exists)
                return null;

            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();

            // Without GROUP BY, this aggregate returns exactly one row even when no rows match the
            // company.
            var query = $"SELECT MAX(systemmodifiedat) AS lastmodified, COUNT(*) AS totalrecords " +
                $"FROM {_dataSchema}.{pgTableName} WHERE companycode = @companycode";

            await using var command = new NpgsqlCommand(query, connection) { CommandTimeout = DataStatusCommandTimeoutSeconds };
            command.Parameters.Add("@companycode", NpgsqlDbType.Text).Value = companyCode;

            await using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
                return null;

            var total = reader.GetInt32(reader.GetOrdinal("totalrecords"));
            // A zero count returns null. This also keeps GetDateTime from reading the NULL that
            // MAX gives when no rows match.
            if (total == 0)
                return null;
            return new SQLTableStatus
            {
                TableName = tableName, // return original table name (not lowercased)
                CompanyCode = companyCode,
                TotalRecords = total,
                LastModified = reader.GetDateTime(reader.GetOrdinal("lastmodified"))
            };
        }

        public async Task UpsertData(TableData tableData)
        {
            // Null or empty Records is a no-op, and no connection is opened.
            if (tableData.Records == null || tableData.Records.Count == 0)
                return;

            await using var connection = new NpgsqlConnection(_connString);
            await connection.OpenAsync();

            // TableIsEmpty looks at the whole table across all companies, not just this
            // CompanyCode. A table holding only other companies' rows therefore takes the upsert
            // path.
            if (await TableIsEmpty(connection, tableData.TableName))
            {
                // Fast path: table is empty - no conflicts possible.
                await BulkInsertData(connection, tableData, _dataSchema);
            }
            else
            {
                // Stream data into a temp table via COPY BINARY, then run a single
                // INSERT ... ON CONFLICT DO UPDATE from that temp table to the real table.
                //
                // Flow: BEGIN -> CREATE TEMP TABLE (ON COMMIT DROP) -> COPY BINARY ->
                //       INSERT ... FROM temp ON CONFLICT DO UPDATE -> COMMIT (temp dropped)
                await BulkUpsertViaTempTable(connection, tableData);
            }
        }

        public async Task DeleteData(string tableName, string companyCode)
        {
            // Same as the three-argument overload, with the active schema.
            await DeleteData(tableName, companyCode, _dataSchema);
        }

        public async Task DeleteData(string tableName, string companyCode, string schemaName)
        {
            // A table missing from the given schema makes this a silent no-op.
            var tableExists = await TableExist(tableName, schemaName);
            if (!tableExists)
                return;

            string convertedTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName).ToLowerInvariant();
            await using var connection = new NpgsqlConnection(_connString);
            await connection.OpenAsync();
            // Removes every row of this company from the table; rows of other companies stay.
            await DataRecordDelete(connection, convertedTableName, companyCode, schemaName);
            return;
        }

        /// <summary>
        /// Bulk load into a schema the caller chooses, such as StagingSchema, with no existence
        /// check before the COPY.
        /// </summary>
        public async Task BulkInsertData(TableData tableData, string schemaName)
        {
            try
            {
                await using var connection = new NpgsqlConnection(_connString);
                await connection.OpenAsync();
                await BulkInsertData(connection, tableData, schemaName.ToLowerInvariant());
            }
            catch (PostgresException pgEx) when (pgEx.SqlState == "23505")
            {
                // 23505 is unique_violation: some (_$systemid, companycode) in the batch already
                // exists. The failed COPY was a single statement, so none of its rows remain. Its
                // connection was disposed when the try block exited, before ReplaceData opens
                // another.
                await ReplaceData(tableData, schemaName.ToLowerInvariant());
            }
        }

        /// <summary>
        /// Called when BulkInsertData hits a key violation - the table is not actually empty.
        /// Deletes the conflicting rows then re-inserts.
        /// </summary>
        private async Task ReplaceData(TableData tableData, string schemaName)
        {
            string tableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableData.TableName).ToLowerInvariant();
            // Each record's system id is its first field flagged SystemId; a record without one
            // makes First throw. Values that are not Guid are parsed from their string form.
            var systemIds = tableData.Records!
                .Select(r => r.Fields.First(f => f.SystemId).FieldValue)
                .Select(v => v is Guid g ? g : Guid.Parse(v.ToString() ?? Guid.Empty.ToString()))
                .ToArray();

            await using var connection = new NpgsqlConnection(_connString);
            await connection.OpenAsync();
            // The delete and the re-insert share one transaction. If the COPY fails, the
            // uncommitted transaction is rolled back on dispose, so the deleted rows come back.
            await using var tx = await connection.BeginTransactionAsync();

            // Deletes only this company's rows whose ids appear in the batch; all other rows stay.
            var deleteSql = $"DELETE FROM {QuoteSchemaName(schemaName)}.{tableName} WHERE companycode = @companycode AND _$systemid = ANY(@systemids)";
            await using (var cmd = new NpgsqlCommand(deleteSql, connection, tx))
            {
                cmd.Parameters.Add("@companycode", NpgsqlDbType.Text).Value = tableData.CompanyCode;
                // All ids go in one uuid[] parameter, so one statement handles the whole batch
                // whatever its size.
                cmd.Parameters.Add("@systemids", NpgsqlDbType.Uuid | NpgsqlDbType.Array).Value = systemIds;
                await cmd.ExecuteNonQueryAsync();
            }

            // The COPY runs on the connection that holds the open transaction, so it is part of
            // that transaction.
            await BulkInsertData(connection, tableData, schemaName);
            await tx.CommitAsync();
        }

        /// <summary>
        /// Shared by the empty-table fast path, the public bulk load and ReplaceData. Each one
        /// copies into the quoted schema plus the converted table name.
        /// </summary>
        private async Task BulkInsertData(NpgsqlConnection connection, TableData tableData, string schemaName)
        {
            string tableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableData.TableName).ToLowerInvariant();
            await BulkCopyToTarget(connection, tableData, $"{QuoteSchemaName(schemaName)}.{tableName}");
        }

        /// <summary>
        /// Streams records into a PostgreSQL temp table via COPY BINARY, then runs a
        /// single INSERT ... ON CONFLICT DO UPDATE from that table into the real table.
        /// The temp table is created with ON COMMIT DROP so it cleans itself up.
        /// </summary>
        private async Task BulkUpsertViaTempTable(NpgsqlConnection connection, TableData tableData)
        {
            string tableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableData.TableName).ToLowerInvariant();
            // Unqualified, so the table lives in the session's temporary schema. Example: target
            // item gives _upsert_tmp_item.
            string tempTable = $"_upsert_tmp_{tableName}";

            // CREATE TEMP, COPY and INSERT must all run inside this transaction, so the ON COMMIT
            // DROP table still exists when the INSERT reads from it.
            await using var tx = await connection.BeginTransactionAsync();
            try
            {
                // 1. Create a temp table with the same column structure (including defaults).
                //    ON COMMIT DROP auto-deletes it when the transaction ends.
                var createTemp =
                    $"CREATE TEMP TABLE {tempTable} (LIKE {_dataSchema}.{tableName} INCLUDING DEFAULTS) ON COMMIT DROP;";
                // LIKE copies the columns and defaults but not the primary key, so the COPY itself
                // never rejects a repeated key. A batch that repeats a (_$systemid, companycode)
                // pair fails at the INSERT below, because ON CONFLICT DO UPDATE cannot change the
                // same row twice in one statement.
                await using (var cmd = new NpgsqlCommand(createTemp, connection, tx))
                    await cmd.ExecuteNonQueryAsync();

                // 2. Stream data into the temp table using COPY BINARY
                await BulkCopyToTarget(connection, tableData, tempTable);

                // 3. Single INSERT ... ON CONFLICT DO UPDATE from temp -> real table.
                var columns = tableData.Records.First().Fields
                    .Select(f => _sqlUtilities.HandleInvalidCharIdentifiers(f.FieldName).ToLowerInvariant()).ToList();
                // Columns come from the first record in order, with companycode appended last, the
                // same list and order BulkCopyToTarget uses for the COPY. This keeps the temp
                // table filled in the order the INSERT selects.
                columns.Add("companycode");

                var allColumns = string.Join(", ", columns);   // same column list for both INSERT and SELECT
                // The key columns are left out of SET. Example: columns _$systemid, name,
                // syncrowversion, companycode give "name = EXCLUDED.name, syncrowversion =
                // EXCLUDED.syncrowversion".
                var setClauses = string.Join(", ", columns
                    .Where(c => c != "_$systemid" && c != "companycode")
                    .Select(c => $"{c} = EXCLUDED.{c}"));

                var upsertSql =
                    $"INSERT INTO {_dataSchema}.{tableName} ({allColumns}) " +
                    $"SELECT {allColumns} FROM {tempTable} " +
                    $"ON CONFLICT (_$systemid, companycode) DO UPDATE SET {setClauses};";

                // ON CONFLICT (_$systemid, companycode) needs the primary key that
                // BuildCreateTableCommand declares; a table without that unique key makes this
                // statement fail.
                await using (var cmd = new NpgsqlCommand(upsertSql, connection, tx))
                {
                    cmd.CommandTimeout = DataStatusCommandTimeoutSeconds;
                    await cmd.ExecuteNonQueryAsync();
                }

                await tx.CommitAsync();
            }
            catch
            {
                // Rolling back also undoes the CREATE TEMP, so no temp table is left on the pooled
                // connection for its next use. The exception is rethrown to the caller.
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Writes every record with binary COPY into copyTarget, which may be a quoted schema.table
        /// name or a bare temp table name.
        /// </summary>
        private async Task BulkCopyToTarget(NpgsqlConnection connection, TableData tableData, string copyTarget)
        {
            if (tableData.Records == null || tableData.Records.Count <= 0)
                return;

            // Nothing is written, and no COPY is started, when there are no records or the first
            // record has no fields.
            var firstRecord = tableData.Records.First();
            if (firstRecord.Fields == null || !firstRecord.Fields.Any())
                return;

            // Strongly typed mapping metadata
            var columnMeta = firstRecord.Fields
                .Select(f =>
                {
                    // Column names and types come only from the first record. Every later record
                    // must list the same fields in the same order, because values are read by
                    // position.
                    var name = _sqlUtilities.HandleInvalidCharIdentifiers(f.FieldName).ToLowerInvariant();
                    var bcType = MapBcType(f.FieldType);
                    var pgType = MapPgType(bcType);
                    return new PgColumnMeta { Name = name, BcType = bcType, PgType = pgType };
                })
                .ToList();

            // Add company meta
            columnMeta.Add(new PgColumnMeta { Name = "companycode", BcType = BcFieldType.String, PgType = NpgsqlDbType.Text });

            // Build COPY command
            var columnList = string.Join(", ", columnMeta.Select(c => c.Name));
            // companycode is the last entry in the column list. In binary format each value must
            // be written with a type the target column accepts, or the server rejects the row.
            var queryTextCopyTarget =
                $"COPY {copyTarget} ({columnList}) FROM STDIN (FORMAT BINARY)";

            // en-US fixes the decimal point for string values whatever the machine's culture.
            // Example: "1,234.5" becomes 1234.5.
            var culture = new CultureInfo("en-US");
            await using var writer = await connection.BeginBinaryImportAsync(queryTextCopyTarget);

            foreach (var record in tableData.Records)
            {
                // One StartRow per record, followed by exactly columnMeta.Count values: the
                // record's fields, then the company code.
                await writer.StartRowAsync();

                // Loop NOT including last column (companycode)
                for (int i = 0; i < columnMeta.Count -1; i++)
                {
                    var meta = columnMeta[i];
                    // The index stops one short of columnMeta.Count, so every record field before
                    // companycode is written from its position.
                    var value = record.Fields[i].FieldValue;
                    // A null value becomes SQL NULL for every type. A blank Time string is handled
                    // separately below.
                    if (value is null)
                    {
                        await writer.WriteNullAsync();
                        continue;
                    }

                    switch (meta.BcType)
                    {
                        case BcFieldType.Decimal:
                            // Non-decimal values go through Convert with en-US; text that is not a
                            // number throws and aborts the whole COPY.
                            var dec = value is decimal d ? d : Convert.ToDecimal(value, culture);
                            await writer.WriteAsync(dec, meta.PgType);
                            break;
                        case BcFieldType.Boolean:
                            {
                                // A bool is used as is. A string is true only for "true" in any
                                // case or "1"; "0", "false", "yes" and all other text give false.
                                bool boolValue = value is bool b
                                    ? b
                                    : (value.ToString() is string s &&
                                      (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) || s == "1"));
                                await writer.WriteAsync(boolValue, meta.PgType);
                                break;
                            }
                        case BcFieldType.Date:
                            {
                                var dt = value is DateTime dtv ? dtv : Convert.ToDateTime(value);
                                // The time of day is dropped. A value at 14:30 is written as that
                                // day at midnight.
                                await writer.WriteAsync(dt.Date, meta.PgType);
                                break;
                            }
                        case BcFieldType.DateTime:
                            {
                                var dt = value is DateTime dtv ? dtv : Convert.ToDateTime(value);
                                await writer.WriteAsync(dt, meta.PgType);
                                break;
                            }
                        case BcFieldType.Time:
                            {
                                // The value is not null here. A blank or whitespace string is
                                // written as 00:00:00 instead of raising an error.
                                var s = value?.ToString();
                                if (string.IsNullOrWhiteSpace(s))
                                {
                                    // PostgreSQL TIME requires a TimeSpan; write zero to avoid NULLs where BC sent a blank value
                                    await writer.WriteAsync(TimeSpan.Zero, NpgsqlDbType.Time);
                                    break;
                                }
                                // Parsed with invariant rules: "13:45:30" becomes 13 hours 45
                                // minutes 30 seconds. Unparseable text throws FormatException and
                                // aborts the COPY.
                                var ts = TimeSpan.Parse(s, DateTimeFormatInfo.InvariantInfo);
                                await writer.WriteAsync(ts, NpgsqlDbType.Time);
                                break;
                            }
                        case BcFieldType.Guid:
                            {
                                // Also covers media and mediaset, which MapBcType maps to Guid.
                                // Strings are parsed, so a malformed id throws.
                                var guid = value is Guid g ? g : Guid.Parse(value.ToString() ?? Guid.Empty.ToString());
                                await writer.WriteAsync(guid, meta.PgType);
                                break;
                            }
                        case BcFieldType.Integer:
                            {
                                // Convert accepts numeric strings and other numeric types. A value
                                // outside the Int32 range throws OverflowException.
                                var i32 = value is int iv ? iv : Convert.ToInt32(value);
                                await writer.WriteAsync(i32, meta.PgType);
                                break;
                            }
                        case BcFieldType.Bigint:
                        case BcFieldType.Duration:
                            {
                                // Duration shares the Int64 path, matching its bigint column.
                                var i64 = value is long lv ? lv : Convert.ToInt64(value);
                                await writer.WriteAsync(i64, meta.PgType);
                                break;
                            }
                        case BcFieldType.Blob:
                            {
                                // Strings are treated as base64. Example: "AQID" becomes the bytes
                                // 1, 2, 3.
                                byte[] bytes = value is byte[] bv ? bv : Convert.FromBase64String(value.ToString() ?? "");
                                await writer.WriteAsync(bytes, meta.PgType);
                                break;
                            }
                        default:
                            // Code, text, option and the other string-mapped types are sent as
                            // text, and the varchar column takes the value.
                            await writer.WriteAsync((value.ToString() ?? ""), meta.PgType);
                            break;
                    }
                }

                // Write companyCode directly from TableData
                var lastMeta = columnMeta[columnMeta.Count - 1];
                // A null CompanyCode is written as an empty string, so the key column never
                // receives NULL from this path.
                await writer.WriteAsync(tableData.CompanyCode ?? string.Empty, lastMeta.PgType);
            }
            // Finishes the import. Without this call, disposing the writer would cancel the COPY
            // and no rows would be kept.
            await writer.CompleteAsync();
        }

        private NpgsqlCommand BuildDataRecordDeleteCommand(string tableName, string companyCode, string schemaName)
        {
            // Built without a connection; DataRecordDelete attaches one before running it.
            var cmd = new NpgsqlCommand
            {
                CommandText = $"delete from {QuoteSchemaName(schemaName)}.{tableName} where companycode = @company;"
            };
            cmd.Parameters.Add("@company", NpgsqlDbType.Text).Value = companyCode;
            return cmd;
        }

        private NpgsqlCommand BuildTableIsEmptyCommand(string tableName)
        {
            var cmd = new NpgsqlCommand
            {
                CommandText = $"SELECT EXISTS (SELECT 1 FROM {_dataSchema}.{tableName} LIMIT 1);"
            };
            return cmd;
        }

        private async Task DataRecordDelete(NpgsqlConnection connection, string tableName, string companyCode, string schemaName)
        {
            await using var cmd = BuildDataRecordDeleteCommand(tableName, companyCode, schemaName);
            // The command was built without a connection, so one must be set here before it can
            // run.
            cmd.Connection = connection;
            await cmd.ExecuteNonQueryAsync();
        }

        private async Task<bool> TableIsEmpty(NpgsqlConnection connection, string tableName)
        {
            // The raw table name is converted the same way as at creation before the query is
            // built.
            await using var cmd = BuildTableIsEmptyCommand(_sqlUtilities.HandleInvalidCharIdentifiers(tableName).ToLowerInvariant());
            cmd.Connection = connection;
            var result = await cmd.ExecuteScalarAsync();
            return !(bool)result!; // EXISTS returns true when rows ARE found - invert so caller gets "is empty"
        }

        public async Task<OperationResult> FlipTempTable(string tableName)
        {
            // Moves the staged table from the *__stg schema into the active schema,
            // replacing any existing active table.
            var operation = new OperationResult();
            string originalTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName).ToLowerInvariant();
            // Example: table customer gets the backup name customer_old in the same schema.
            string oldTableName = (originalTableName + "_old").ToLowerInvariant();

            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();

            // Checked on a separate connection before the transaction opens. The result decides
            // whether the backup rename and drop run.
            bool originalExists = await TableExist(originalTableName, _dataSchema);

            // Single transaction: swap + drop. A rollback leaves the active tables untouched.
            await using var tx = await connection.BeginTransactionAsync();
            try
            {
                if (originalExists)
                {
                    // Rename the current active table as a backup.
                    string backupActiveSql = $"alter table {_dataSchema}.{originalTableName} rename to {oldTableName};";
                    // If a table with the _old name already exists, this rename fails and the
                    // whole swap rolls back.
                    await using var backupCmd = new NpgsqlCommand(backupActiveSql, connection, tx);
                    await backupCmd.ExecuteNonQueryAsync();
                }

                // Move new staging table into the active schema
                string activateSql = $"alter table {_stagingSchema}.{originalTableName} set schema {_dataSchema};";
                // The staged table must already exist in the staging schema, or this fails and
                // everything rolls back. The renamed backup still holds its key and index names at
                // this point; that is why BuildCreateTableCommand gives them a timestamp suffix.
                await using (var activateCmd = new NpgsqlCommand(activateSql, connection, tx))
                    await activateCmd.ExecuteNonQueryAsync();

                // Discard the backup
                if (originalExists)
                {
                    // Example in schema prod: prod.customer became prod.customer_old,
                    // prod__stg.customer became prod.customer, and now prod.customer_old is
                    // dropped.
                    string dropBackupSql = $"drop table if exists {_dataSchema}.{oldTableName};";
                    await using var dropCmd = new NpgsqlCommand(dropBackupSql, connection, tx);
                    await dropCmd.ExecuteNonQueryAsync();
                }
                await tx.CommitAsync();
                operation.Success = true;
            }
            catch (Exception ex)
            {
                // Errors are not rethrown. The rollback restores the active table's name and
                // leaves the staged table in place, and the caller receives Success false with the
                // outer and inner messages.
                await tx.RollbackAsync();
                operation.Success = false;
                operation.AddMessage($"Error: {ex.Message}");
                if (ex.InnerException != null)
                    operation.AddMessage($"Error: {ex.InnerException.Message}");
            }

            return operation;
        }

        /// <summary>
        /// Types not listed here, such as code, text and option, are written as text. The target
        /// column's own type then decides how the value is taken in, which works for the
        /// varchar-mapped types. Media and mediaset columns are uuid, so they are written as guids.
        /// </summary>
        public BcFieldType MapBcType(string? type) => type?.ToLowerInvariant() switch
        {
            "decimal" => BcFieldType.Decimal,
            "boolean" => BcFieldType.Boolean,
            "date" => BcFieldType.Date,
            "datetime" => BcFieldType.DateTime,
            "time" => BcFieldType.Time,
            "guid" or "media" or "mediaset" => BcFieldType.Guid,
            "integer" => BcFieldType.Integer,
            "biginteger" => BcFieldType.Bigint,
            "duration" => BcFieldType.Duration,
            "blob" => BcFieldType.Blob,
            _ => BcFieldType.String
        };

        /// <summary>
        /// Pairs with MapBcType. Each BcFieldType gets the NpgsqlDbType that BulkCopyToTarget
        /// writes, matching the column types MapToPostgreSQLDataType creates: numeric, boolean,
        /// date, timestamptz, time, uuid, integer, bigint and bytea.
        /// </summary>
        public NpgsqlDbType MapPgType(BcFieldType bcType) => bcType switch
        {
            BcFieldType.Decimal => NpgsqlDbType.Numeric,
            BcFieldType.Boolean => NpgsqlDbType.Boolean,
            BcFieldType.Date => NpgsqlDbType.Date,
            BcFieldType.DateTime => NpgsqlDbType.TimestampTz,
            BcFieldType.Time => NpgsqlDbType.Time,
            BcFieldType.Guid => NpgsqlDbType.Uuid,
            BcFieldType.Integer => NpgsqlDbType.Integer,
            BcFieldType.Bigint => NpgsqlDbType.Bigint,
            BcFieldType.Duration => NpgsqlDbType.Bigint,
            BcFieldType.Blob => NpgsqlDbType.Bytea,
            _ => NpgsqlDbType.Text
        };

        /// <summary>
        /// Returns the supplied ids that have no row for companyCode in the active table. Null or
        /// empty input, or an empty table name, returns an empty result.
        /// </summary>
        public async Task<BCSystemIds> GetMissingSystemIds(BCSystemIds systemIds, string companyCode, string tableName)
        {
            var missingSystemIds = new BCSystemIds();
            if (systemIds == null || systemIds.SystemIds == null || systemIds.SystemIds.Count == 0)
                return missingSystemIds;

            if (string.IsNullOrEmpty(tableName))
                return missingSystemIds;

            var pgTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName).ToLowerInvariant();

            var exists = await TableExist(pgTableName, _dataSchema);
            if (!exists)
            {
                // A missing table means every supplied id is missing, so the input list is
                // returned as a new list.
                missingSystemIds.SystemIds = systemIds.SystemIds.ToList();
                return missingSystemIds;
            }

            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();

            // The transaction gives the ON COMMIT DROP temp table its lifetime across the COPY,
            // the index and the join.
            await using var tx = await connection.BeginTransactionAsync();

            // Create a transaction-scoped temp table to hold BC's sysids.
            await using (var cmd = new NpgsqlCommand(@"CREATE TEMP TABLE _tmp_bc_sysids (sysid uuid NOT NULL) ON COMMIT DROP;", connection, tx))
                await cmd.ExecuteNonQueryAsync();

            // Bulk copy all BC sysids using binary COPY.
            await using (var writer = await connection.BeginBinaryImportAsync("COPY _tmp_bc_sysids (sysid) FROM STDIN (FORMAT BINARY)"))
            {
                // One row per id. Duplicate ids in the input are kept, and a missing one is
                // reported once for each time it appears.
                foreach (var id in systemIds.SystemIds)
                {
                    await writer.StartRowAsync();
                    await writer.WriteAsync(id, NpgsqlDbType.Uuid);
                }
                await writer.CompleteAsync();
            }

            // The index is built after the load, so the COPY does not have to maintain it row by
            // row.
            await using (var cmd = new NpgsqlCommand("CREATE INDEX ON _tmp_bc_sysids (sysid);", connection, tx))
                await cmd.ExecuteNonQueryAsync();

            // Select sysids present in temp but not in the target table for the company.
            var query = $"SELECT t.sysid FROM _tmp_bc_sysids t " +
                        $"LEFT JOIN {_dataSchema}.{pgTableName} p " +
                        $"  ON p._$systemid = t.sysid AND p.companycode = @companycode " +
                        $"WHERE p._$systemid IS NULL;";

            // Anti-join: keeps temp rows with no matching table row. Example: ids A, B, C while
            // the table holds A and C for the company gives B.
            await using (var cmd = new NpgsqlCommand(query, connection, tx))
            {
                cmd.Parameters.Add("@companycode", NpgsqlDbType.Text).Value = companyCode;
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    missingSystemIds.SystemIds.Add(reader.GetGuid(0));
                }
            }

            // Commit drops the temp table, so the same name is free for the next call on a pooled
            // connection.
            await tx.CommitAsync();
            return missingSystemIds;
        }

        /// <summary>
        /// Missing means no row exists for the company. Outdated means a row whose stored
        /// syncrowversion is lower than the supplied one. Ids whose stored version is equal or
        /// higher are left out of both lists.
        /// </summary>
        public async Task<StaleSystemIds> GetStaleSystemIds(BCSystemIdRowVersions bcRowVersions, string companyCode, string tableName)
        {
            var result = new StaleSystemIds();
            if (bcRowVersions == null || bcRowVersions.RowVersions.Count == 0)
                return result;
            if (string.IsNullOrEmpty(tableName))
                return result;

            var pgTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName).ToLowerInvariant();
            var exists = await TableExist(pgTableName, _dataSchema);
            if (!exists)
            {
                // A missing table marks every supplied key as missing and leaves Outdated empty.
                result.Missing = [.. bcRowVersions.RowVersions.Keys];
                return result;
            }

            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();
            await using var tx = await connection.BeginTransactionAsync();

            // Transaction-scoped temp table for BC's (sysid, rowversion) pairs.
            await using (var cmd = new NpgsqlCommand(
                "CREATE TEMP TABLE _tmp_bc_verify (sysid uuid NOT NULL, rowversion bigint NOT NULL) ON COMMIT DROP;",
                connection, tx))
                await cmd.ExecuteNonQueryAsync();

            // Bulk-copy all BC pairs using binary COPY.
            await using (var writer = await connection.BeginBinaryImportAsync(
                "COPY _tmp_bc_verify (sysid, rowversion) FROM STDIN (FORMAT BINARY)"))
            {
                // Each key/value pair becomes one row: the key as uuid, the row version as bigint.
                foreach (var pair in bcRowVersions.RowVersions)
                {
                    await writer.StartRowAsync();
                    await writer.WriteAsync(pair.Key, NpgsqlDbType.Uuid);
                    await writer.WriteAsync(pair.Value, NpgsqlDbType.Bigint);
                }
                await writer.CompleteAsync();
            }

            await using (var cmd = new NpgsqlCommand(
                "CREATE INDEX ON _tmp_bc_verify (sysid);",
                connection, tx))
                await cmd.ExecuteNonQueryAsync();

            // Single scan: classify each sysid as missing or outdated in pure SQL.
            // COALESCE handles NULL syncrowversion.
            var query =
                $"SELECT t.sysid, (p._$systemid IS NULL) AS missing FROM _tmp_bc_verify t " +
                $"LEFT JOIN {_dataSchema}.{pgTableName} p " +
                $"  ON p._$systemid = t.sysid AND p.companycode = @companycode " +
                $"WHERE p._$systemid IS NULL OR COALESCE(p.syncrowversion, 0) < t.rowversion;";

            // Example: supplied A=5, B=3, C=7 against stored A=5, B=2 gives C missing, B outdated
            // and A omitted. A stored NULL syncrowversion counts as 0, so any positive supplied
            // version marks that row outdated.
            await using (var cmd = new NpgsqlCommand(query, connection, tx))
            {
                cmd.Parameters.Add("@companycode", NpgsqlDbType.Text).Value = companyCode;
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var sysid = reader.GetGuid(0);
                    // The second column is true only when the left join found no row.
                    if (reader.GetBoolean(1))
                        result.Missing.Add(sysid);
                    else
                        result.Outdated.Add(sysid);
                }
            }

            // Commit drops _tmp_bc_verify along with the transaction.
            await tx.CommitAsync();
            return result;
        }

        /// <summary>
        /// All system ids stored for the company in the active table. An empty table name or a
        /// missing table gives an empty list.
        /// </summary>
        public async Task<List<Guid>> GetAllSystemIds(string companyCode, string tableName)
        {
            var result = new List<Guid>();
            if (string.IsNullOrEmpty(tableName))
                return result;

            var pgTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName).ToLowerInvariant();
            var exists = await TableExist(pgTableName, _dataSchema);
            if (!exists)
                return result;

            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();
            var query = $"SELECT _$systemid FROM {_dataSchema}.{pgTableName} WHERE companycode = @companycode";
            await using var command = new NpgsqlCommand(query, connection);
            command.Parameters.Add("@companycode", NpgsqlDbType.Text).Value = companyCode;
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                result.Add(reader.GetGuid(reader.GetOrdinal("_$systemid")));

            return result;
        }

        /// <summary>
        /// Returns null for an empty name or a missing table, but 0 when the table exists with no
        /// rows for the company, so callers can tell the two cases apart.
        /// </summary>
        public async Task<long?> GetMaxSyncRowVersion(string companyCode, string tableName)
        {
            if (string.IsNullOrEmpty(tableName))
                return null;

            var pgTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName).ToLowerInvariant();
            var exists = await TableExist(pgTableName, _dataSchema);
            if (!exists)
                return null;

            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();
            var query = $"SELECT MAX(syncrowversion) FROM {_dataSchema}.{pgTableName} WHERE companycode = @companycode";
            await using var command = new NpgsqlCommand(query, connection);
            command.Parameters.Add("@companycode", NpgsqlDbType.Text).Value = companyCode;
            var result = await command.ExecuteScalarAsync();
            // MAX over no matching rows yields NULL, which arrives as DBNull.
            if (result == null || result is DBNull)
                return 0L;
            return (long)result;
        }

        /// <summary>
        /// Lowers any syncrowversion above maxRowVersion to that value. Example: with max 100, rows
        /// at 90 and 150 become 90 and 100. A maximum of zero or below is a no-op.
        /// </summary>
        public async Task ClampSyncRowVersion(string tableName, string companyCode, long maxRowVersion, string schemaName)
        {
            if (maxRowVersion <= 0)
                return;

            var pgTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName).ToLowerInvariant();
            var pgSchemaName = schemaName.ToLowerInvariant();

            var exists = await TableExist(pgTableName, pgSchemaName);
            if (!exists)
                return;

            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();
            // Only this company's rows above the maximum are updated; the schema is lower-cased
            // and quoted.
            var query = $"UPDATE {QuoteSchemaName(pgSchemaName)}.{pgTableName} SET syncrowversion = @maxrowversion WHERE companycode = @companycode AND syncrowversion > @maxrowversion";
            await using var cmd = new NpgsqlCommand(query, connection);
            cmd.Parameters.Add("@maxrowversion", NpgsqlDbType.Bigint).Value = maxRowVersion;
            cmd.Parameters.Add("@companycode", NpgsqlDbType.Text).Value = companyCode;
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Deletes the given ids for one company in the active table. Null or empty input, or a
        /// missing table, does nothing.
        /// </summary>
        public async Task DeleteRecordsBySystemIds(List<Guid> systemIds, string companyCode, string tableName)
        {
            if (systemIds == null || systemIds.Count == 0)
                return;

            var pgTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableName).ToLowerInvariant();
            var tableExists = await TableExist(pgTableName, _dataSchema);
            if (!tableExists)
                return;

            await using var connection = new NpgsqlConnection(_connString);
            await connection.OpenAsync();

            // Example: 2500 ids run as three deletes of 1000, 1000 and 500.
            const int chunkSize = 1000;
            for (var i = 0; i < systemIds.Count; i += chunkSize)
            {
                var chunk = systemIds.Skip(i).Take(chunkSize).ToArray();
                var sql = $"DELETE FROM {_dataSchema}.{pgTableName} WHERE companycode = @companycode AND _$systemid = ANY(@systemids)";
                // Each chunk is its own auto-committed statement, so a failure on a later chunk
                // leaves the earlier deletions in place.
                await using var cmd = new NpgsqlCommand(sql, connection);
                cmd.Parameters.Add("@companycode", NpgsqlDbType.Text).Value = companyCode;
                cmd.Parameters.Add("@systemids", NpgsqlDbType.Uuid | NpgsqlDbType.Array).Value = chunk;
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Runs VACUUM ANALYZE on every base table in the active schema, one after another on a
        /// single connection.
        /// </summary>
        public async Task RunStatisticsMaintenanceAsync()
        {
            var tableNames = await GetAllTablesBySchemaName(_dataSchema);
            if (tableNames.Count == 0)
                return;

            await using NpgsqlConnection connection = new(_connString);
            await connection.OpenAsync();
            foreach (var tableName in tableNames)
            {
                // VACUUM cannot run inside a transaction block, so each table gets a standalone
                // command with no transaction open, and a 600-second timeout.
                await using var cmd = new NpgsqlCommand($"VACUUM ANALYZE {_dataSchema}.{tableName}", connection)
                {
                    CommandTimeout = 600
                };
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }
}
