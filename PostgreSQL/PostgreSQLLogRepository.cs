/*
 * Writes log rows to the bc2sql.log table and reads error rows back, scoped to one environment
 * code. The constructor reads the connection string and the environment code once from
 * configuration. Each method then opens its own connection for that call, so no connection is
 * shared between calls. CreateLogEntry flattens line breaks and clips each field before inserting.
 * The two readers select rows whose type is exactly "Error" for the same environment code.
 */
using Npgsql;
using NpgsqlTypes;
using Microsoft.Extensions.Configuration;
using Shared.Model;
using Shared.SQL.Interface;

namespace PostgreSQL
{
    public class PostgreSQLLogRepository : ISQLLogRepository
    {
        private readonly IConfiguration _configuration;
        private readonly string _connString;
        private readonly string _environmentCode;
        /// <summary>
        /// Stack traces longer than this many characters keep only their first 32000.
        /// </summary>
        public const int MaxStackTraceLength = 32000;

        public PostgreSQLLogRepository(IConfiguration configuration)
        {
            _configuration = configuration;
            // Construction fails at once when the 'PostgreSql' connection string is absent,
            // instead of at the first query.
            _connString = _configuration.GetConnectionString("PostgreSql") ?? throw new InvalidOperationException("Connection string 'PostgreSql' not found.");
            // Lowercased so that writes and reads compare the same environment_code value; e.g.
            // "PROD" becomes "prod". A missing setting falls back to "public".
            _environmentCode = (_configuration["EnvironmentCode"] ?? "public").ToLowerInvariant();
        }

