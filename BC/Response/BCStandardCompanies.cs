/*
 * Shape of the list from the standard companies URL. Newtonsoft skips response fields that have no
 * matching property.
 */
namespace BC.Response
{
    public class BCStandardCompanies
    {
        public StandardCompany[] value { get; set; } = [];
    }

    public class StandardCompany
    {
        public string id { get; set; }
        public string name { get; set; }
        public string displayName { get; set; }
    }
}
