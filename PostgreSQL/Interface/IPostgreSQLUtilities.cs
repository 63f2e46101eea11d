using Shared.SQL.Interface;

namespace PostgreSQL.Interface;

/// <summary>
/// The PostgreSQL repositories' utilities; they call only the shared ISQLUtilities members.
/// </summary>
public interface IPostgreSQLUtilities : ISQLUtilities
{
}
