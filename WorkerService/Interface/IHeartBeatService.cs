/*
 * Declares the per-cycle checks, reads and logging that Worker calls in a fixed order. These cover
 * tenant and BC setup reads, readiness and compatibility gates, and change tests against BC.
 * Paired BC and warehouse reads feed their results to ISynchService.
 */
using Shared.Model;

namespace WorkerService.Interface
{
    public interface IHeartBeatService
    {
        Task EnsureBC2SQLTables();
        Task<TenantSetup> GetTenantSetup();
        Task<bool> SetDefaultCompanyId(TenantSetup tenantSetup);
        Task LogInformation(int logLevel, string informationMessage);
        Task LogError(string errorMessage, string detail = "");
        Task LogException(Exception ex);
        Task LogSyncResult(SyncResult syncResult);
        Task<Setup> GetBCSetup(TenantSetup tenantSetup);
        bool IsAppCompatible(Setup bcSetup, string serviceVersion);
        Task<bool> IsBC2SQLStatusReady(Setup bcSetup);
        bool ShouldResetBC2SqlDatabase(Setup bcSetup);
        Task<bool> CanConnectToEnvironment(Setup bcSetup, TenantSetup tenantSetup);
        Task<bool> ChangeEnvironmentName(Setup bcSetup, TenantSetup tenantSetup);
        Task<bool> ResetBC2SQLDatabase(TenantSetup tenantSetup);
        Task<bool> UpdateLastCheck(TenantSetup tenantSetup);
        Task<bool> IsBC2SQLLogEmailChanged(TenantSetup tenantSetup);
        Task<bool> IsBC2SQLCompanyChanged(TenantSetup tenantSetup);
        /// <summary>
        /// Returns a TableStatus rather than a bool so a failed BC answer can be told apart from no
        /// change. Worker syncs tables only when ErrorInBCResponse is false and TableChanged is
        /// true.
        /// </summary>
        Task<TableStatus> IsBC2SQLTableChanged(TenantSetup tenantSetup);
        Task<List<FieldSchema>> GetBCFields(TenantSetup tenantSetup);
        Task<List<Company>> GetBCCompanies(TenantSetup tenantSetup);
        Task<List<LogEmail>> GetBCLogEmails(TenantSetup tenantSetup);
        Task<List<LogEmail>> GetSQLLogEmails();
        Task<List<FieldSchema>> GetSQLFields();
        Task<List<TableSchema>> GetSQLTables();
        Task<List<Company>> GetSQLCompanies();
        Task<DataStatuses> GetBCDataStatus(TenantSetup tenantSetup);
        /// <summary>
        /// The returned list is later handed to both SynchronizeDeletedRecords and UpdateStatusInBC
        /// in the same cycle.
        /// </summary>
        Task<List<DataStatus>> GetSQLDataStatus();
        Task<bool> IsBC2SQLFieldChanged(TenantSetup tenantSetup);
        Task<List<TableSchema>> GetBCTablesWithFields(TenantSetup tenantSetup);
        Task<bool> TablesToReCreate();
        Task<bool> HasBCRecordsBeenDeleted(TenantSetup tenantSetup);
    }
}
