namespace WorkerService.Interface
{
    /// <summary>
    /// Forwards an error entry to the remote error-log receiver when BC's setup asks for it.
    /// </summary>
    public interface IRemoteLogService
    {
        Task SendLog(string tenantId, string type, string message, string innerMessage, string stackTrace);
    }
}
