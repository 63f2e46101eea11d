/*
 * Parses bc2sql response bodies with Newtonsoft.Json and builds error text for failed HTTP calls.
 * Reading is layered. Deserialize maps a blank body to null, ReadRequired turns null into
 * InvalidDataException, and ReadJsonResponse reads an envelope and then parses its first entry's
 * JsonResponse string as a second JSON document. For errors, BuildErrorMessage prefers Business
 * Central's own error JSON and otherwise falls back to a status line with a short body excerpt.
 * DescribeResponse gives the longer detail text.
 */
using BC.Response;
using Newtonsoft.Json;
using Shared.Model;
using System;
using System.IO;
using System.Net;
using System.Net.Http;

namespace BC
{
    public static class BCResponseReader
    {
        /// <summary>
        /// Body excerpt length for the short error message.
        /// </summary>
        private const int MaxBodyLengthInMessage = 300;
        /// <summary>
        /// Body excerpt length for the detail text from DescribeResponse.
        /// </summary>
        private const int MaxBodyLengthInDetail = 8000;

        /// <summary>
        /// A blank body gives null without calling Newtonsoft. The literal body null also gives
        /// null, and malformed JSON throws JsonException.
        /// </summary>
        public static T Deserialize<T>(string body) where T : class
        {
            if (string.IsNullOrWhiteSpace(body))
                return null;

            return JsonConvert.DeserializeObject<T>(body);
        }

        public static T ReadRequired<T>(string body, string endpointName) where T : class
        {
            var result = Deserialize<T>(body);
            if (result == null)
                throw EmptyResponse(endpointName, "an empty response body");

            return result;
        }

        /// <summary>
        /// The JSON key jsonResponse binds to the JsonResponse property because Newtonsoft matches
        /// names without regard to case. Any value entries after the first are ignored.
        /// </summary>
        public static TInner ReadJsonResponse<TEnvelope, TInner>(string body, string endpointName)
            where TEnvelope : class, IJsonResponseEnvelope
            where TInner : class
        {
            var envelope = ReadRequired<TEnvelope>(body, endpointName);

            var values = envelope.Values;
            if (values == null || values.Count == 0)
                throw EmptyResponse(endpointName, "a response without a value entry");

            return ReadJsonString<TInner>(values[0].JsonResponse, endpointName);
        }

        public static TInner ReadJsonString<TInner>(string jsonResponse, string endpointName) where TInner : class
        {
            var result = Deserialize<TInner>(jsonResponse);
            if (result == null)
                throw EmptyResponse(endpointName, "an empty jsonResponse field");

            return result;
        }

        /// <summary>
        /// Bodies that are not JSON are caught and ignored. When there is no usable error text, the
        /// result is the status line; for example, a 404 with body Not found and reason Not Found
        /// gives "HTTP 404 Not Found: Not found".
        /// </summary>
        public static string BuildErrorMessage(HttpResponseMessage response, string body)
        {
            BC2SQLErrorJsonResponse error = null;
            try
            {
                error = Deserialize<BC2SQLErrorJsonResponse>(body);
            }
            catch (JsonException)
            {
                // Business Central did not return JSON - fall back to a description of the HTTP response
            }

            // An error object with blank code and message yields only a newline, which counts as
            // whitespace, so that case also takes the fallback.
            var errorMessage = error?.GetErrorMessage() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(errorMessage)) return errorMessage;

            return DescribeHttpFailure(response, body);
        }

        public static string DescribeHttpFailure(HttpResponseMessage response, string body)
            => DescribeHttpFailure(response.StatusCode, response.ReasonPhrase, body);

        public static string DescribeHttpFailure(HttpStatusCode statusCode, string reasonPhrase, string body)
            => $"HTTP {(int)statusCode} {StatusText(statusCode, reasonPhrase)}: {Truncate(body, MaxBodyLengthInMessage)}";

        /// <summary>
        /// The request line is added only when the response still references its request. The body
        /// excerpt here allows up to 8000 characters instead of 300.
        /// </summary>
        public static string DescribeResponse(HttpResponseMessage response, string body)
        {
            var requestText = response.RequestMessage == null
                ? string.Empty
                : $"{response.RequestMessage.Method} {response.RequestMessage.RequestUri}{Environment.NewLine}";

            return $"{requestText}HTTP {(int)response.StatusCode} {StatusText(response.StatusCode, response.ReasonPhrase)}{Environment.NewLine}{Truncate(body, MaxBodyLengthInDetail)}";
        }

        /// <summary>
        /// When the server sent no reason phrase, the enum name is used, such as NotFound. A code
        /// with no enum name prints as its number, for example 499.
        /// </summary>
        private static string StatusText(HttpStatusCode statusCode, string reasonPhrase)
        {
            if (!string.IsNullOrWhiteSpace(reasonPhrase))
                return reasonPhrase;

            return statusCode.ToString();
        }

        /// <summary>
        /// Trims before cutting. A 350-character body with limit 300 becomes its first 300
        /// characters followed by "...", and a blank body becomes "&lt;empty body&gt;".
        /// </summary>
        private static string Truncate(string body, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(body))
                return "<empty body>";

            var trimmed = body.Trim();
            return trimmed.Length <= maxLength ? trimmed : trimmed.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Builds the message text "Business Central returned &lt;what&gt; for &lt;endpoint&gt;"
        /// that the read helpers throw.
        /// </summary>
        private static InvalidDataException EmptyResponse(string endpointName, string what)
            => new("Business Central returned " + what + " for " + endpointName);
    }
}
