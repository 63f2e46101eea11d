/*
 * Supplies one fixed list of message fragments that log emails leave out by default, held in a
 * static array that every reader shares.
 */
namespace Shared.SQL
{
    // Canonical default exclusion list for log emails. Two consumers share this and MUST stay
    // byte-for-byte identical (the BC sets these defaults on create / re-exposure):
    //   - AL codeunit Aux_LogEmail (create default)
    //   - SQL V19→V20 migration (migration back-fill)
    public static class LogEmailExclusionDefaults
    {
        /// <summary>
        /// The field reference is readonly, but the array itself is not, so any element written at
        /// run time is seen by every reader.
        /// </summary>
        public static readonly string[] Defaults = new[]
        {
            "BadRequest_IncompatibleDataAccessIntent",
            "Tenant under maintenance",
            "Internal_RecordNotFound",
            "intermittent database connectivity issues",
            "An administrator changed one or more extensions",
            "Could not reach the tenant",
            "A transport-level error has occurred when receiving results",
            "Could not resolve a BC company for API",
        };
    }
}
