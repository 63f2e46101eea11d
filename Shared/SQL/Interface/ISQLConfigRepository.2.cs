namespace Shared.SQL.Interface;

using Shared.Model;

public interface ISQLConfigRepository
{
   /// <summary>
   /// Creates the service's own config tables before any other call uses them.
   /// </summary>
   Task EnsureBC2SQLTables();

   // Configure CRUDs
    Task<TenantSetup> GetTenantSetup();

   // Configure Companies CRUDs
   Task<List<Company>> GetBC2SQLCompanies();
   Task InsertBC2SQLCompany(Company company);
   Task UpdateBC2SQLCompany(Company bcCompany);
   Task DeleteBC2SQLCompany(Company bcCompany);

   // Configure Log Email CRUDs
   Task InsertBC2SQLLogEmail(LogEmail logEmail);
   Task UpdateBC2SQLLogEmail(LogEmail logEmail);
   Task DeleteBC2SQLLogEmail(LogEmail logEmail);
   /// <summary>
   /// Updates only the timestamp, found by email address, without rewriting the whole row.
   /// </summary>
   Task UpdateBC2SQLLogEmailLastCheck(string email, DateTime lastCheck);
   Task UpdateBC2SQLLogEmailLastDigest(string email, DateTime lastDigest);

   // Configure Tables CRUDs
   Task<List<TableSchema>> GetBC2SQLTables();
   Task<List<LogEmail>> GetBC2SQLLogEmails();
   Task InsertBC2SQLTable(TableSchema bcTable);
   Task UpdateBC2SQLTable(TableSchema bcTable);

   // Configure Fields CRUDs
   Task<List<FieldSchema>> GetBC2SQLFields();
   Task<List<TableSchema>> GetBC2SQLTablesConvertedNames();
   /// <summary>
   /// Deletes every field row of the table.
   /// </summary>
   Task DeleteBC2SQLFields(int tableId);
   Task DeleteBC2SQLTable(TableSchema deleteTable);
   /// <summary>
   /// Removes any pending rebuild entry, so a deleted table is not rebuilt later.
   /// </summary>
   Task DeleteTableReCreate(TableSchema deleteTable);
   Task InsertBC2SQLField(FieldSchema bcField);
   Task DeleteBC2SQLField(FieldSchema bcField);

   // Configure TableReCreate CRUDs
   Task<bool> TablesToReCreateExist();
   /// <summary>
   /// The overload without a company id applies to the table as a whole; the other limits it to one
   /// company.
   /// </summary>
   Task InsertTableToReCreate(int tableId, string reason, string tableNameToDrop);
   Task InsertTableToReCreate(int tableId, string reason, string tableNameToDrop, Guid companyId);
   /// <summary>
   /// The overload without a company id updates the table as a whole; the other updates one company
   /// only.
   /// </summary>
   Task UpdateTableToReCreate(int tableId);
   Task UpdateTableToReCreate(int tableId, Guid companyId);
   Task<List<TableSchema>> TablesToReCreate();

   // Configure TableReCreateProgress CRUDs
   Task<List<TableReCreateProgress>> GetTableReCreateProgress(int tableId);
   /// <summary>
   /// Called after each page, so a crash resumes from the last stored position.
   /// </summary>
   Task UpsertTableReCreateProgress(TableReCreateProgress progress);
   /// <summary>
   /// Clears all company checkpoints of the table after the rebuild.
   /// </summary>
   Task DeleteTableReCreateProgress(int tableId);

   // Update environment name in setup (used when name changes or is set for the first time)
   Task<bool> UpdateEnvironmentName(string newEnvironmentName);

   // Reset database (all configured tables and data will be deleted)
   Task ResetBC2SQLDatabase();
}
