/*
 * Notification recipient, with an interval and nullable last-check and last-digest times.
 */
namespace Shared.Model;

public class LogEmail
{
   public string? Email { get; set; }
   public int NotifyInterval { get; set; }
   public DateTime? LastCheck { get; set; }
   public DateTime? LastDigest { get; set; }
}
