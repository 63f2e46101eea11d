/*
 * One page of table rows for a company, with the total count, a last-page flag and the resume
 * position, plus inherited error fields.
 */
namespace Shared.Model;

public class TableData : BCStatus
{
   public int TableId { get; set; }
   public string TableName { get; set; }
   public Guid CompanyId { get; set; }
   public string CompanyName { get; set; }
   public string CompanyCode { get; set; }
   public int TotalRecords { get; set; }
   public bool LastPage { get; set; }
   public string LastPosition { get; set; } = "";
   public List<Record> Records { get; set; } = new List<Record>();
}
