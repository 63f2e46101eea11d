/*
 * One row, held as a list of field values that starts empty.
 */
namespace Shared.Model;

public class Record
{
    public List<FieldData> Fields { get; set; } = new List<FieldData>();
}
