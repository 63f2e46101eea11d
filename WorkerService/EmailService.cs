/*
 * For each recipient in a list of log-email settings, sends an error alert listing recent
 * unexcluded error log entries. It also sends, at most once per calendar day and only from a set
 * local hour, a digest that groups the last 24 hours of errors by message. CheckLogAndSendEmail
 * drives both steps per recipient with one shared timestamp. SendErrorAlert and SendDailyDigest
 * query the log repository, build an anonymous template model and pass it to SendTemplatedEmail,
 * which sends through a Postmark client. A successful send stamps LastCheck or LastDigest both on
 * the passed LogEmail object and in the config repository, and those stamps gate later runs.
 */
using Shared.Model;
using Shared.SQL.Interface;
using WorkerService.Interface;

namespace WorkerService
{
    /// <summary>
    /// Sends error-alert and daily-digest emails for BC2SQL via Postmark templates.
    /// </summary>
    public class EmailService : IEmailService
    {
        private const string PostmarkServerToken = "POSTMARK_SERVER_TOKEN";
        private const string FromAddress = "noreply@notifications.example";
        private const long ErrorAlertTemplateId = 45568713;
        private const long DailyDigestTemplateId = 45568712;
        /// <summary>
        /// Compared with the hour of DateTime.Now, so digests wait until 07:00 in the machine's
        /// local time.
        /// </summary>
        private const int DigestHourLocal = 7;
        /// <summary>
        /// MaxErrorsPerAlert caps only the rows listed in the alert body. The two query limits cap
        /// how many entries are fetched, so an alert's error_count never exceeds 200 even when more
        /// errors exist.
        /// </summary>
        private const int MaxErrorsPerAlert = 25;
        private const int MaxErrorsPerAlertQuery = 200;
        private const int MaxErrorsPerDigestQuery = 500;

        private readonly PostmarkDotNet.PostmarkClient _postmarkClient;
        private readonly ISQLLogRepository _logRepository;
        private readonly ISQLConfigRepository _configRepository;
        private readonly string _environmentCode;

        public EmailService(ISQLLogRepository logRepository, ISQLConfigRepository configRepository, IConfiguration configuration)
        {
            _postmarkClient = new PostmarkDotNet.PostmarkClient(PostmarkServerToken, "https://api.postmarkapp.com");
            _logRepository = logRepository;
            _configRepository = configRepository;
            // A missing EnvironmentCode setting becomes an empty string, which is also the
            // display-name fallback.
            _environmentCode = configuration["EnvironmentCode"] ?? "";
        }

