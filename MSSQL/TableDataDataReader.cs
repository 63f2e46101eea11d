/*
 * Presents the records of a TableData as a forward-only IDataReader with a single result set. The
 * constructor derives the columns from the first record's field names and type strings through
 * MapType, then adds a trailing CompanyCode column that is filled from the TableData for every
 * row. Read moves a cursor that begins before the first record. GetValue reads the current
 * record's field by position and converts it to the CLR type that GetFieldType reports. Most typed
 * getters cast or convert the result of GetValue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Xml;
using Shared.Model;

namespace MSSQL
{
    public sealed class TableDataDataReader : IDataReader
    {
        private readonly TableData _tableData;
        private readonly List<Record> _records;
        private readonly ColumnMeta[] _columns;   // includes CompanyCode at the end
        /// <summary>
        /// Used by the decimal and long conversions so that strings parse the same way on any
        /// machine, e.g. "1,234.5" becomes 1234.5m.
        /// </summary>
        private readonly CultureInfo _culture = new CultureInfo("en-US");

        /// <summary>
        /// Lower bound for Date and DateTime values; earlier values such as DateTime.MinValue are
        /// raised to it, because SQL Server's datetime type cannot hold them.
        /// </summary>
        private readonly DateTime _sqlMinDate = SqlDateTime.MinValue.Value;

        /// <summary>
        /// Starts before the first record, so GetValue throws until Read has been called once.
        /// </summary>
        private int _rowIndex = -1;
        private bool _isClosed;

        public TableDataDataReader(TableData tableData)
        {
            _tableData = tableData ?? throw new ArgumentNullException(nameof(tableData));
            _records = tableData.Records ?? throw new ArgumentNullException(nameof(tableData.Records));

            // The schema comes from the first record, so an empty list leaves nothing to infer
            // columns from.
            if (_records.Count == 0)
                throw new InvalidOperationException("TableDataDataReader requires at least one record to infer schema.");

            // Infer columns from the first record.
            var first = _records[0];
            if (first.Fields == null || first.Fields.Count == 0)
                throw new InvalidOperationException("First record has no fields.");

            // Fields are later read by position, so every record must list its fields in the same
            // order and count as the first record; later records are not checked against this
            // schema.
            var inferred = first.Fields
                .Select(f => new ColumnMeta
                {
                    Name = f.FieldName,
                    Type = MapType(f.FieldType)
                })
                .ToArray();

            // Append CompanyCode column
            _columns = new ColumnMeta[inferred.Length + 1];
            Array.Copy(inferred, _columns, inferred.Length);
            // No record has a field at this last position; GetValue special-cases the last index
            // instead of reading record.Fields.
            _columns[_columns.Length - 1] = new ColumnMeta { Name = "CompanyCode", Type = BcFieldType.String };
        }

        // ------------------------------------------------------------
        // IDataReader / IDataRecord schema members
        // ------------------------------------------------------------
        public int FieldCount => _columns.Length;

        public object this[int i] => GetValue(i);
        public object this[string name] => GetValue(GetOrdinal(name));

        public string GetName(int i) => _columns[i].Name;

        public int GetOrdinal(string name)
        {
            for (var i = 0; i < _columns.Length; i++)
            {
                // Matches case-insensitively and returns the first hit; an unknown name gives -1
                // rather than an exception.
                if (string.Equals(_columns[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public Type GetFieldType(int i)
        {
            var t = _columns[i].Type;
            return t switch
            {
                BcFieldType.Decimal => typeof(decimal),
                BcFieldType.Boolean => typeof(int),
                BcFieldType.Date => typeof(DateTime),
                BcFieldType.DateTime => typeof(DateTime),
                BcFieldType.Guid => typeof(Guid),
                BcFieldType.Duration => typeof(long),     // stored as milliseconds
                BcFieldType.BigInteger => typeof(long),
                _ => typeof(string)
            };
        }

        public string GetDataTypeName(int i) => GetFieldType(i).Name;

        public object GetValue(int i)
        {
            if (_rowIndex < 0 || _rowIndex >= _records.Count)
                throw new InvalidOperationException("No current row. Call Read() first.");

            // The last ordinal must be handled before record.Fields is indexed, since records have
            // no field there; a null CompanyCode is returned as an empty string.
            var record = _records[_rowIndex];
            var col = _columns[i];

            // CompanyCode just comes from TableData
            if (i == _columns.Length - 1)
                return _tableData.CompanyCode ?? string.Empty;

            var raw = record.Fields[i].FieldValue;

            // Null and DBNull become DBNull.Value for every column type, so the conversions below
            // never see them.
            if (raw is null || raw is DBNull)
                return DBNull.Value;

            switch (col.Type)
            {
                case BcFieldType.Decimal:
                    if (raw is decimal dec) return dec;
                    // Non-decimal values go through the en-US culture set above.
                    return Convert.ToDecimal(raw, _culture);

                case BcFieldType.Boolean:
                    {
                        if (raw is bool b) return b ? 1 : 0;
                        // Strings are trimmed and lower-cased, so " True " and "1" give 1, while
                        // any other text, such as "yes", gives 0.
                        var st = raw.ToString()!.Trim().ToLowerInvariant();
                        return (st == "true" || st == "1") ? 1 : 0;
                    }

                case BcFieldType.Date:
                case BcFieldType.DateTime:
                    {
                        var parsed = Convert.ToDateTime(raw);
                        return parsed < _sqlMinDate ? _sqlMinDate : parsed;
                    }

                case BcFieldType.Guid:
                    {
                        if (raw is Guid g) return g;
                        return Guid.Parse(raw.ToString()!);
                    }

                case BcFieldType.BigInteger:
                    if (raw is long l) return l;
                    return long.Parse(raw.ToString()!, _culture);

                case BcFieldType.Duration:
                    if (raw is long dur) return dur;

                    var str = raw.ToString()!;
                    // If the string is a plain number, treat as ms
                    if (long.TryParse(str, out var ms)) return ms;

                    // Otherwise parse as an ISO 8601 duration
                    var ts = XmlConvert.ToTimeSpan(str);
                    // E.g. "PT1M30S" parses to a 90-second TimeSpan and returns 90000; the cast
                    // drops any fraction of a millisecond.
                    return (long)ts.TotalMilliseconds;

                default:
                    // String columns, which include every type name MapType does not recognise,
                    // return the value's ToString().
                    return raw.ToString();
            }
        }

        public int GetValues(object[] values)
        {
            // Fills only as many slots as both the array and the column list allow, e.g. a 3-slot
            // array against 5 columns receives columns 0 to 2 and returns 3.
            var n = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }

        // ------------------------------------------------------------
        // Row iteration
        // ------------------------------------------------------------
        public bool Read()
        {
            if (_isClosed) return false;
            // The index keeps advancing past the end, so once Read has returned false, every later
            // GetValue throws.
            _rowIndex++;
            return _rowIndex < _records.Count;
        }

        public bool NextResult() => false;
        public int Depth => 0;
        public bool IsClosed => _isClosed;
        public int RecordsAffected => -1;

        public void Close() => _isClosed = true;

        // ------------------------------------------------------------
        // Unused members: safe defaults / not supported
        // ------------------------------------------------------------
        public DataTable GetSchemaTable() => throw new NotSupportedException();

        /// <summary>
        /// The unboxing cast works only for values boxed as int, which Boolean columns produce;
        /// other column types throw here.
        /// </summary>
        public bool GetBoolean(int i) => (int)GetValue(i) == 1;
        public byte GetByte(int i) => (byte)GetValue(i);

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => throw new NotSupportedException();

        public char GetChar(int i) => Convert.ToChar(GetValue(i));

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => throw new NotSupportedException();

        public Guid GetGuid(int i) => (Guid)GetValue(i);

        public short GetInt16(int i) => Convert.ToInt16(GetValue(i));
        public int GetInt32(int i) => Convert.ToInt32(GetValue(i));
        public long GetInt64(int i) => Convert.ToInt64(GetValue(i));
        public float GetFloat(int i) => Convert.ToSingle(GetValue(i));
        public double GetDouble(int i) => Convert.ToDouble(GetValue(i));
        public string? GetString(int i) => GetValue(i)?.ToString();
        public decimal GetDecimal(int i) => (decimal)GetValue(i);
        public DateTime GetDateTime(int i) => (DateTime)GetValue(i);

        public bool IsDBNull(int i) => GetValue(i) is DBNull;

        public int GetOrdinalIgnoreCase(string name)
        {
            for (var i = 0; i < _columns.Length; i++)
                if (string.Equals(_columns[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        public void Dispose() => Close();

        public string? GetNameOrNull(int i) => i >= 0 && i < _columns.Length ? _columns[i].Name : null;

        public IDataReader GetData(int i) => throw new NotSupportedException();

        // ------------------------------------------------------------
        // Type mapping (AL -> internal enum)
        // ------------------------------------------------------------
        internal static BcFieldType MapType(string type)
        {
            // Matching is case-insensitive; a null type gives a null switch input, which, like any
            // unlisted name, falls through to String.
            return type?.ToLowerInvariant() switch
            {
                "decimal" => BcFieldType.Decimal,
                "boolean" => BcFieldType.Boolean,
                "date" => BcFieldType.Date,
                "datetime" => BcFieldType.DateTime,
                "guid" => BcFieldType.Guid,
                "duration" => BcFieldType.Duration,
                "biginteger" => BcFieldType.BigInteger,
                _ => BcFieldType.String
            };
        }
    }

    public sealed class ColumnMeta
    {
        public string Name { get; set; } = string.Empty;
        public BcFieldType Type { get; set; }
    }

    /// <summary>
    /// Column kinds that GetFieldType and GetValue switch on; anything MapType cannot match becomes
    /// String.
    /// </summary>
    public enum BcFieldType
    {
        String,
        Decimal,
        Boolean,
        Date,
        DateTime,
        Guid,
        Duration,
        BigInteger
    }
}
