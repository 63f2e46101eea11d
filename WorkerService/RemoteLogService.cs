using System.Net.Http.Json;
using WorkerService.Interface;

namespace WorkerService
{
    /// <summary>
    /// Posts an error entry as JSON to the remote error-log receiver named by the setting
    /// "RemoteLogUrl". HeartBeatService calls it after writing the local log entry.
    /// </summary>
    public class RemoteLogService : IRemoteLogService
    {
        private readonly HttpClient _httpClient;
        private readonly string _remoteLogUrl;

        public RemoteLogService(HttpClient httpClient, IConfiguration configuration)
        {
            _httpClient = httpClient;
            _remoteLogUrl = configuration["RemoteLogUrl"] ?? "";
        }

        public async Task SendLog(string tenantId, string type, string message, string innerMessage, string stackTrace)
        {
            try
            {
                using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(_remoteLogUrl, new { tenantId, type, message, innerMessage, stackTrace });
            }
            catch (Exception)
            {
                // The remote copy is best effort: a failed post must not break the local logging
                // that called it, and the entry is already in the local log.
            }
        }
    }
}
