/*
 * Progress for one company and table: record count, page size, resume position, last modification
 * time and which fetch priority applies.
 */
using Shared.Enum;

namespace Shared.Model;

public class DataStatus
{
   public Guid CompanyId { get; set; }
   public int TableId { get; set; }
   public int TotalRecords { get; set; }
   public int PageSize { get; set; }
   public string LastPosition { get; set;} = "";
   public DateTime LastModified { get; set;}
   public FetchingPriority FetchingPriority { get; set; }
}
