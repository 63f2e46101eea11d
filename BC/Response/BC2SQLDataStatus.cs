/*
 * Shapes read by GetDataStatuses. The first value entry of BC2SQLDataStatus holds a JSON string
 * that parses into BC2SQLDataStatusJsonResponse: a safe row version plus companies, each listing
 * tables with record count, priority and page size.
 */
using System.Collections.Generic;

namespace BC.Response
{
    public class BC2SQLDataStatus : IJsonResponseEnvelope
    {
        public string odatacontext { get; set; }
        public DataStatusValue[] value { get; set; } = [];

        IReadOnlyList<IJsonResponseValue> IJsonResponseEnvelope.Values => value;
    }

    public class DataStatusValue : IJsonResponseValue
    {
        public string odataetag { get; set; }
        public string code { get; set; }

        public string JsonResponse { get; set; }
    }

    public class BC2SQLDataStatusJsonResponse
    {
        public long SafeRowVersion { get; set; }
        public DataStatusJsonResponseCompany[] Companies { get; set; } = [];
    }
    public class DataStatusJsonResponseCompany
    {
        /// <summary>
        /// Kept as text here. GetDataStatuses converts it to a Guid and records an error on a
        /// malformed value.
        /// </summary>
        public string CompanyId { get; set; }
        public DataStatusJsonResponseTable[] Tables { get; set; } = [];
    }
    public class DataStatusJsonResponseTable
    {
        public int TableID { get; set; }
        public int TotalRecords { get; set; }
        /// <summary>
        /// Arrives as an int and is cast to the FetchingPriority enum by GetDataStatuses.
        /// </summary>
        public int FetchingPriority { get; set; }
        public int PageSize { get; set; }
    }
}
