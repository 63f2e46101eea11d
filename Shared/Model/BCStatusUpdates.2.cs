/*
 * List of status updates plus the error fields inherited from BCStatus.
 */
namespace Shared.Model;

public class BCStatusUpdates : BCStatus
{
   public List<BCStatusUpdate> StatusUpdates { get; set; } = new List<BCStatusUpdate>();
}
