/*
 * Table and field definitions as two flat lists, with the shared error state.
 */
namespace Shared.Model;

public class Schema : BCStatus
{
    public List<TableSchema> Tables { get; set; } = new List<TableSchema>();
    public List<FieldSchema> Fields { get; set; } = new List<FieldSchema>();
}
