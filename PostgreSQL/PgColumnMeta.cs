/*
 * Pairs a column name with its BcFieldType and its Npgsql database type.
 */
namespace PostgreSQL
{
    public class PgColumnMeta
    {
        public string Name { get; set; } = string.Empty;
        public BcFieldType BcType { get; set; }
        public NpgsqlTypes.NpgsqlDbType PgType { get; set; }
    }
}
