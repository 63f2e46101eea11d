/*
 * Company list together with the inherited error fields of a response.
 */
namespace Shared.Model;

public class Companies : BCStatus
{
   public List<Company> CompanyList { get; set; } = new List<Company>();
}
