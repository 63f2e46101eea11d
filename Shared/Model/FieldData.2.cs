/*
 * One field of a record: its id, name, type, key flags and untyped value.
 */
namespace Shared.Model;

public class FieldData
{
   public int FieldId { get; set; }
   public string? FieldName { get; set; }
   public string? FieldType { get; set; }
   public bool PrimaryKey { get; set; }
   public bool SystemId { get; set; }
   public Object? FieldValue { get; set; }
}