        public async Task CheckLogAndSendEmail(List<LogEmail> logEmails, string companyName)
        {
            // An empty or null companyName falls back to the environment code for the template's
            // company_name.
            string displayName = string.IsNullOrEmpty(companyName) ? _environmentCode : companyName;
            try
            {
                // One timestamp is taken for the whole run, so the throttle checks and the stored
                // LastCheck and LastDigest stamps all agree for every recipient in this call.
                DateTime now = DateTime.Now;

                foreach (var logEmail in logEmails)
                {
                    // A per-recipient try keeps one failing recipient from stopping the others.
                    // The alert runs before the digest, so an exception in the alert skips that
                    // recipient's digest for this run.
                    try
                    {
                        await SendErrorAlert(logEmail, displayName, now);
                        await SendDailyDigest(logEmail, displayName, now);
                    }
                    catch (Exception ex)
                    {
                        await _logRepository.CreateLogEntry("Warning", $"EmailService: notification for {logEmail.Email} failed: {ex.Message}", ex.InnerException?.Message ?? "", ex.StackTrace ?? "");
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers failures outside the per-recipient block, such as
                // enumerating a null list.
                await _logRepository.CreateLogEntry("Warning", $"EmailService: {ex.Message}", ex.InnerException?.Message ?? "", ex.StackTrace ?? "");
            }
        }

        private async Task SendErrorAlert(LogEmail logEmail, string displayName, DateTime now)
        {
            // Throttles alerts. For example, with LastCheck 10:00 and NotifyInterval 60, a run at
            // 10:45 returns early and a run at 11:00 proceeds.
            if (logEmail.LastCheck.HasValue)
            {
                if (now < logEmail.LastCheck.Value.AddMinutes(logEmail.NotifyInterval))
                {
                    return;
                }
            }

            // With no earlier check, the first alert looks back 24 hours.
            DateTime since = logEmail.LastCheck ?? now.AddHours(-24);

            List<LogEntry> logEntries = await _logRepository.GetUnexcludedErrorLogEntriesSince(since, MaxErrorsPerAlertQuery);

            // With no errors, no mail is sent and LastCheck is not advanced, so the next window
            // still starts from the old LastCheck.
            if (logEntries.Count == 0)
            {
                return;
            }

            // Example: with 30 entries fetched, the first 25 are listed, has_more is true and
            // more_count is 5. With 10 entries, has_more is false and more_count is clamped to 0.
            var templateModel = new
            {
                company_name = displayName,
                environment = _environmentCode,
                error_count = logEntries.Count,
                since = since.ToString("yyyy-MM-dd HH:mm"),
                notify_interval = logEmail.NotifyInterval,
                errors = logEntries.Take(MaxErrorsPerAlert).Select(e => new { time = e.CreatedDateTime.ToString("yyyy-MM-dd HH:mm"), message = e.Message }).ToList(),
                has_more = logEntries.Count > MaxErrorsPerAlert,
                more_count = Math.Max(0, logEntries.Count - MaxErrorsPerAlert)
            };

            bool sent = await SendTemplatedEmail(ErrorAlertTemplateId, templateModel, logEmail.Email);

            // LastCheck moves only after a successful send, so a failed send is retried over the
            // same window on the next run.
            if (sent)
            {
                logEmail.LastCheck = now;
                await _configRepository.UpdateBC2SQLLogEmailLastCheck(logEmail.Email, now);
            }
        }

        private async Task SendDailyDigest(LogEmail logEmail, string displayName, DateTime now)
        {
            if (now.Hour < DigestHourLocal)
            {
                return;
            }

            // Skips when a digest is already stamped for today or a later date, which limits
            // digests to one per calendar day.
            if (logEmail.LastDigest.HasValue && logEmail.LastDigest.Value.Date >= now.Date)
            {
                return;
            }

            List<LogEntry> logEntries = await _logRepository.GetUnexcludedErrorLogEntriesSince(now.AddHours(-24), MaxErrorsPerDigestQuery);

            // A quiet day is still stamped, so the log is not queried again on every run for the
            // rest of that day.
            if (logEntries.Count == 0)
            {
                logEmail.LastDigest = now;
                await _configRepository.UpdateBC2SQLLogEmailLastDigest(logEmail.Email, now);

                return;
            }

            // Groups by exact message text and orders by occurrence count, highest first. For
            // example, three "Timeout" entries at 08:00, 09:00 and 12:00 become one group with
            // count 3, first 08:00 and last 12:00.
            var groups = logEntries
                .GroupBy(e => e.Message)
                .Select(g => new { Message = g.Key, Count = g.Count(), First = g.Min(e => e.CreatedDateTime), Last = g.Max(e => e.CreatedDateTime) })
                .OrderByDescending(g => g.Count)
                .ToList();

            var templateModel = new
            {
                company_name = displayName,
                environment = _environmentCode,
                date = now.ToString("yyyy-MM-dd"),
                error_count = logEntries.Count,
                group_count = groups.Count,
                from = now.AddHours(-24).ToString("yyyy-MM-dd HH:mm"),
                to = now.ToString("yyyy-MM-dd HH:mm"),
                groups = groups.Select(g => new { count = g.Count, message = g.Message, first = g.First.ToString("HH:mm"), last = g.Last.ToString("HH:mm") }).ToList()
            };

            bool sent = await SendTemplatedEmail(DailyDigestTemplateId, templateModel, logEmail.Email);

            if (sent)
            {
                logEmail.LastDigest = now;
                await _configRepository.UpdateBC2SQLLogEmailLastDigest(logEmail.Email, now);
            }
        }

        private async Task<bool> SendTemplatedEmail(long templateId, object templateModel, string recipient)
        {
            // A blank recipient returns false without logging, so the caller leaves its stamps
            // unchanged.
            if (string.IsNullOrWhiteSpace(recipient))
            {
                return false;
            }

            string to = recipient.Trim();

            try
            {
                var message = new PostmarkDotNet.TemplatedPostmarkMessage()
                {
                    From = FromAddress,
                    To = to,
                    TemplateId = templateId,
                    TrackOpens = true,
                    TemplateModel = templateModel
                };

                PostmarkDotNet.PostmarkResponse sendResult = await _postmarkClient.SendMessageAsync(message);

                // A non-success status is logged with Postmark's error code and message, and the
                // method returns false so no stamp is written.
                if (sendResult.Status != PostmarkDotNet.PostmarkStatus.Success)
                {
                    await _logRepository.CreateLogEntry("Warning", $"EmailService: Postmark send (template {templateId}) to {to} failed: {sendResult.ErrorCode} {sendResult.Message}", "", "");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                await _logRepository.CreateLogEntry("Warning", $"EmailService: Postmark send (template {templateId}) to {to} failed: {ex.Message}", ex.InnerException?.Message ?? "", ex.StackTrace ?? "");
                return false;
            }
        }
    }
}
