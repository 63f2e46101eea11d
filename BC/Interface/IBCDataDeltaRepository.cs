using Shared.Model;

namespace BC.Interface
{
    /// <summary>
    /// Delta data repository for deleted records
    /// </summary>
    public interface IBCDataDeltaRepository
    {
        /// <summary>
        /// Scans for records changed after the given delta token
        /// </summary>
        /// <param name="tenantSetup"></param>
        /// <param name="companyId"></param>
        /// <param name="tableId"></param>
        /// <param name="sinceRowVersion"></param>
        /// <returns></returns>
        Task<BCSystemIds> GetSystemIdsChangedSince(TenantSetup tenantSetup, Guid companyId, int tableId, long sinceRowVersion);
        /// <summary>
        /// Paginates through all remaining records without a delta token 
        /// </summary>
        /// <param name="tenantSetup"></param>
        /// <param name="companyId"></param>
        /// <param name="tableId"></param>
        /// <param name="position"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        Task<BCSystemIds> GetSystemIds(TenantSetup tenantSetup, Guid companyId, int tableId, string position, int pageSize);
        /// <summary>
        /// Record Modifications
        /// </summary>
        /// <param name="tenantSetup"></param>
        /// <param name="companyId"></param>
        /// <param name="tableId"></param>
        /// <param name="systemIds"></param>
        /// <param name="maxRowVersion"></param>
        /// <returns></returns>
        Task<TableData> GetTableDataBySystemIds(TenantSetup tenantSetup, Guid companyId, int tableId,  List<Guid> systemIds, long maxRowVersion);

        /// <summary>
        /// Paginates incrementally verifying through all remaining records without a delta token 
        /// </summary>
        /// <param name="tenantSetup"></param>
        /// <param name="companyId"></param>
        /// <param name="tableId"></param>
        /// <param name="position"></param>
        /// <param name="pageSize"></param>
        /// <param name="lookbackMinutes"></param>
        /// <returns></returns>
        Task<BCSystemIdRowVersions> GetSystemIdRowVersions(TenantSetup tenantSetup, Guid companyId, int tableId, string position, int pageSize, int lookbackMinutes);
    }
}
