/*
 * One table's definition with a full-read flag, a verify schedule and a field list that may be
 * null.
 */
using Shared.Enum;

namespace Shared.Model;

public class TableSchema
{
    public int TableId { get; set; }
    public string? TableName { get; set; }
    public bool FullRead { get; set; }
    public VerificationSchedule VerificationSchedule { get; set; }
    public List<FieldSchema>? Fields { get; set; }
}
