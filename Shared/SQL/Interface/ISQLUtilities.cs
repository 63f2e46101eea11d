/*
 * Declares helpers for epoch milliseconds, for invalid characters in SQL identifiers and variable
 * names, and for mapping source field types to SQL types.
 */
namespace Shared.SQL.Interface;

public interface ISQLUtilities
{
    long ConvertToUnixEpochMs(DateTime lastModified);
    string HandleInvalidCharIdentifiers(string objectName);
    string HandleInvalidSqlVariableIdentifiers(string variableName);
    string MapToSQLDataType(string bcFieldType);
}
