/*
 * List of notification recipients plus the inherited error fields.
 */
namespace Shared.Model;

public class LogEmails : BCStatus
{
   public List<LogEmail> LogEmailList { get; set; } = new List<LogEmail>();
}
