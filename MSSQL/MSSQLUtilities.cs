/*
 * Stateless helpers for SQL Server access: converting timestamps to Unix milliseconds, replacing
 * characters that cannot appear in object or variable names, building typed SqlParameter
 * instances, and mapping field type names to SQL Server base type names. No member keeps state, so
 * one instance can serve every caller, as MSSQLLogRepository does for its parameters.
 */
using Microsoft.Data.SqlClient;
using MSSQL.Interface;
using Shared.SQL.Interface;
using System.Data;
using System.Text;

namespace MSSQL
{

    public class MSSQLUtilities : IMSSQLUtilities, ISQLUtilities
    {

        /// <summary>
        /// SpecifyKind relabels the value as UTC without shifting it, so a local time is converted
        /// as if it were already UTC. One day after the Unix epoch gives 86,400,000.
        /// </summary>
        public long ConvertToUnixEpochMs(DateTime lastModified)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(lastModified, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Null, empty or whitespace-only names give an empty string. Only the seven listed
        /// characters are replaced and all others pass through, so "Sales.Line" becomes
        /// "Sales_Line" while spaces are kept.
        /// </summary>
        public string HandleInvalidCharIdentifiers(string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName))
            {
                return string.Empty;
            }
            char[] invalidChars = [
                '.',  // dot/period
                '\\', // backslash
                '/',  // forward slash
                '\'', // single quote
                '%',  // percent
                ']',  // closing bracket
                '['  // opening bracket
            ];

            foreach (char c in invalidChars)
            {
                objectName = objectName.Replace(c.ToString(), "_");
            }
            return objectName;
        }

        /// <summary>
        /// IsLetterOrDigit follows Unicode, so accented letters are kept. "No. 2" becomes "No__2",
        /// with one underscore for the dot and one for the space.
        /// </summary>
        public string HandleInvalidSqlVariableIdentifiers(string variableName)
        {
            // Allow letters and digits. Everything else -> "_".
            StringBuilder sb = new StringBuilder(variableName.Length);
            foreach (char ch in variableName)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(ch);
                }
                else
                {
                    sb.Append('_');
                }
            }
            return sb.ToString();
        }

        public SqlParameter CreateSqlParameterNVarChar(string parameterName, string parameterValue)
        {
            // No Size is set, so the provider derives the length from the value.
            return new SqlParameter(parameterName, SqlDbType.NVarChar) { Value = parameterValue };
        }

        public SqlParameter CreateSqlParameterGuid(string parameterName, Guid parameterValue)
        {
            return new SqlParameter(parameterName, SqlDbType.UniqueIdentifier) { Value = parameterValue };
        }

        public SqlParameter CreateSqlParameterDecimal(string parameterName, decimal parameterValue)
        {
            return new SqlParameter(parameterName, SqlDbType.Decimal) { Value = parameterValue };
        }

        public SqlParameter CreateSqlParameterInteger(string parameterName, int parameterValue)
        {
            return new SqlParameter(parameterName, SqlDbType.Int) { Value = parameterValue };
        }

        public SqlParameter CreateSqlParameterNull(string parameterName)
        {
            // The parameter is typed NVarChar and its value is DBNull.Value, which the server
            // receives as SQL NULL.
            return new SqlParameter(parameterName, SqlDbType.NVarChar) { Value = DBNull.Value };
        }

        public SqlParameter CreateSqlParameterTinyInteger(string parameterName, int parameterValue)
        {
            // A SQL tinyint holds 0 to 255, so a value outside that range cannot be stored in a
            // tinyint column.
            return new SqlParameter(parameterName, SqlDbType.TinyInt) { Value = parameterValue };
        }

        public SqlParameter CreateSqlParameterBigInteger(string parameterName, long parameterValue)
        {
            return new SqlParameter(parameterName, SqlDbType.BigInt) { Value = parameterValue };
        }

        public SqlParameter CreateSqlParameterDateTime(string parameterName, DateTime parameterValue)
        {
            return new SqlParameter(parameterName, SqlDbType.DateTime) { Value = parameterValue };
        }

        public SqlParameter CreateSqlParameterBoolean(string parameterName, bool parameterValue)
        {
            return new SqlParameter(parameterName, SqlDbType.Bit) { Value = parameterValue };
        }

        /// <summary>
        /// Matching ignores case through ToLower, but an unknown type is returned exactly as passed
        /// in. Only a base type name comes back, with no length or precision, so callers add those
        /// themselves. Boolean maps to tinyint rather than bit, date and time both map to datetime,
        /// and duration maps to bigint.
        /// </summary>
        public string MapToSQLDataType(string bcFieldType)
        {
            switch (bcFieldType.ToLower())
            {
                case "integer": return "int";
                case "biginteger": return "bigint";
                case "code": return "nvarchar";
                case "date": return "datetime";
                case "datetime": return "datetime";
                case "time": return "datetime";
                case "text": return "nvarchar";
                case "dateformula": return "nvarchar";
                case "decimal": return "decimal";
                case "boolean": return "tinyint";
                case "enum": return "nvarchar";
                case "option": return "nvarchar";
                case "guid": return "uniqueidentifier";
                case "blob": return "varchar";
                case "tablefilter": return "nvarchar";
                case "duration": return "bigint";
                case "media": return "uniqueidentifier";
                case "mediaset": return "uniqueidentifier";
                case "recordid": return "nvarchar";
                default: return bcFieldType;
            }
        }
    }
}
