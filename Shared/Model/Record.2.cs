/*
 * A record is an ordered list of field values, empty by default.
 */
namespace Shared.Model;

public class Record
{
   public List<FieldData> Fields { get; set; } = new List<FieldData>();
}
