/*
 * Describes one column of a table: its IDs, names, type and length, and whether it is in the
 * primary key or is the SystemId.
 */
namespace Shared.Model;

public class FieldSchema
{
    public int TableID { get; set; }
    public string? TableName { get; set; }
    public int FieldID { get; set; }
    public string? FieldName { get; set; }
    public string? FieldType { get; set; }
    public bool PrimaryKey { get; set; } = false;
    public bool SystemId { get; set; } = false;
    public int FieldLength { get; set; }
}
