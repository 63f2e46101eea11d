/*
 * OData collection of setup rows. Unlike the bc2sql envelopes, it has no JsonResponse string and
 * does not implement IJsonResponseEnvelope, so each Value holds the settings directly.
 */
using System;

namespace BC.Response
{
    public class BC2SQLSetup
    {
        public string odatacontext { get; set; }
        public Value[] value { get; set; } = [];
    }

    public class Value
    {
        [Newtonsoft.Json.JsonProperty("@odata.etag")]
        public string odataetag { get; set; }
        public string code { get; set; }
        public int status { get; set; }
        public int targetDatabaseModel { get; set; }
        public int logLevel { get; set; }
        public bool resetBC2SQLDatabase { get; set; }
        public string newEnvironmentName { get; set; }
        public int synchInterval { get; set; }
        public string licenseKey { get; set; }
        public DateTime licenseExpires { get; set; }
        public string tenantId { get; set; }
        public string environmentType { get; set; }
        public bool sendErrorLogs { get; set; }
        public string appVersion { get; set; }
    }
}
