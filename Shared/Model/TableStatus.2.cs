/*
 * A table-changed flag alongside the inherited error fields.
 */
namespace Shared.Model;

public class TableStatus : BCStatus
{
   public bool TableChanged { get; set; }
}
