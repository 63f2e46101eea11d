/*
 * Schema envelope and its nested payload. BCSchema exposes value through IJsonResponseEnvelope so
 * that ReadJsonResponse can parse the first entry's JsonResponse into BCSchemaResponse, a list of
 * tables, each with flags and field definitions.
 */
using System.Collections.Generic;

namespace BC.Response
{
    public class BCSchema : IJsonResponseEnvelope
    {
        public string odatacontext { get; set; }
        public ValueSchema[] value { get; set; } = [];

        /// <summary>
        /// Returns the array as the interface list. A JSON null here makes ReadJsonResponse throw,
        /// as an empty array does.
        /// </summary>
        IReadOnlyList<IJsonResponseValue> IJsonResponseEnvelope.Values => value;
    }

    public class ValueSchema : IJsonResponseValue
    {
        public string odataetag { get; set; }
        public string code { get; set; }
        public string JsonResponse { get; set; }
    }

    public class BCSchemaResponse
    {
        public SchemaResponseTable[] Tables { get; set; } = [];
    }

    public class SchemaResponseTable
    {
        public int TableID { get; set; }
        public string TableName { get; set; }
        public bool FullRead { get; set; }
        /// <summary>
        /// VerificationSchedule ordinal; null when BC sends none, so the repository picks one.
        /// </summary>
        public int? VerificationSchedule { get; set; }
        /// <summary>
        /// Defaults to an empty array, so a table sent without a Fields key has no fields rather
        /// than a null list.
        /// </summary>
        public SchemaResponseField[] Fields { get; set; } = [];
    }

    public class SchemaResponseField
    {
        public int FieldNo { get; set; }
        public string FieldName { get; set; }
        public string FieldType { get; set; }
        public bool PrimaryKey { get; set; }
        public bool SystemId { get; set; }
        public int FieldLength { get; set; }
    }
}
