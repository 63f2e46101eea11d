/*
 * Envelope for data pages. Each value entry carries page metadata and a JsonResponse string
 * holding the nested payload that ReadJsonResponse parses.
 */
using System;
using System.Collections.Generic;

namespace BC.Response
{
    public class BC2SQLData : IJsonResponseEnvelope
    {
        public string odatacontext { get; set; }
        public DataValue[] value { get; set; } = [];

        /// <summary>
        /// When the JSON has no value key, the empty array default stays in place, and
        /// ReadJsonResponse then throws for the missing entry.
        /// </summary>
        IReadOnlyList<IJsonResponseValue> IJsonResponseEnvelope.Values => value;
    }

    public class DataValue : IJsonResponseValue
    {
        public string odataetag { get; set; }
        public string code { get; set; }

        public int tableID { get; set; }
        public int pageNumber { get; set; }
        public int pageSize { get; set; }
        public string companyName { get; set; }
        public DateTime queryDateTime { get; set; }
        public int fieldID { get; set; }
        public string JsonResponse { get; set; }
    }
}
