/*
 * Two id lists; Count adds their sizes, so an id found in both lists is counted twice.
 */
namespace Shared.Model;

public class StaleSystemIds
{
    public List<Guid> Missing  { get; set; } = new();
    public List<Guid> Outdated { get; set; } = new();
    public int Count => Missing.Count + Outdated.Count;
}
