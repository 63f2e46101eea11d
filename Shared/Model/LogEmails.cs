/*
 * A list of alert addresses, starting empty, with the shared error state.
 */
namespace Shared.Model
{
    public class LogEmails : BCStatus
    {
        public List<LogEmail> LogEmailList { get; set; } = new List<LogEmail>();
    }
}
