/*
 * Body fields for a data delta call: table, company, system ids as JSON text, and a row version.
 */
using System;

namespace BC.Request
{
    public class BC2SQLDataDeltaRequest
    {
        public int TableID { get; set; }
        public Guid CompanyId { get; set; }
        public string SystemIdsJson { get; set; }
        public long MaxRowVersion { get; set; }
    }
}
