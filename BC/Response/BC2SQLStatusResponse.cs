/*
 * Response read directly by GetDataStatusesInput. Each BCStatusInputs becomes a BCStatusUpdate,
 * and its companyID text is turned into a Guid there.
 */
using System;

namespace BC.Response
{
    public class BC2SQLStatusResponse
    {
        public string odatacontext { get; set; }
        public BCStatusInputs[] value { get; set; } = [];
    }

    public class BCStatusInputs
    {
        public string odataetag { get; set; }
        public string companyID { get; set; }
        public int tableID { get; set; }
        public int noOfRecords { get; set; }
        public DateTime lastModified { get; set; }
        public DateTime lastSynch { get; set; }
    }
}
