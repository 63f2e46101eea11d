/*
 * Declares writing log entries, reading the latest error, and reading error entries since a
 * checkpoint.
 */
using Shared.Model;

namespace Shared.SQL.Interface;

public interface ISQLLogRepository
{
    /// <summary>
    /// Takes four plain strings: a type, a message, an inner message and a stack trace.
    /// </summary>
    Task CreateLogEntry(string type, string message, string innerMessage, string stackTrace);
    Task<LogEntry> GetLatestErrorLogEntry();
    // Error entries since the given local-time checkpoint, newest first, capped at maxRows; used by the
    // Heartbeat alert to aggregate a flood into one email with a per-signature digest.
    Task<List<LogEntry>> GetUnexcludedErrorLogEntriesSince(DateTime since, int maxRows);
}
