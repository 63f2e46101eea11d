/*
 * Payload for a verify query: a page of system ids with their row versions, plus safe row version
 * and paging position.
 */
using System;

namespace BC.Response
{
    public class BC2SQLVerifySystemIdJsonResponse
    {
        public long SafeRowVersion { get; set; }

        public bool LastPage { get; set; }

        public VerifySystemId[] Records { get; set; } = [];

        public string LastPosition { get; set; } = "";
    }

    public class VerifySystemId
    {
        public Guid Id { get; set; }
        public long RowVersion { get; set; }
    }

}
