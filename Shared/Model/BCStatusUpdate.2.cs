/*
 * Record count for one company and table, with last-modified and last-sync timestamps.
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
