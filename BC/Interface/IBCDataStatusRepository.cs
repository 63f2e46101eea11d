using Shared.Model;

namespace BC.Interface
{
    /// <summary>
    /// Functions cover the current status of data refresh
    /// </summary>
    public interface IBCDataStatusRepository
    {
        /// <summary>
        /// Gets current statuses for data refresh
        /// </summary>
        /// <param name="tenantSetup"></param>
        /// <returns></returns>
        Task<DataStatuses> GetDataStatuses(TenantSetup tenantSetup);

        /// <summary>
        /// Returns the input records to update status
        /// </summary>
        /// <param name="tenantSetup"></param>
        /// <returns></returns>
        Task<BCStatusUpdates> GetDataStatusesInput(TenantSetup tenantSetup);

        /// <summary>
        /// Updates the status
        /// </summary>
        /// <param name="tenantSetup"></param>
        /// <param name="bcStatusUpdate"></param>
        /// <returns></returns>
        Task<BCStatus> UpdateDataStatus(TenantSetup tenantSetup, BCStatusUpdate bcStatusUpdate);

    }
}
