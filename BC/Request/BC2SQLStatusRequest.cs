/*
 * JSON body posted by UpdateDataStatus. The attributes set the names the endpoint reads, and a
 * nullable LastModified lets a missing date go out as null.
 */
using Newtonsoft.Json;
using System;

namespace BC.Request
{
    public class BC2SQLStatusRequest
    {
        [JsonProperty("companyID")]
        public Guid CompanyId { get; set; }

        [JsonProperty("tableID")]
        public int TableId { get; set; }

        [JsonProperty("noOfRecords")]
        public int NoOfRecords { get; set; }

        [JsonProperty("lastModified")]
        public DateTimeOffset? LastModified { get; set; }

        [JsonProperty("lastSynch")]
        public DateTimeOffset LastSynch { get; set; }
    }
}
