/*
 * Helpers that turn names and type names into forms PostgreSQL accepts, and that convert times to
 * Unix milliseconds. Each method works only on its arguments and keeps no state.
 */
using Microsoft.Extensions.Configuration;
using PostgreSQL.Interface;
using Shared.SQL.Interface;
using System;
using System.Linq;
using System.Text;

namespace PostgreSQL
{
    public class PostgreSQLUtilities : IPostgreSQLUtilities, ISQLUtilities
    {
        private readonly IConfiguration _configuration;
        private readonly string _connString;

        public PostgreSQLUtilities(IConfiguration configuration)
        {
            _configuration = configuration;
            _connString = _configuration.GetConnectionString("PostgreSql");
        }

        /// <summary>
        /// The DateTimeOffset constructor takes its offset from the value's Kind: Utc gives zero,
        /// while Local and Unspecified use the machine's local zone. For example, a Utc value one
        /// day after the epoch yields 86400000.
        /// </summary>
        public long ConvertToUnixEpochMs(DateTime lastModified)
        {
            // Convert a DateTime to an Int64 that contains the number
            // of milliseconds since 1-Jan-1970.
            return new DateTimeOffset(lastModified).ToUnixTimeMilliseconds();
        }

        public string HandleInvalidCharIdentifiers(string objectName)
        {
            // Null, empty or whitespace-only names give an empty string, which also keeps
            // objectName[0] below from being read on an empty string.
            if (string.IsNullOrWhiteSpace(objectName))
                return string.Empty;

            // PostgreSQL identifiers can contain letters, digits, and underscores.
            // They cannot start with a digit (must start with a letter or underscore).
            string invalidChars = " .\\/'%]#~^&*()+-!@=<>?,:;\"{}|";
            foreach (char c in invalidChars)
            {
                // Each listed character becomes an underscore; e.g. "Sales Line.No" becomes
                // "Sales_Line_No". Characters not in the list, such as non-ASCII letters, are
                // kept.
                objectName = objectName.Replace(c.ToString(), "_");
            }

            // Ensure the identifier starts with a letter or underscore (not a digit)
            if (!char.IsLetter(objectName[0]) && objectName[0] != '_')
            {
                // A leading digit gets an underscore prefix; e.g. "2Items" becomes "_2Items".
                objectName = "_" + objectName;
            }

            // Remove duplicate underscores
            while (objectName.Contains("__"))
            {
                // Repeated until no pair remains, since one Replace pass turns "___" into "__".
                objectName = objectName.Replace("__", "_");
            }

            // Convert to lowercase for consistency
            objectName = objectName.ToLowerInvariant();

            // PostgreSQL identifier max length is 63 characters
            if (objectName.Length > 63)
            {
                // Truncation runs last, so the 63-character limit applies to the final lowercased,
                // deduplicated name.
                objectName = objectName.Substring(0, 63);
            }

            return objectName;
        }

        public string HandleInvalidSqlVariableIdentifiers(string variableName)
        {
            // Every character that is not a letter or digit, underscore included, maps to '_',
            // with no case change, prefix, deduplication or length limit; e.g. "Qty-2 (base)"
            // becomes "Qty_2__base_".
            var sb = new StringBuilder(variableName.Length);
            foreach (char c in variableName)
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(c);
                else
                    sb.Append('_');
            }
            return sb.ToString();
        }

        public string MapToSQLDataType(string bcFieldType)
        {
            // Matching ignores case. Several kinds (code, text, enum, option, dateformula,
            // tablefilter, recordid) share varchar, and duration maps to bigint. Unknown names are
            // returned unchanged, in their original case.
            switch (bcFieldType.ToLower())
            {
                case "integer": return "integer";
                case "biginteger": return "bigint";
                case "code": return "varchar";
                case "date": return "date";
                case "datetime": return "timestamp";
                case "time": return "time";
                case "text": return "varchar";
                case "dateformula": return "varchar";
                case "decimal": return "numeric";
                case "boolean": return "boolean";
                case "enum": return "varchar";
                case "option": return "varchar";
                case "guid": return "uuid";
                case "blob": return "bytea";
                case "tablefilter": return "varchar";
                case "duration": return "bigint";
                case "media": return "uuid";
                case "mediaset": return "uuid";
                case "recordid": return "varchar";
                default:
                    return bcFieldType;
            }
        }
    }
}
