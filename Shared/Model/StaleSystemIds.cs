/*
 * Splits stale SystemIds into missing and outdated ones; Count adds the two, so 3 and 2 give 5.
 */
namespace Shared.Model;

public class StaleSystemIds
{
    public int Count => Missing.Count + Outdated.Count;
    public List<Guid> Missing { get; set; } = new List<Guid>();
    public List<Guid> Outdated { get; set; } = new List<Guid>();
}
