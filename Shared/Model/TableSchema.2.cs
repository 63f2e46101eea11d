/*
 * A table's id, name and full-read flag, and its field list, which starts null.
 */
namespace Shared.Model;

public class TableSchema
{
   public int TableId { get; set; }
   public string TableName { get; set; }
   public bool FullRead { get; set; }
   public List<FieldSchema> Fields { get; set; }
}
