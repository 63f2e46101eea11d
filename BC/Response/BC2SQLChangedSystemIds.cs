/*
 * Envelope and nested payload for changed system ids. The envelope exposes value through
 * IJsonResponseEnvelope so that ReadJsonResponse can parse the first entry's JsonResponse into
 * BC2SQLChangeSystemIdJsonResponse. That payload holds a page of ids, a last-page flag, a paging
 * position and a safe row version.
 */
using System;
using System.Collections.Generic;

namespace BC.Response
{
    public class BC2SQLChangedSystemIds : IJsonResponseEnvelope
    {
        public string odatacontext { get; set; }
        public SystemIdsValue[] value { get; set; } = [];

        /// <summary>
        /// An array already implements IReadOnlyList, so the explicit interface member returns the
        /// field directly. A JSON null leaves it null, and ReadJsonResponse rejects that.
        /// </summary>
        IReadOnlyList<IJsonResponseValue> IJsonResponseEnvelope.Values => value;
    }

    public class SystemIdsValue : IJsonResponseValue
    {
        public string odataetag { get; set; }
        public string code { get; set; }

        public int tableID { get; set; }
        public string companyId { get; set; }

        public long unixMs { get; set; }

        public string JsonResponse { get; set; }
    }

    public class BC2SQLChangeSystemIdJsonResponse
    {
        public long SafeRowVersion { get; set; }
        public bool LastPage { get; set; }
        public Systemid[] SystemIds { get; set; } = [];
        public string LastPosition { get; set; } = "";
    }

    public class Systemid
    {
        public Guid Id { get; set; }
    }
}
