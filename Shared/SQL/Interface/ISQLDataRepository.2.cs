namespace Shared.SQL.Interface;
using Shared.Model;
using Shared.Helper;
using Shared.SQL;

public interface ISQLDataRepository
{
   /// <summary>
   /// The schema used for staging tables.
   /// </summary>
   string StagingSchema { get; }
   /// <summary>
   /// The schema name selects the live or the staging copy of the table.
   /// </summary>
   Task CreateTable(TableSchema table, string schemaName);
   Task DropTable(TableSchema table, string schemaName);
   Task DropColumn(FieldSchema field);
   /// <summary>
   /// One status entry per company and table combination given.
   /// </summary>
   Task<List<DataStatus>> GetBC2SQLDataStatus(List<Company> companies, List<TableSchema> tables);
   Task<SQLTableStatus> GetBC2SQLTableStatus(string companyCode, string tableName);
   Task UpsertData(TableData tabledata);
   
   // Use when table WAS changed (the companycode is the build-in CompanyCode in BC)
   Task DeleteData(string tableName, string companyCode);

   // Use when table is configured to be re-created (the companycode is not necessarily the same one as in BC)
   Task DeleteData(string tableName, string companyCode, string schemaName);

   Task<bool> TableExists(string tableName, string schemaName);
   Task BulkInsertData(TableData tableData, string schemaName);
   /// <summary>
   /// Swaps the staging copy in place of the live table; failures come back in the result, not as
   /// exceptions.
   /// </summary>
   Task<OperationResult> FlipTempTable(string originalTableName);
   /// <summary>
   /// Returns only the ids from the page that SQL does not have.
   /// </summary>
   Task<BCSystemIds> GetMissingSystemIds(BCSystemIds systemIds, string companyCode, string tableName);
   /// <summary>
   /// Splits ids into missing and outdated by comparing row versions.
   /// </summary>
   Task<StaleSystemIds> GetStaleSystemIds(BCSystemIdRowVersions bcRowVersions, string companyCode, string tableName);
   Task<List<Guid>> GetAllSystemIds(string companyCode, string tableName);
   Task DeleteRecordsBySystemIds(List<Guid> systemIds, string companyCode, string tableName);
   /// <summary>
   /// Returns null when the table has no rows to read a version from.
   /// </summary>
   Task<long?> GetMaxSyncRowVersion(string companyCode, string tableName);
   /// <summary>
   /// Lowers stored row versions above the given maximum down to it.
   /// </summary>
   Task ClampSyncRowVersion(string tableName, string companyCode, long maxRowVersion, string schemaName);

   Task RunStatisticsMaintenanceAsync();
}
