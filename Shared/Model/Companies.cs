/*
 * A list of companies, starting empty, with the shared error state.
 */
namespace Shared.Model
{
    public class Companies : BCStatus
    {
        public List<Company> CompanyList { get; set; } = new List<Company>();
    }
}
