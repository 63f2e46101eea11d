/*
 * Declares the alert call the worker makes after every sync cycle.
 */
using Shared.Model;

namespace WorkerService.Interface
{
    public interface IEmailService
    {
        Task CheckLogAndSendEmail(List<LogEmail> logEmails, string companyName);
    }
}
