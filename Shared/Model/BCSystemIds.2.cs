/*
 * One page of system ids, with a last-page flag, resume position and error fields.
 */
namespace Shared.Model;

public class BCSystemIds : BCStatus
{
   public long SafeRowVersion { get; set; }
   public bool LastPage { get; set; }
   public List<Guid> SystemIds { get; set; } = new List<Guid>();
   public string LastPosition { get; set; } = "";
}
