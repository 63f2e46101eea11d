namespace Shared.SQL;

/// <summary>
/// Error messages that are excluded from notification emails.
/// </summary>
public static class LogEmailExclusionDefaults
{
    /// <summary>
    /// Log messages containing any of these fragments are left out of error notification mails.
    /// </summary>
    public static readonly string[] Defaults = new[]
    {
        "BadRequest_IncompatibleDataAccessIntent",
        // Tenant maintenance (per-tenant label varies)
        "Tenant under maintenance",
        "Internal_RecordNotFound",
        "intermittent database connectivity issues",
        "An administrator changed one or more extensions",
        // BC SaaS connectivity blip: "Could not reach the tenant 'xxx' in a reasonable time"
        "Could not reach the tenant",
        "A transport-level error has occurred when receiving results",
        "Could not resolve a BC company for API",
    };
}
