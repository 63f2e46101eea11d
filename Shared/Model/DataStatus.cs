/*
 * Describes one company table's sync position: its record total, page size, last modification,
 * paging cursor and fetch priority.
 */
using Shared.Enum;

namespace Shared.Model
{
    public class DataStatus
    {
        public Guid CompanyId { get; set; }
        public int TableId { get; set; }
        public int TotalRecords { get; set; }
        public int PageSize { get; set; }
        public DateTime LastModified { get; set; }
        public string LastPosition { get; set; } = "";
        public FetchingPriority FetchingPriority { get; set; }
    }
}
