/*
 * Contract for reading a tenant's setup, companies, log emails and schema, and for clearing setup
 * flags or recording a check. The write calls return a BCStatus that carries any error.
 */
using Shared.Enum;
using Shared.Model;
using System.Threading.Tasks;

namespace BC.Interface
{
    public interface IBCConfigRepository
    {
        Task<Setup> GetSetupAsync(TenantSetup tenantSetup);
        Task<Companies> GetCompaniesAsync(TenantSetup tenantSetup);
        Task<Companies> GetStandardCompaniesAsync(TenantSetup tenantSetup);
        Task<LogEmails> GetLogEmailsAsync(TenantSetup tenantSetup);
        Task<Schema> GetSchemaAsync(TenantSetup tenantSetup);

        Task<BCStatus> ClearNewEnvironmentNameAsync(Setup setup, TenantSetup tenantSetup);
        Task<BCStatus> ClearResetBC2SQLDatabaseAsync(TenantSetup tenantSetup);
        Task<BCStatus> UpdateLastCheckAsync(TenantSetup tenantSetup);
    }
}
