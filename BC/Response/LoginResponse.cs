/*
 * Two token endpoint response shapes: LoginError for a failed request, with error codes and trace
 * ids, and LoginValid for a success, with the access token and its lifetime in seconds.
 */
namespace BC.Response
{
    public class LoginError
    {
        public string error { get; set; }
        public string error_description { get; set; }
        public int[] error_codes { get; set; }
        public string timestamp { get; set; }
        public string trace_id { get; set; }
        public string correlation_id { get; set; }
        public string error_uri { get; set; }
    }

    public class LoginValid
    {
        public string token_type { get; set; }
        public int expires_in { get; set; }
        public int ext_expires_in { get; set; }
        public string access_token { get; set; }
    }
}
