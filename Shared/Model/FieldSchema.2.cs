/*
 * One field of a table: the owning table, field id and name, type, length, and whether it is the
 * primary key or the system id.
 */
namespace Shared.Model;

public class FieldSchema
{
   public int TableID { get; set; }
   public string? TableName { get; set; }
   public int FieldID { get; set; }
   public string? FieldName { get; set; }
   public string? FieldType { get; set; }
   public bool PrimaryKey { get; set; }
   public bool SystemId { get; set; }
   public int FieldLength { get; set; }
}
