/*
 * One field value in a record, with its schema markers; the value is untyped and may be null.
 */
namespace Shared.Model;

public class FieldData
{
    public int FieldId { get; set; }
    public string? FieldName { get; set; }
    public string? FieldType { get; set; }
    public bool PrimaryKey { get; set; } = false;
    public bool SystemId { get; set; } = false;
    public object? FieldValue { get; set; }
}
