/*
 * Page payload of records, where each record is an array of field number and value pairs for
 * BCRecordMapper, plus position, last-page flag and total.
 */
namespace BC.Response
{
    public class BC2SQLDataJsonResponse
    {
        public string LastPosition { get; set; } = "";
        public DataJsonResponseRecord[] Records { get; set; } = [];
        public bool LastPage { get; set; }
        public int TotalRecords { get; set; }
    }

    public class DataJsonResponseRecord
    {
        public DataJsonResponseField[] record { get; set; }
    }

    public class DataJsonResponseField
    {
        public int No { get; set; }
        public object Val { get; set; }
    }
}
