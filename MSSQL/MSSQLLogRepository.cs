/*
 * Writes and reads rows of the [BC2SQL].[Log] table, scoped to the environment code read from
 * configuration. Before a row is inserted, Normalize trims each text field to its column width and
 * turns line breaks in the messages into spaces. The read methods return Error entries only:
 * either the single newest one, or a capped list of recent ones whose message matches no exclusion
 * text for the same environment. Every public method opens its own connection and disposes it
 * before returning.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using MSSQL.Interface;
using Shared.Model;
using Shared.SQL.Interface;
using System.Collections.Generic;
using System.Data;

namespace MSSQL
{
    public class MSSQLLogRepository : ISQLLogRepository
    {
        private readonly IConfiguration _configuration;
        private readonly IMSSQLUtilities _sqlUtilities;
        /// <summary>
        /// Both values are read once in the constructor, so a configuration change made later is
        /// not seen by an existing instance.
        /// </summary>
        private readonly string _connString;
        private readonly string _environmentCode;

        /// <summary>
        /// Maximum length of a stored stack trace. The StackTrace column is nvarchar(max),
        /// but the value is capped anyway.
        /// </summary>
        public const int MaxStackTraceLength = 32000;

        public MSSQLLogRepository(IConfiguration configuration, IMSSQLUtilities sqlUtilities)
        {
            _configuration = configuration;
            _sqlUtilities = sqlUtilities;
            _connString = _configuration.GetConnectionString("MicrosoftSql");
            _environmentCode = _configuration["EnvironmentCode"];
        }

        /// <summary>
        /// Each call returns a new, unopened connection, and the caller owns its disposal through
        /// its using declaration.
        /// </summary>
        private SqlConnection CreateConnection()
        {
            return new SqlConnection(_connString);
        }

        /// <summary>
        /// Replaces CRLF / CR / LF with a single space so a logged message always fits on one line.
        /// </summary>
        private static string ReplaceLineBreaksWithSpace(string input)
        {
            // Null and empty both come back as an empty string, so the NOT NULL Message and
            // InnerMessage columns never receive null.
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            // CRLF must be replaced before the lone LF and CR, otherwise "a\r\nb" would give two
            // spaces ("a  b") instead of one ("a b").
            return input
                .Replace("\r\n", " ")
                .Replace("\n", " ")
                .Replace("\r", " ")
                .Trim();
        }

        private static string Truncate(string value, int maxLength)
        {
            if (value == null)
            {
                value = string.Empty;
            }

            if (value.Length <= maxLength)
            {
                return value;
            }

            // The cut is by UTF-16 code units: a 1005-character message keeps its first 1000
            // characters.
            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// Normalizes a log entry's fields before insert:
        /// - Message and InnerMessage have their line breaks replaced and are truncated to <c>nvarchar(1000)</c>.
        /// - StackTrace is truncated to <see cref="MaxStackTraceLength"/> and keeps its line breaks.
        /// - Type is truncated to its nvarchar(10) column width.
        /// </summary>
        public static (string Type, string Message, string InnerMessage, string StackTrace)
            Normalize(string type, string message, string innerMessage, string stackTrace)
        {
            // A null argument comes back as an empty string; a type of "Information" (11
            // characters) is stored as "Informatio".
            return (
                Truncate(type, 10),
                Truncate(ReplaceLineBreaksWithSpace(message), 1000),
                Truncate(ReplaceLineBreaksWithSpace(innerMessage), 1000),
                Truncate(stackTrace, MaxStackTraceLength)
            );
        }

        /// <summary>
        /// Arguments are normalized first, so callers may pass null, multi-line or over-long text
        /// without the insert failing on column width.
        /// </summary>
        public async Task CreateLogEntry(string type, string message, string innerMessage = "", string stackTrace = "")
        {
            (type, message, innerMessage, stackTrace) = Normalize(type, message, innerMessage, stackTrace);

            using var connection = CreateConnection();
            using var command = new SqlCommand(@"
                    INSERT INTO [BC2SQL].[Log]
                    ([EnvironmentCode],[Type],[Message],[InnerMessage],[StackTrace],[CreatedDateTime])
                    VALUES(@EnvironmentCode,@Type,@Message,@InnerMessage,@StackTrace,@CreatedDateTime)", connection);

            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("EnvironmentCode", _environmentCode));
            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("Type", type));
            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("Message", message));
            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("InnerMessage", innerMessage));
            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("StackTrace", stackTrace));
            // The timestamp is the local clock time of this process, and
            // GetUnexcludedErrorLogEntriesSince compares its since argument against this value.
            command.Parameters.Add(_sqlUtilities.CreateSqlParameterDateTime("CreatedDateTime", DateTime.Now));

            connection.Open();
            await command.ExecuteNonQueryAsync();
        }

        public async Task<LogEntry> GetLatestErrorLogEntry()
        {
            // With no matching row the loop never runs, and the caller gets this default-valued
            // entry instead of null.
            LogEntry logEntry = new LogEntry();

            using var connection = CreateConnection();
            // TOP 1 with a descending CreatedDateTime order yields the newest Error row for this
            // environment, so the loop below runs at most once.
            using var command = new SqlCommand("Select top 1 * from [BC2SQL].[Log] where [Type] = 'Error' AND [EnvironmentCode] = @EnvironmentCode Order by [CreatedDateTime] desc", connection);

            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("EnvironmentCode", _environmentCode));

            connection.Open();
            using (SqlDataReader dataReader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow))
            {
                while (dataReader.Read())
                {
                    // InnerMessage and StackTrace are not copied, so they keep their defaults on
                    // the returned entry.
                    logEntry.Id = dataReader.GetInt32(dataReader.GetOrdinal("Id"));
                    logEntry.Type = dataReader.GetString(dataReader.GetOrdinal("Type"));
                    logEntry.Message = dataReader.GetString(dataReader.GetOrdinal("Message"));
                    logEntry.CreatedDateTime = dataReader.GetDateTime(dataReader.GetOrdinal("CreatedDateTime"));
                }
            }
            connection.Close();
            return logEntry;
        }

        /// <summary>
        /// Gets recent [Type]='Error' log entries of this environment whose message contains
        /// none of the texts in [LogEmailExclusion] (CHARINDEX, i.e. contains semantics).
        /// </summary>
        public async Task<List<LogEntry>> GetUnexcludedErrorLogEntriesSince(DateTime since, int maxRows)
        {
            List<LogEntry> logEntries = new List<LogEntry>();

            using var connection = CreateConnection();
            // TOP (@MaxRows) keeps only the newest rows after filtering. Since is strict, so a row
            // stamped exactly at since is left out. CHARINDEX > 0 means the exclusion text occurs
            // anywhere in the message: "timeout" excludes "Request timeout after 30s".
            using var command = new SqlCommand(@"
                    SELECT TOP (@MaxRows) [Id],[Type],[Message],[CreatedDateTime]
                    FROM [BC2SQL].[Log] L
                    WHERE L.[Type] = 'Error'
                      AND L.[EnvironmentCode] = @EnvironmentCode
                      AND L.[CreatedDateTime] > @Since
                      AND NOT EXISTS (
                          SELECT 1 FROM [BC2SQL].[LogEmailExclusion] X
                          WHERE X.[EnvironmentCode] = @EnvironmentCode
                            AND CHARINDEX(X.[ExclusionText], L.[Message]) > 0)
                    ORDER BY L.[CreatedDateTime] DESC", connection);

            command.Parameters.Add(_sqlUtilities.CreateSqlParameterInteger("MaxRows", maxRows));
            command.Parameters.Add(_sqlUtilities.CreateSqlParameterNVarChar("EnvironmentCode", _environmentCode));
            command.Parameters.Add(_sqlUtilities.CreateSqlParameterDateTime("Since", since));

            connection.Open();
            using SqlDataReader dataReader = await command.ExecuteReaderAsync(CommandBehavior.CloseConnection);
            while (dataReader.Read())
            {
                logEntries.Add(new LogEntry()
                {
                    Id = dataReader.GetInt32(dataReader.GetOrdinal("Id")),
                    Type = dataReader.GetString(dataReader.GetOrdinal("Type")),
                    Message = dataReader.GetString(dataReader.GetOrdinal("Message")),
                    CreatedDateTime = dataReader.GetDateTime(dataReader.GetOrdinal("CreatedDateTime"))
                });
            }
            return logEntries;
        }
    }
}
