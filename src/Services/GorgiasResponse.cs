/*
 * Holds the outcome of one HTTP call: its request, status, raw and typed bodies, error texts and
 * flags for specific failure kinds. FormatDetails turns these into a readable multi-line report,
 * with blocks present only when their strings are non-empty. Both request and response bodies go
 * through FormatJson, which pretty-prints JSON where it can.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace MelveVo.Plugin.Misc.Gorgias.Services
{
    public class GorgiasResponse<TResult>
    {
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public string Method { get; set; }
        public string Url { get; set; }
        public string RequestBody { get; set; }
        public string Body { get; set; }
        public TResult Data { get; set; }
        public string Error { get; set; }
        public string ParseError { get; set; }

        public bool IsValidationError { get; set; }
        public bool IsAuthorizationError { get; set; }
        public bool IsNotFound { get; set; }
        public bool IsConflict { get; set; }
        public bool IsMerged { get; set; }
        public string Location { get; set; }
        public bool IsTimeout { get; set; }
        public bool IsRateLimited { get; set; }
        public DateTime? RetryAtUtc { get; set; }
        public string CallLimit { get; set; }
        /// <summary>
        /// True only for statuses 400 to 499: 404 gives true, 500 gives false.
        /// </summary>
        public bool IsClientError => StatusCode >= 400 && StatusCode < 500;
        /// <summary>
        /// Timeouts, not-found and other client errors do not count here; only the authorization
        /// and rate-limit flags do.
        /// </summary>
        public bool IsConnectionProblem =>
            IsAuthorizationError ||
            IsRateLimited;

        public int DurationMs { get; set; }

        public string FormatDetails()
        {
            StringBuilder details = new StringBuilder();
            details.AppendLine($"{Method} {Url}");

            if (!string.IsNullOrEmpty(RequestBody))
                details.AppendLine("REQUEST BODY").AppendLine(FormatJson(RequestBody))
                    ;
            details.AppendLine();
            // With no CallLimit the line reads like "HTTP 200, 120ms".
            details.AppendLine($"HTTP {StatusCode}, {DurationMs}ms" +
                (string.IsNullOrEmpty(CallLimit) ? string.Empty : $", {CallLimit}"));

            if (!string.IsNullOrEmpty(Body))
                details.AppendLine(FormatJson(Body));

            if (!string.IsNullOrEmpty(Error))
            {
                details.AppendLine();
                details.AppendLine($"Error: {Error}");
            }

            if (!string.IsNullOrEmpty(ParseError))
                details.AppendLine(ParseError);

            // TrimEnd drops the newline left by the last AppendLine.
            return details.ToString().TrimEnd();
        }

        static string FormatJson(string raw)
        {
            try
            {
                // Any parse failure, including on non-JSON text such as HTML, falls through to
                // returning the raw string unchanged.
                return JToken.Parse(raw).ToString(Formatting.Indented);
            }
            catch
            {
                return raw;
            }
        }
    }
}
