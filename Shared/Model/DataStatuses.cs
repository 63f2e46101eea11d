/*
 * A list of per-table statuses plus one row version for the whole set, alongside the shared error
 * state.
 */
namespace Shared.Model
{
    public class DataStatuses : BCStatus
    {
        public List<DataStatus> StatusList { get; set; } = new List<DataStatus>();
        // LOW-watermark of all tables including skipped tables. If a table fails to send or be processed
        // in the current page, the newest rows in any table could be old deleted entries otherwise.
        public long SafeRowVersion { get; set; } = 0;
    }
}
