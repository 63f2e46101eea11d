/*
 * Lists how often a table is fully compared against the source, with each value pinned by its
 * ordinal.
 */
namespace Shared.Enum
{
    // Persisted by ordinal as [BC2SQL].[Tables].[VerificationSchedule]. Values are part of the
    // wire/DB contract — never reorder or reuse. Only VerificationSchedules whose PlannedDate
    // (= 1 <= ScheduleOccurrence <= ScheduleDays, tenant local days) is today are fetched; other
    // fetch paths (Aux_BC2SQLDataTransfer.RetrieveTables AlwaysInFullReadTable, Change.cs
    // FlipTempTable, SchemaController changed-field rebuild) fetch all ChangeBasedTracking tables.
    public enum VerificationSchedule
    {
        /// <summary>
        /// Nightly0200 is ordinal 0, so it is also the value an unset VerificationSchedule property
        /// holds.
        /// </summary>
        Nightly0200, // Full id compare at 02:00 tenant local time + bookmark bound refresh
        /// <summary>
        /// Every5Min is ordinal 1.
        /// </summary>
        Every5Min, // Full id compare at :02, :17, :32, :47 tenant local time + bookmark bound refresh
    }
}
