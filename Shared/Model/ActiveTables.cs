/*
 * Names the fixed set of table IDs that the fetch jobs pull, along with the hour and time spans
 * that the verify timing reads.
 */
namespace Shared.Model
{
    // The ONLY tables BC2SQL actively fetches (timer job). Discovery/schema/status/cleanup ops
    // remain config-driven; only the fetch jobs call IsActive.
    public static class ActiveTables
    {
        /// <summary>
        /// Callers check membership through IsActive, and any table ID outside this set gives
        /// false.
        /// </summary>
        public static readonly IReadOnlySet<int> TableIds = new HashSet<int>(new [] { 36, 37, 7320, 7321 });

        // Hour (tenant local time) the nightly full-verify runs, before the Maintenance Setup job queues
        // open at 03:00.
        public const int NightlyVerifyHour = 2;

        /// <summary>
        /// These are fixed spans of 5 minutes, 3 hours and 48 hours.
        /// </summary>
        public static readonly TimeSpan VerifyInterval = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan ActiveLookback = TimeSpan.FromHours(3);
        public static readonly TimeSpan InactiveLookback = TimeSpan.FromHours(48);

        /// <summary>
        /// This is a HashSet lookup, so 36 returns true and 18 returns false, at the same cost
        /// however many IDs are listed.
        /// </summary>
        public static bool IsActive(int tableId) => TableIds.Contains(tableId);
    }
}
