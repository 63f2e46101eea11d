/*
 * Converts parsed data rows into Shared.Model Record objects. Each field pair becomes a FieldData
 * that keeps the field number and the untyped value in the order received.
 */
using BC.Response;
using Shared.Model;
using System.Collections.Generic;
using System.IO;

namespace BC
{
    public static class BCRecordMapper
    {
        /// <summary>
        /// A null sequence gives an empty list. A null row, or a row whose record array is null,
        /// throws InvalidDataException naming its zero-based position; for example, the third row
        /// reports index 2.
        /// </summary>
        public static List<Record> ToRecords(IEnumerable<DataJsonResponseRecord> records, string endpointName)
        {
            var result = new List<Record>();
            if (records == null) return result;

            int index = 0;
            foreach (var row in records)
            {
                if (row?.record == null)
                    throw new InvalidDataException($"Business Central returned a record without fields at index {index} for {endpointName}");

                var record = new Record();
                foreach (var field in row.record)
                {
                    record.Fields.Add(new FieldData()
                    {
                        FieldId = field.No,
                        FieldValue = field.Val
                    });
                }
                result.Add(record);
                // Counts the rows already converted, so the exception message above points at the
                // failing row.
                index++;
            }

            return result;
        }
    }
}
