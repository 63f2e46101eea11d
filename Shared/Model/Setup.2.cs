/*
 * Configuration values with inherited error fields; Status, TargetDatabaseModel and LogLevel
 * default to zero, the two flags to false and NewEnvironmentName to null, and string properties
 * without an initializer start as null.
 */
namespace Shared.Model;

public class Setup : BCStatus
{
   // Bc2Sql configuration in SQL
   public string Code { get; set; }
   public int Status { get; set; } = 0;
   public int TargetDatabaseModel { get; set; } = 0;
   public int LogLevel { get; set; } = 0;
   public bool ResetBC2SQLDatabase { get; set; } = false;
   public string? NewEnvironmentName { get; set; } = null;
   public int SynchInterval { get; set; }
   public string Odataetag { get; set; }
   public string LicenseKey { get; set; }
   public DateTime LicenseExpires { get; set; }
   public string TenantId { get; set; }
   public string EnvironmentType { get; set; }
   public bool SendErrorLogs { get; set; } = false;
   public string AppVersion { get; set; }
}
