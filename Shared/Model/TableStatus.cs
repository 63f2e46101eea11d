/*
 * Reports whether a table changed, alongside the shared error state.
 */
namespace Shared.Model;

public class TableStatus : BCStatus
{
    public bool TableChanged { get; set; }
}
