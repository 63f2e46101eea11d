/*
 * Gives value equality to four model types by comparing the members listed in each Equals. The
 * same instance or two nulls are equal through ReferenceEquals, and a null against a non-null is
 * never equal. Each GetHashCode combines exactly the members its Equals compares, so equal
 * instances hash alike, as hashing set operations require.
 */
using Shared.Model;

namespace WorkerService.EqualityComparer
{
    // Each comparer looks at exactly what the matching SynchService.Synchronize… acts on, so that
    // HeartBeatService's "changed" and SynchService's "synchronized" agree.

    public class LogEmailEquality : IEqualityComparer<LogEmail>
    {
        /// <summary>
        /// Strings compare with ==, which is ordinal and case-sensitive, so one address written in
        /// another case counts as different; a changed NotifyInterval alone also makes two entries
        /// unequal.
        /// </summary>
        public bool Equals(LogEmail? x, LogEmail? y)
            => ReferenceEquals(x, y) || (x != null && y != null && x.Email == y.Email && x.NotifyInterval == y.NotifyInterval);

        public int GetHashCode(LogEmail obj) => HashCode.Combine(obj.Email, obj.NotifyInterval);
    }

    public class CompanyEquality : IEqualityComparer<Company>
    {
        public bool Equals(Company? x, Company? y)
            => ReferenceEquals(x, y) || (x != null && y != null && x.CompanyId == y.CompanyId && x.CompanyName == y.CompanyName
                && x.CompanyCode == y.CompanyCode && x.IncludeCompany == y.IncludeCompany);

        public int GetHashCode(Company obj) => HashCode.Combine(obj.CompanyId, obj.CompanyName, obj.CompanyCode, obj.IncludeCompany);
    }

    public class TableEquality : IEqualityComparer<TableSchema>
    {
        public bool Equals(TableSchema? x, TableSchema? y)
            => ReferenceEquals(x, y) || (x != null && y != null && x.TableId == y.TableId && x.TableName == y.TableName);

        public int GetHashCode(TableSchema obj) => HashCode.Combine(obj.TableId, obj.TableName);
    }

    public class FieldEquality : IEqualityComparer<FieldSchema>
    {
        /// <summary>
        /// TableID is part of the key, so one field number in two tables gives two distinct fields.
        /// </summary>
        public bool Equals(FieldSchema? x, FieldSchema? y)
            => ReferenceEquals(x, y) || (x != null && y != null && x.TableID == y.TableID && x.FieldID == y.FieldID && x.FieldName == y.FieldName
                && x.FieldType == y.FieldType && x.PrimaryKey == y.PrimaryKey && x.FieldLength == y.FieldLength);

        public int GetHashCode(FieldSchema obj) => HashCode.Combine(obj.TableID, obj.FieldID, obj.FieldName, obj.FieldType, obj.PrimaryKey, obj.FieldLength);
    }
}
