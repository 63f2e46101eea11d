/*
 * Tests the SQL Server provider without a running server: the bulk-copy reader that turns records
 * into typed columns, the identifier and type helpers, and the SQL text the data repository
 * builds. A final test resolves every service under the "MSSQL" provider and checks that the first
 * real connection fails. The repository builders only create command text and SqlCommand objects
 * and never open the connection, so a loopback connection string is enough for them.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MSSQL;
using MSSQL.Interface;
using Shared.Model;
using Shared.SQL.Interface;
using WorkerService;
using WorkerService.Interface;
using Xunit;
using Record = Shared.Model.Record;

namespace BackEnd.Tests;

/// <summary>
/// The SQL Server provider's pure parts; SQL Server itself does not run on these machines.
/// </summary>
public class MSSQLTests
{
    /// <summary>
    /// Builds one field of a record; systemId marks the column that later becomes part of the
    /// primary key.
    /// </summary>
    private static FieldData Field(int id, string name, string type, object? value, bool systemId = false)
        => new() { FieldId = id, FieldName = name, FieldType = type, FieldValue = value, SystemId = systemId };

    [Fact]
    public void TableDataDataReader_GivesSqlBulkCopyTheColumnsInRecordOrder_WithCompanyCodeLast()
    {
        // The same Guid is passed as a string in the first record and as a Guid in the second, so
        // both forms must read back as the same Guid.
        Guid systemId = Guid.NewGuid();
        TableData tableData = new()
        {
            CompanyCode = "CRONUS",
            Records =
            {
                new Record { Fields = { Field(0, "SyncRowVersion", "BigInteger", 1001L), Field(1, "No_", "Code", "C10000"), Field(60, "Amount", "Decimal", "12.5"),
                    Field(39, "Blocked", "Boolean", true), Field(20, "Posting Date", "Date", new DateTime(1700, 1, 1)), Field(2000000000, "$systemId", "Guid", systemId.ToString(), true),
                    Field(5, "Duration", "Duration", "PT1M30S") } },
                new Record { Fields = { Field(0, "SyncRowVersion", "BigInteger", "1002"), Field(1, "No_", "Code", null), Field(60, "Amount", "Decimal", 3m),
                    Field(39, "Blocked", "Boolean", "yes"), Field(20, "Posting Date", "Date", "2026-12-01"), Field(2000000000, "$systemId", "Guid", systemId, true),
                    Field(5, "Duration", "Duration", 42L) } }
            }
        };
        using TableDataDataReader reader = new(tableData);

        // Columns follow the order of the first record's fields, and the reader appends
        // CompanyCode after them, taken from the table and not from any record.
        Assert.Equal(new[] { "SyncRowVersion", "No_", "Amount", "Blocked", "Posting Date", "$systemId", "Duration", "CompanyCode" }, Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));
        // Boolean is exposed as int and Duration as long, which matches the values read back
        // below.
        Assert.Equal(new[] { typeof(long), typeof(string), typeof(decimal), typeof(int), typeof(DateTime), typeof(Guid), typeof(long), typeof(string) }, Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType));

        Assert.True(reader.Read());
        object[] first = new object[reader.FieldCount];
        reader.GetValues(first);
        // Each value is converted to its column type: "12.5" becomes 12.5m, true becomes 1, the
        // year 1700 is raised to 1753-01-01 (the lowest value SQL Server's datetime accepts),
        // "PT1M30S" becomes 90000 ms (1 min 30 s), and the table's company code fills the last
        // column.
        Assert.Equal(new object[] { 1001L, "C10000", 12.5m, 1, new DateTime(1753, 1, 1), systemId, 90000L, "CRONUS" }, first);

        Assert.True(reader.Read());
        // The string "1002" parses to a long.
        Assert.Equal(1002L, reader.GetValue(0));
        // A null field value reads as DBNull and not as an empty string.
        Assert.True(reader.IsDBNull(1));
        // "yes" is not read as true, so it becomes 0.
        Assert.Equal(0, reader.GetValue(3));
        // A Duration already given as a number passes through unchanged as milliseconds.
        Assert.Equal(42L, reader.GetValue(6));
        Assert.False(reader.Read());
    }

    [Fact]
    public void MSSQLUtilities_CleansIdentifiers_MapsTypes_AndReadsTheEpochAsUtc()
    {
        IMSSQLUtilities utilities = new MSSQLUtilities();

        // '.', '[' and ']' each become '_', while '$' is kept, so the system id column keeps its
        // name.
        Assert.Equal("Sales_Line_1_", utilities.HandleInvalidCharIdentifiers("Sales.Line[1]"));
        Assert.Equal("$systemId", utilities.HandleInvalidCharIdentifiers("$systemId"));
        // A blank name is reduced to an empty string.
        Assert.Equal("", utilities.HandleInvalidCharIdentifiers(" "));
        Assert.Equal("No_", utilities.HandleInvalidSqlVariableIdentifiers("No."));
        Assert.Equal(new[] { "int", "tinyint", "datetime", "uniqueidentifier", "bigint", "nvarchar", "varchar", "geography" },
            new[] { "Integer", "BOOLEAN", "Time", "MediaSet", "Duration", "Option", "Blob", "geography" }.Select(utilities.MapToSQLDataType));
        // 1704067200000 ms is 2024-01-01 00:00 UTC, so a Local-kind value is read as if it were
        // UTC and is not shifted by the machine's offset.
        Assert.Equal(1704067200000, utilities.ConvertToUnixEpochMs(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Local)));
    }

    /// <summary>
    /// EnvironmentCode "PROD" becomes the schema used when a builder is given none; port 1 on
    /// loopback has no server listening.
    /// </summary>
    private static MSSQLDataRepository Repository()
        => new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["EnvironmentCode"] = "PROD", ["ConnectionStrings:MicrosoftSql"] = "Server=127.0.0.1,1" }).Build(), new MSSQLUtilities());

    [Fact]
    public void MSSQLDataRepository_BuildsTheTableWithSyncRowVersionCompanyCodeAndItsKey()
    {
        TableSchema table = new()
        {
            TableName = "Sales Header",
            Fields = new()
            {
                new FieldSchema { FieldName = "No.", FieldType = "Code", FieldLength = 20 },
                new FieldSchema { FieldName = "Amount", FieldType = "Decimal" },
                new FieldSchema { FieldName = "Document Type", FieldType = "Option", FieldLength = 30 },
                new FieldSchema { FieldName = "Picture", FieldType = "Blob" },
                new FieldSchema { FieldName = "$systemId", FieldType = "Guid", SystemId = true },
                new FieldSchema { FieldName = "SystemModifiedAt", FieldType = "DateTime" }
            }
        };

        // "PROD__stg" is the schema passed to the builder; the table name keeps its space.
        string sql = Repository().BuildCreateTableCommand(table, "PROD__stg");

        // Field names are cleaned ("No." becomes [No_]), Code, Option and Decimal get explicit
        // sizes, Blob becomes varchar(MAX), and SyncRowVersion and CompanyCode are added after the
        // schema's own fields.
        Assert.StartsWith("CREATE TABLE [PROD__stg].[Sales Header]([No_] [nvarchar](20) ,[Amount] [decimal](38,20) ,[Document Type] [nvarchar](30) ,[Picture] [varchar](MAX) ,[$systemId] [uniqueidentifier],[SystemModifiedAt] [datetime],[SyncRowVersion] [bigint] NOT NULL,[CompanyCode] [nvarchar](10) ,", sql);
        // The key name ends in a seventeen-digit suffix that changes between runs, so it is
        // matched by pattern; the key pairs the system id with the company.
        Assert.Matches(@"CONSTRAINT \[pk_Sales Header_\d{17}\] PRIMARY KEY \(\[\$systemId\], \[CompanyCode\]\)", sql);
        // One index serves change lookups by company and modification time, and the next serves
        // lookups by company and row version.
        Assert.Contains("ON [PROD__stg].[Sales Header] ([CompanyCode],[SystemModifiedAt]);", sql);
        Assert.Contains("ON [PROD__stg].[Sales Header] ([CompanyCode],[SyncRowVersion]);", sql);
    }

    [Fact]
    public void MSSQLDataRepository_DeletesAndCountsInTheDataSchema_WithTheCompanyAsAParameter()
    {
        MSSQLDataRepository repository = Repository();

        using SqlCommand delete = repository.BuildDataRecordDeleteCommand("Customer", "CRONUS", "PROD__stg");
        // The company code goes in as a parameter and not into the text; only the schema and table
        // are spliced into the text.
        Assert.Equal("Delete from [PROD__stg].[Customer] WHERE [CompanyCode] = @PrimaryKeyCompanyCode", delete.CommandText);
        Assert.Equal("CRONUS", delete.Parameters["PrimaryKeyCompanyCode"].Value);
        using SqlCommand count = repository.BuildTableIsEmptyCommand("Customer");
        // With no schema argument, the count uses the environment schema "PROD".
        Assert.Equal("Select count(*) from [PROD].[Customer]", count.CommandText);
        Assert.Equal("DROP TABLE [PROD].[Customer_OLD]", repository.BuildDropTableCommand("Customer_OLD", "PROD"));
    }

    [Fact]
    public async Task TheMSSQLProvider_ResolvesEveryService_AndFailsOnlyAtTheFirstConnection()
    {
        // The two-second connect timeout keeps the expected connection failure quick.
        await using Harness h = await Harness.CreateAsync("MSSQL", new() { ["ConnectionStrings:MicrosoftSql"] = "Server=127.0.0.1,1;Connect Timeout=2;TrustServerCertificate=True" });
        using IServiceScope scope = h.Host.Services.CreateScope();

        Assert.IsType<MSSQLConfigRepository>(scope.ServiceProvider.GetRequiredService<ISQLConfigRepository>());
        Assert.IsType<MSSQLDataRepository>(scope.ServiceProvider.GetRequiredService<ISQLDataRepository>());
        Assert.IsType<MSSQLLogRepository>(scope.ServiceProvider.GetRequiredService<ISQLLogRepository>());
        Assert.IsType<MSSQLUtilities>(scope.ServiceProvider.GetRequiredService<ISQLUtilities>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IHeartBeatService>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<ISynchService>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IEmailService>());

        // Resolving the services opens no connection; only starting the host and running a cycle
        // reaches the server, which throws SqlException.
        await Assert.ThrowsAsync<SqlException>(() => h.StartAndCycleAsync());
    }
}
