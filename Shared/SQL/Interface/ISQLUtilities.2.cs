namespace Shared.SQL.Interface;

public interface ISQLUtilities
{
   /// <summary>
   /// Milliseconds since 1970-01-01 UTC; for example 1970-01-01 00:00:01 gives 1000.
   /// </summary>
   long ConvertToUnixEpochMs(DateTime lastModified);
   /// <summary>
   /// Makes BC object names usable as SQL identifiers.
   /// </summary>
   string HandleInvalidCharIdentifiers(string objectName);
   // Sanitizes names used in SQL variables or cursors so they contain no invalid characters
   string HandleInvalidSqlVariableIdentifiers(string variableName);
   /// <summary>
   /// Maps a BC field type name to a SQL column type.
   /// </summary>
   string MapToSQLDataType(string bcFieldType);
}
