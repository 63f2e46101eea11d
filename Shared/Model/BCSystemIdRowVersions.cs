/*
 * Holds one verify page as a SystemId-to-row-version map, plus a safe row version, a last-page
 * flag and the cursor for the next page. The map starts empty, and a repeated SystemId replaces
 * its earlier entry.
 */
namespace Shared.Model
{
    public class BCSystemIdRowVersions : BCStatus
    {
        public long SafeRowVersion { get; set; }
        public bool LastPage { get; set; }
        public Dictionary<Guid, long> RowVersions { get; set; } = new Dictionary<Guid, long>(); // SystemId → SystemRowVersion for stale detection in TableVerify.
        // Mirrors TableData.LastPosition: last SystemId seen on this page, used as the $filter
        // cursor on the next verify page.
        public string? LastPosition { get; set; } = "";
    }
}
