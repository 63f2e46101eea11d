/*
 * A list of status updates, starting empty, plus the shared error state.
 */
namespace Shared.Model
{
    public class BCStatusUpdates : BCStatus
    {
        public List<BCStatusUpdate> StatusUpdates { get; set; } = new List<BCStatusUpdate>();
    }
}
