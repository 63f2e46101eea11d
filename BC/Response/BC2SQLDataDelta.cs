/*
 * Flat response shape for a delta call, with system ids and the payload held as JSON text in
 * string properties.
 */
namespace BC.Response
{
    public class BC2SQLDataDelta
    {
        public string odatacontext { get; set; }
        public string odataetag { get; set; }
        public string code { get; set; }

        public int tableID { get; set; }
        public string companyId { get; set; }
        public string systemIdsJson { get; set; }
        public string jsonResponse { get; set; }
    }
}
