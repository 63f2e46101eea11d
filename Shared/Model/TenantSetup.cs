/*
 * Holds one environment's connection and login settings, chooses which stored setup row applies,
 * and copies itself field by field.
 */
namespace Shared.Model;

public class TenantSetup
{
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? AADTenantId { get; set; }
    /// <summary>
    /// Starts as an empty string, not null; Scope and SetupError do the same, while the other
    /// strings start as null.
    /// </summary>
    public string? BCBaseUrl { get; set; } = "";
    public string? EnvironmentName { get; set; }
    public string? EnvironmentCode { get; set; }
    public string? DefaultCompanyId { get; set; }
    // Stores Scope dynamically calculated from most known variables
    public string? Scope { get; set; } = "";
    // Error on loading or missing data found. Parameter used in GetTableListHandler, caught as 400 in SilentLogger
    public string? SetupError { get; set; } = "";
    public bool IsOnPrem { get; set; }

    /// <summary>
    /// Exactly one result is chosen. If both rows are present, it returns a new setup that carries
    /// only the environment code and an error text. If one row is present, it returns that same
    /// instance, not a copy. If neither is present, it returns a blank setup with the given code.
    /// </summary>
    public static TenantSetup FromSetupRows(TenantSetup? onlineSetup, TenantSetup? onPremSetup, string environmentCode)
    {
        if (onlineSetup != null && onPremSetup != null)
        {
            return new TenantSetup
            {
                EnvironmentCode = environmentCode,
                SetupError = $"EnvironmentCode {environmentCode} is set up in both [BC2SQL].[TenantSetup] and [BC2SQL].[OnPremSetup], remove it from one of them (TenantSetup = BC online, OnPremSetup = on-prem)"
            };
        }
        return onlineSetup ?? onPremSetup ?? new TenantSetup { EnvironmentCode = environmentCode };
    }

    /// <summary>
    /// Builds a new object one property at a time; the strings are immutable, so the copy can be
    /// changed without touching the original.
    /// </summary>
    public TenantSetup Clone()
    {
        return new TenantSetup
        {
            ClientId = this.ClientId,
            ClientSecret = this.ClientSecret,
            AADTenantId = this.AADTenantId,
            EnvironmentName = this.EnvironmentName,
            EnvironmentCode = this.EnvironmentCode,
            DefaultCompanyId = this.DefaultCompanyId,
            IsOnPrem = this.IsOnPrem,
            BCBaseUrl = this.BCBaseUrl,
            Scope = this.Scope,
            SetupError = this.SetupError
        };
    }
}
