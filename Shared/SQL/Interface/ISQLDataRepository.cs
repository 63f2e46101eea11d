/*
 * Declares the warehouse data store. It creates and drops tables by schema, writes rows by upsert
 * or bulk insert, swaps a rebuilt table in, compares stored SystemIds against source pages, and
 * keeps row versions and statistics up to date.
 */
using Shared.Helper;
using Shared.Model;

namespace Shared.SQL.Interface;

public interface ISQLDataRepository
{
    // Schema of the staging copies that a recreate fills before FlipTempTable swaps them in
    string StagingSchema { get; }
    Task CreateTable(TableSchema table, string schemaName);
    Task DropTable(TableSchema table, string schemaName);
    Task DropColumn(FieldSchema field);
    Task<List<DataStatus>> GetBC2SQLDataStatus(List<Company> companies, List<TableSchema> tables);
    Task<SQLTableStatus> GetBC2SQLTableStatus(string companyCode, string tableName);
    Task UpsertData(TableData tabledata);
    /// <summary>
    /// This delete takes no schema name, while the next overload names one, as TableExists and
    /// BulkInsertData do.
    /// </summary>
    Task DeleteData(string tableName, string companyCode);
    Task DeleteData(string tableName, string companyCode, string schemaName);
    Task<bool> TableExists(string tableName, string schemaName);
    Task BulkInsertData(TableData tableData, string schemaName);
    Task<OperationResult> FlipTempTable(string originalTableName);
    /// <summary>
    /// Takes a source page and returns the result in the same BCSystemIds shape, while the stale
    /// check returns separate missing and outdated lists.
    /// </summary>
    Task<BCSystemIds> GetMissingSystemIds(BCSystemIds systemIds, string companyCode, string tableName);
    Task<StaleSystemIds> GetStaleSystemIds(BCSystemIdRowVersions bcRowVersions, string companyCode, string tableName);
    Task<List<Guid>> GetAllSystemIds(string companyCode, string tableName);
    Task DeleteRecordsBySystemIds(List<Guid> systemIds, string companyCode, string tableName);
    /// <summary>
    /// The result is nullable, so a call can come back with no row version at all.
    /// </summary>
    Task<long?> GetMaxSyncRowVersion(string companyCode, string tableName);
    // Lower a watermark whose records vanished (full truncate after a failed TableFlip); schemaName = target table
    Task ClampSyncRowVersion(string tableName, string companyCode, long maxRowVersion, string schemaName);
    Task RunStatisticsMaintenanceAsync();
}
