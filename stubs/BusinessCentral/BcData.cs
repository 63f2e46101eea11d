/*
 * Stand-in for Business Central: the shape of its one JSON data file (bc-data.json). The file is
 * the stand-in's whole state; it is read on every request and written back by PATCH and POST.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BusinessCentral
{
    public class BcData
    {
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
        // Environment names the API answers for; a request for another one gets 404.
        public List<string> Environments { get; set; } = new();
        public JsonObject Setup { get; set; } = new();
        public List<BcCompany> Companies { get; set; } = new();
        public List<BcLogEmail> LogEmails { get; set; } = new();
        public List<BcTable> Tables { get; set; } = new();
        public List<BcRecord> Records { get; set; } = new();
        public List<BcStatusInput> StatusInputs { get; set; } = new();
        // A data page asked for at this position answers 500, to interrupt a recreate.
        public string? FailDataPageAt { get; set; }
    }

    public class BcCompany
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Code { get; set; } = "";
        public bool Include { get; set; }
    }

    public class BcLogEmail
    {
        public string Email { get; set; } = "";
        public int NotifyInterval { get; set; }
    }

    public class BcTable
    {
        public int TableId { get; set; }
        public string TableName { get; set; } = "";
        public bool FullRead { get; set; }
        public int? VerificationSchedule { get; set; }
        public int PageSize { get; set; } = 100;
        public List<BcField> Fields { get; set; } = new();
    }

    public class BcField
    {
        public int FieldNo { get; set; }
        public string FieldName { get; set; } = "";
        public string FieldType { get; set; } = "";
        public bool PrimaryKey { get; set; }
        public bool SystemId { get; set; }
        public int FieldLength { get; set; }
    }

    public class BcRecord
    {
        public int TableId { get; set; }
        public Guid CompanyId { get; set; }
        public Guid SystemId { get; set; }
        public long RowVersion { get; set; }
        public DateTime ModifiedAt { get; set; }
        // Field number -> value; the SystemId field and "SystemModifiedAt" come from the members above.
        public Dictionary<string, JsonElement> Values { get; set; } = new();

        public object? ValueOf(BcField field)
        {
            if (field.SystemId) return SystemId;
            if (field.FieldName == "SystemModifiedAt") return DateTime.SpecifyKind(ModifiedAt, DateTimeKind.Utc);
            return Values.TryGetValue(field.FieldNo.ToString(), out JsonElement value) ? value : null;
        }
    }

    public class BcStatusInput
    {
        public Guid CompanyID { get; set; }
        public int TableID { get; set; }
        public int NoOfRecords { get; set; }
        public DateTime? LastModified { get; set; }
        public DateTime LastSynch { get; set; }
    }
}
