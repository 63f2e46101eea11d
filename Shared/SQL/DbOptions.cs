/*
 * Holds the database provider name and connection string, both empty until set.
 */
namespace Shared.SQL
{
    public class DbOptions
    {
        public string Provider { get; set; } = "";
        public string ConnectionString { get; set; } = "";
    }
}
