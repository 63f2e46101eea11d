/*
 * Carries a tenant's setup values, such as status, log level, sync interval, license and
 * environment details, on top of the shared error state.
 */
namespace Shared.Model;

public class Setup : BCStatus
{
    public string? Code { get; set; }
    public int Status { get; set; }
    public int TargetDatabaseModel { get; set; }
    public int LogLevel { get; set; }
    public bool ResetBC2SQLDatabase { get; set; }
    public string? NewEnvironmentName { get; set; }
    public int SynchInterval { get; set; }
    public string? Odataetag { get; set; }
    public string? LicenseKey { get; set; }
    /// <summary>
    /// This is a non-nullable DateTime, so an expiry that was never set reads as DateTime.MinValue.
    /// </summary>
    public DateTime LicenseExpires { get; set; }
    public string? TenantId { get; set; }
    public string? EnvironmentType { get; set; }
    public bool SendErrorLogs { get; set; }
    // BC2SQL app version e.g. "0.0.70.0", empty when car_ env value is ApplicationVersion_Missing or ApplicationVersion_Error
    public string? AppVersion { get; set; }
}
