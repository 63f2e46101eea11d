/*
 * Tracks one table and company rebuild: the records total and the number fetched, the row version
 * and time the fetch began, whether it is complete, a field fingerprint and a paging cursor.
 */
namespace Shared.Model
{
    public class TableReCreateProgress
    {
        public int TableId { get; set; }
        public Guid CompanyId { get; set; }
        public int TotalRecords { get; set; }
        public int RecordsFetched { get; set; }
        public long FetchStartRowVersion { get; set; }
        public DateTime FetchStart { get; set; }
        public bool CompanyCompleted { get; set; }
        public string? FieldFingerprint { get; set; }
        public string LastPosition { get; set; } = "";
    }
}
