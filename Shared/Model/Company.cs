/*
 * One company's ID, name and code, and whether it is included.
 */
namespace Shared.Model
{
    public class Company
    {
        public Guid CompanyId { get; set; }
        public string? CompanyName { get; set; }
        public string? CompanyCode { get; set; }
        public bool IncludeCompany { get; set; }
    }
}
