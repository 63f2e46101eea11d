/*
 * Collection shape for a company list. Each entry holds id, code, name and an include flag.
 */
namespace BC.Response
{
    public class BCCompanies
    {
        public string odatacontext { get; set; }
        public Companies[] value { get; set; } = [];
    }

    public class Companies
    {
        public string odataetag { get; set; }        
        public string companyId { get; set; }
        public string companyCode { get; set; }
        public string companyName { get; set; }
        public bool includeCompany { get; set; }
    }
}
