/*
 * Carries one warehouse table's row count and last modified time for a company code.
 */
namespace Shared.SQL
{
    public class SQLTableStatus
    {
        public string? TableName { get; set; }
        public string? CompanyCode { get; set; }
        public DateTime LastModified { get; set; }
        public int TotalRecords { get; set; }
    }
}
