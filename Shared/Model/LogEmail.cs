/*
 * An alert address with its interval and its last check and digest times.
 */
namespace Shared.Model;

public class LogEmail
{
    public string? Email { get; set; }
    public int NotifyInterval { get; set; }
    public DateTime? LastCheck { get; set; }
    public DateTime? LastDigest { get; set; }
}
