/*
 * One table's record count, modification time and sync time for a company, by ID.
 */
namespace Shared.Model;

public class BCStatusUpdate
{
    public Guid CompanyId { get; set; }
    public int TableId { get; set; }
    public int NoOfRecords { get; set; }
    public DateTime LastModified { get; set; }
    public DateTime LastSynch { get; set; }
}
