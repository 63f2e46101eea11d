/*
 * Declares the steps that move BC's log emails, companies, schema and data into the warehouse and
 * report status back to BC. Each returns a SyncResult whose messages and InfoList Worker logs.
 */
using Shared.Model;

namespace WorkerService.Interface
{
    public interface ISynchService
    {
        Task<SyncResult> SynchronizeLogEmails(List<LogEmail> bcLogEmails, List<LogEmail> sqlLogEmails);
        Task<SyncResult> RunStatisticsMaintenanceAsync();
        Task<SyncResult> SynchronizeCompany(List<Company> bcCompanies, List<Company> sqlCompanies);
        Task<SyncResult> SynchronizeField(List<FieldSchema> bcFields, List<FieldSchema> sqlFields);
        Task<SyncResult> SynchronizeTable(List<TableSchema> bcTables, List<TableSchema> sqlTables);
        /// <summary>
        /// Only ReCreateTables is given the host's stopping token; the other steps run without one.
        /// </summary>
        Task<SyncResult> ReCreateTables(TenantSetup tenantSetup, CancellationToken cancellationToken = default);
        Task<SyncResult> SynchronizeDeletedRecords(TenantSetup tenantSetup, DataStatuses bcDataStatuses, List<DataStatus> sqlDataStatuses);
        Task<SyncResult> SynchronizeDataDelta(TenantSetup tenantSetup);
        Task<SyncResult> VerifyRecordsInSQL(TenantSetup tenantSetup);
        Task<SyncResult> VerifyRecentChanges(TenantSetup tenantSetup, bool activeTables);
        Task<SyncResult> UpdateStatusInBC(TenantSetup tenantSetup, List<DataStatus> sqlDataStatuses);
    }
}
