/*
 * Enumerates the field kinds a column can carry, each pinned to a fixed integer value.
 */
namespace PostgreSQL
{
    public enum BcFieldType
    {
        String = 0,
        Decimal = 1,
        Boolean = 2,
        Date = 3,
        DateTime = 4,
        Time = 5,
        Guid = 6,
        Integer = 7,
        Bigint = 8,
        Blob = 9,
        Duration = 10
    }
}
