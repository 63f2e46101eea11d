/*
 * Supplies the LoginResult whose AccessToken the repositories send as a Bearer token.
 */
using System.Threading.Tasks;
using Shared.Model;

namespace BC.Interface
{
    public interface IBCAuthService
    {
        Task<LoginResult> GetAccessTokenAsync(TenantSetup tenantSetup);
    }
}
