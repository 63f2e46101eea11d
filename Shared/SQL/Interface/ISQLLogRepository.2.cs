namespace Shared.SQL.Interface;

using Shared.Model;

/// <summary>
/// This interface is to be users in the Functions App and the Service Tier
/// </summary>
public interface ISQLLogRepository
{
   Task CreateLogEntry(string type, string message, string innerMessage, string stackTrace);
   /// <summary>
   /// Returns the most recent error entry.
   /// </summary>
   Task<LogEntry> GetLatestErrorLogEntry();

   /// <summary>
   /// Error entries newer than <paramref name="since"/> that are not excluded from
   /// notification emails.
   /// </summary>
   Task<List<LogEntry>> GetUnexcludedErrorLogEntriesSince(DateTime since, int maxRows);
}
