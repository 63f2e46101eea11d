/*
 * Error body shapes that BuildErrorMessage accepts: a nested error object with code and message,
 * or a top-level message.
 */
using System;

namespace BC.Response
{
    public class BC2SQLErrorJsonResponse
    {
        public Error error { get; set; }

        public string message { get; set; }

        /// <summary>
        /// The nested error takes precedence and gives code, a newline, then message. Otherwise the
        /// result is message, or an empty string.
        /// </summary>
        public string GetErrorMessage()
        {
            if (error != null)
                return error.code + Environment.NewLine + error.message;

            return message ?? string.Empty;
        }
    }

    public class Error
    {
        public string code { get; set; }
        public string message { get; set; }
    }
}
