/*
 * One page of a table's rows for a company, with a total, a last-page flag and a paging cursor,
 * plus the shared error state.
 */
namespace Shared.Model;

public class TableData : BCStatus
{
    public int TableId { get; set; }
    public string? TableName { get; set; }
    public Guid CompanyId { get; set; }
    public string? CompanyName { get; set; }
    public string? CompanyCode { get; set; }
    public List<Record> Records { get; set; } = new List<Record>();
    /// <summary>
    /// This is set separately from Records, so it does not have to equal Records.Count.
    /// </summary>
    public int TotalRecords { get; set; }
    public bool LastPage { get; set; }
    // Mirrors BCSystemIds.LastPosition: last SystemId seen on this page, used as the $filter
    // cursor on the next sync page.
    public string? LastPosition { get; set; } = "";
}
