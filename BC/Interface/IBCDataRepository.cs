using Shared.Model;

namespace BC.Interface
{
    /// <summary>
    /// Functions cover the retrieval of table data
    /// </summary>
    public interface IBCDataRepository
    {
        /// <summary>
        /// With the endpoints and table data retrieved, calls BC and updates the dataEnpoint with the records
        /// </summary>
        /// <param name="tenantSetup"></param>
        /// <param name="dataStatus"></param>
        /// <returns></returns>
        Task<TableData> GetTableData(TenantSetup tenantSetup,
            DataStatus dataStatus);

    }
}