        private string ReplaceLineBreaksWithSpace(string input)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(input)) return input;
            // "\r\n" is replaced first so a Windows line break becomes one space, not two; leading
            // and trailing whitespace is trimmed after all replacements.
            return input.Replace("\r\n", " ")
                        .Replace("\n", " ")
                        .Replace("\r", " ")
                        .Trim();
        }

        public async Task CreateLogEntry(string type, string message, string innerMessage, string stackTrace)
        {
            //Handling line breaks
            message = ReplaceLineBreaksWithSpace(message);
            // Only message and inner message are flattened; the stack trace keeps its line breaks.
            innerMessage = ReplaceLineBreaksWithSpace(innerMessage);

            //Handling length limits
            if (type?.Length > 10)
            {
                // Clipping runs after flattening, so the limits count the flattened text. Type
                // keeps 10 characters, and message and inner message keep 1000 each; e.g. a
                // 1500-character message keeps its first 1000. Null fields skip these checks
                // because null?.Length > n is false.
                type = type.Substring(0, 10);
            }
            if (message?.Length > 1000)
            {
                message = message.Substring(0, 1000);
            }
            if (innerMessage?.Length > 1000)
            {
                innerMessage = innerMessage.Substring(0, 1000);
            }
            if (stackTrace?.Length > MaxStackTraceLength)
            {
                stackTrace = stackTrace.Substring(0, MaxStackTraceLength);
            }

            // A fresh connection for each call, disposed asynchronously when the method returns.
            await using var connection = new NpgsqlConnection(_connString);
            await connection.OpenAsync();

            await using var cmd = new NpgsqlCommand(@"
            INSERT INTO bc2sql.log (environment_code, type, message, inner_message, stack_trace, created_datetime)
            VALUES (@EnvironmentCode, @Type, @Message, @InnerMessage, @StackTrace, @CreatedDateTime);", connection);

            cmd.Parameters.Add("@EnvironmentCode", NpgsqlDbType.Varchar).Value = _environmentCode;
            // Null values are sent as DBNull so the column receives SQL NULL.
            cmd.Parameters.Add("@Type", NpgsqlDbType.Varchar).Value = (object)type ?? DBNull.Value;
            cmd.Parameters.Add("@Message", NpgsqlDbType.Varchar).Value = (object)message ?? DBNull.Value;
            cmd.Parameters.Add("@InnerMessage", NpgsqlDbType.Varchar).Value = (object)innerMessage ?? DBNull.Value;
            cmd.Parameters.Add("@StackTrace", NpgsqlDbType.Text).Value = (object)stackTrace ?? DBNull.Value;
            // Uses the server's local clock, stored as a timestamp without time zone.
            cmd.Parameters.Add("@CreatedDateTime", NpgsqlDbType.Timestamp).Value = DateTime.Now;

            await cmd.ExecuteNonQueryAsync();
        }


        public async Task<LogEntry> GetLatestErrorLogEntry()
        {
            // If no Error row exists for this environment, this default LogEntry with unset fields
            // is returned, not null.
            var logEntry = new LogEntry();
            await using var connection = new NpgsqlConnection(_connString);
            await connection.OpenAsync();

            await using var command = new NpgsqlCommand(@"
            SELECT id, type, message, created_datetime
            FROM bc2sql.log
            WHERE type = @type AND environment_code = @environment_code
            ORDER BY created_datetime DESC
            LIMIT 1;", connection);
            command.Parameters.Add("@type", NpgsqlDbType.Varchar).Value = "Error";
            command.Parameters.Add("@environment_code", NpgsqlDbType.Varchar).Value = _environmentCode;

            // SingleRow matches the LIMIT 1 in the query, since at most one row is read.
            await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow);
            if (await reader.ReadAsync())
            {
                logEntry.Id = reader.GetInt32(reader.GetOrdinal("id"));
                logEntry.Type = reader.GetString(reader.GetOrdinal("type"));
                logEntry.Message = reader.GetString(reader.GetOrdinal("message"));
                logEntry.CreatedDateTime = reader.GetDateTime(reader.GetOrdinal("created_datetime"));
            }
            return logEntry;
        }

        public async Task<List<LogEntry>> GetUnexcludedErrorLogEntriesSince(DateTime since, int maxRows)
        {
            var logEntries = new List<LogEntry>();
            await using var connection = new NpgsqlConnection(_connString);
            await connection.OpenAsync();

            // Case-insensitive substring match against the exclusion table.
            await using var command = new NpgsqlCommand(@"
            SELECT id, type, message, created_datetime
            FROM bc2sql.log l
            WHERE l.type = 'Error'
              AND l.environment_code = @environment_code
              AND l.created_datetime > @since
              AND NOT EXISTS (
                  SELECT 1 FROM bc2sql.log_email_exclusion x
                  WHERE x.environment_code = @environment_code
                    AND position(lower(x.exclusion_text) in lower(l.message)) > 0)
            ORDER BY l.created_datetime DESC
            LIMIT @max_rows;", connection);
            // The same environment value filters both the log rows and the exclusion rows; e.g.
            // the exclusion text 'timeout' hides the message 'Request TIMEOUT after 30s'.
            command.Parameters.Add("@environment_code", NpgsqlDbType.Varchar).Value = _environmentCode;
            // SpecifyKind keeps the clock value and marks it Unspecified, so it is compared
            // against the timestamp column without time-zone conversion. The comparison is strict,
            // so a row at exactly since is left out.
            command.Parameters.Add("@since", NpgsqlDbType.Timestamp).Value = DateTime.SpecifyKind(since, DateTimeKind.Unspecified);
            // Rows come newest first, so the cap keeps the most recent matches.
            command.Parameters.Add("@max_rows", NpgsqlDbType.Integer).Value = maxRows;

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                logEntries.Add(new LogEntry
                {
                    Id = reader.GetInt32(reader.GetOrdinal("id")),
                    Type = reader.GetString(reader.GetOrdinal("type")),
                    Message = reader.GetString(reader.GetOrdinal("message")),
                    CreatedDateTime = reader.GetDateTime(reader.GetOrdinal("created_datetime"))
                });
            }
            // Returns an empty list when no rows match.
            return logEntries;
        }
    }
}
