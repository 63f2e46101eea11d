/*
 * One page of system ids mapped to row versions, with paging position and error fields.
 */
namespace Shared.Model;

public class BCSystemIdRowVersions : BCStatus
{
   public long SafeRowVersion { get; set; }
   public bool LastPage { get; set; }
   public Dictionary<Guid, long> RowVersions { get; set; } = new Dictionary<Guid, long>();
   public string LastPosition { get; set;} = "";
}
