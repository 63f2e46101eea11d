/*
 * Database provider name and connection string, both empty by default.
 */
namespace Shared.SQL;

public class DbOptions
{
    public string Provider { get; set; } = "";
    public string ConnectionString { get; set; } = "";
}
