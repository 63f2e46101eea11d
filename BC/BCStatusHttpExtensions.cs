/*
 * Records a failed HTTP response on result objects, combining a short message with the detailed
 * request and response text from BCResponseReader.
 */
using Shared.Model;
using System.Net.Http;

namespace BC
{
    public static class BCStatusHttpExtensions
    {
        public static void SetHttpError(this BCStatus status, HttpResponseMessage response, string body, string messagePrefix = "")
        {
            status.SetError(messagePrefix + BCResponseReader.BuildErrorMessage(response, body), BCResponseReader.DescribeResponse(response, body));
        }

        /// <summary>
        /// For logins the caller's message is used as given, and the body is not parsed for an
        /// error message.
        /// </summary>
        public static void SetHttpError(this LoginResult loginResult, HttpResponseMessage response, string body, string message)
        {
            loginResult.SetError(message, BCResponseReader.DescribeResponse(response, body));
        }
    }
}
