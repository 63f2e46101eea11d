/*
 * Connection settings for one tenant.
 */
namespace Shared.Model;

public class TenantSetup
{
   public string ClientId { get; set; }
   public string ClientSecret { get; set; }
   public string AADTenantId { get; set; }
   public string EnvironmentName { get; set; }
   public string EnvironmentCode { get; set; }
   public string DefaultCompanyId { get; set; }

    /// <summary>
    /// Copies each of the six string properties into a new instance; strings are immutable, so
    /// later changes to the copy leave the original untouched.
    /// </summary>
    public TenantSetup Clone() => new TenantSetup
    {
      ClientId = this.ClientId,
      ClientSecret = this.ClientSecret,
      AADTenantId = this.AADTenantId,
      EnvironmentName = this.EnvironmentName,
      EnvironmentCode = this.EnvironmentCode,
      DefaultCompanyId = this.DefaultCompanyId
   };

}
