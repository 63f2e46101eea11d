/*
 * Table and field schema lists with the inherited error fields.
 */
namespace Shared.Model;

public class Schema : BCStatus
{
   public List<TableSchema> Tables { get; set; } = new List<TableSchema>();
   public List<FieldSchema> Fields { get; set; } = new List<FieldSchema>();
}
