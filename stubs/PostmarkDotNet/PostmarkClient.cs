/*
 * Stand-in for the Postmark mail API client (PostmarkDotNet), which NuGet does not serve on these
 * machines. It carries only the members EmailService calls. Delivery happens on this machine: each
 * message becomes one JSON file in the outbox folder named by POSTMARK_OUTBOX (a folder under the
 * temp directory when unset). A recipient that is not an e-mail address is refused, as the mail
 * API refuses it.
 */
using System.Net.Mail;
using System.Text.Json;

namespace PostmarkDotNet
{
    public class PostmarkClient
    {
        // Postmark's error code for a request whose recipient is not a valid address.
        private const int InvalidEmailRequest = 300;

        private readonly string _serverToken;
        private readonly string _apiBaseUri;

        public PostmarkClient(string serverToken, string apiBaseUri)
        {
            _serverToken = serverToken;
            _apiBaseUri = apiBaseUri;
        }

        public static string OutboxFolder =>
            Environment.GetEnvironmentVariable("POSTMARK_OUTBOX") is { Length: > 0 } folder
                ? folder
                : Path.Combine(Path.GetTempPath(), "postmark-outbox");

        public async Task<PostmarkResponse> SendMessageAsync(TemplatedPostmarkMessage message)
        {
            if (!MailAddress.TryCreate(message.To, out _))
            {
                return new PostmarkResponse
                {
                    Status = PostmarkStatus.UserError,
                    ErrorCode = InvalidEmailRequest,
                    Message = $"Error parsing 'To': Illegal email address '{message.To}'."
                };
            }

            Directory.CreateDirectory(OutboxFolder);
            string messageId = Guid.NewGuid().ToString();
            string json = JsonSerializer.Serialize(new
            {
                from = message.From,
                to = message.To,
                templateId = message.TemplateId,
                trackOpens = message.TrackOpens,
                templateModel = message.TemplateModel,
                messageId
            }, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(Path.Combine(OutboxFolder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{messageId}.json"), json);

            return new PostmarkResponse { Status = PostmarkStatus.Success, ErrorCode = 0, Message = "OK" };
        }
    }

    public class TemplatedPostmarkMessage
    {
        public string? From { get; set; }
        public string? To { get; set; }
        public long TemplateId { get; set; }
        public bool? TrackOpens { get; set; }
        public object? TemplateModel { get; set; }
    }

    public class PostmarkResponse
    {
        public PostmarkStatus Status { get; set; }
        public int ErrorCode { get; set; }
        public string? Message { get; set; }
    }

    public enum PostmarkStatus
    {
        Unknown,
        Success,
        UserError,
        ServerError
    }
}
