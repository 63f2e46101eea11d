/*
 * Declares the warehouse configuration store, covering the bookkeeping tables, tenant setup,
 * companies, alert addresses, and table and field definitions. It also covers the table rebuild
 * queue with its per-company progress, plus renaming and resetting the environment. Every member
 * is asynchronous.
 */
using Shared.Model;

namespace Shared.SQL.Interface;

public interface ISQLConfigRepository
{
    Task EnsureBC2SQLTables();
    Task<TenantSetup> GetTenantSetup();
    Task<List<Company>> GetBC2SQLCompanies();
    Task InsertBC2SQLCompany(Company company);
    Task UpdateBC2SQLCompany(Company bcCompany);
    Task DeleteBC2SQLCompany(Company bcCompany);
    Task InsertBC2SQLLogEmail(LogEmail logEmail);
    Task UpdateBC2SQLLogEmail(LogEmail logEmail);
    Task DeleteBC2SQLLogEmail(LogEmail logEmail);
    Task UpdateBC2SQLLogEmailLastCheck(string email, DateTime lastCheck);
    Task UpdateBC2SQLLogEmailLastDigest(string email, DateTime lastDigest);
    Task<List<TableSchema>> GetBC2SQLTables();
    Task<List<LogEmail>> GetBC2SQLLogEmails();
    Task InsertBC2SQLTable(TableSchema bcTable);
    Task UpdateBC2SQLTable(TableSchema bcTable);
    Task<List<FieldSchema>> GetBC2SQLFields();
    Task<List<TableSchema>> GetBC2SQLTablesConvertedNames();
    Task DeleteBC2SQLFields(int tableId);
    Task DeleteBC2SQLTable(TableSchema deleteTable);
    // Removes a queue entry WITHOUT the full-read side effects of DeleteBC2SQLTable; used when a
    // queue insert arrived too late (the table is already being full-read this run).
    Task DeleteTableReCreate(TableSchema deleteTable);
    Task InsertBC2SQLField(FieldSchema bcField);
    Task DeleteBC2SQLField(FieldSchema bcField);
    Task<bool> TablesToReCreateExist();
    /// <summary>
    /// The queue overloads work per table here and per table and company in the next overload.
    /// TableReCreateReason.Fit caps reason text at the column width on the C# side.
    /// </summary>
    Task InsertTableToReCreate(int tableId, string reason, string tableNameToDrop);
    Task InsertTableToReCreate(int tableId, string reason, string tableNameToDrop, Guid companyId);
    /// <summary>
    /// Updates likewise come either for a whole table or for one table and company.
    /// </summary>
    Task UpdateTableToReCreate(int tableId);
    Task UpdateTableToReCreate(int tableId, Guid companyId);
    Task<List<TableSchema>> TablesToReCreate();
    /// <summary>
    /// Progress comes back as a list for one table, using the per-company fields of
    /// TableReCreateProgress, while delete takes only the table ID.
    /// </summary>
    Task<List<TableReCreateProgress>> GetTableReCreateProgress(int tableId);
    Task UpsertTableReCreateProgress(TableReCreateProgress progress);
    Task DeleteTableReCreateProgress(int tableId);
    /// <summary>
    /// This is the only write here that returns a bool result.
    /// </summary>
    Task<bool> UpdateEnvironmentName(string newEnvironmentName);
    Task ResetBC2SQLDatabase();
}
