/*
 * One stored log row: its ID, type, message and creation time.
 */
namespace Shared.Model
{
    public class LogEntry
    {
        public int Id { get; set; }
        public string? Type { get; set; }
        public string? Message { get; set; }
        public DateTime CreatedDateTime { get; set; }
    }
}
