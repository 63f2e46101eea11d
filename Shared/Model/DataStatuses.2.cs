/*
 * Status list plus one safe row version and the inherited error fields.
 */
namespace Shared.Model;

public class DataStatuses : BCStatus
{
   public long SafeRowVersion { get; set; }
   public List<DataStatus> StatusList { get; set; } = new List<DataStatus>();
}
