/*
 * Serves the endpoints called by the Gorgias sidebar integration: a ping check, a customer sidebar
 * lookup and five order actions. Every endpoint first runs the request through the endpoint
 * authorizer, and a refused request gets a JSON body carrying the authorizer's status code.
 * Sidebar and action calls read their inputs through GetParametersAsync, which merges the query
 * string with a form or JSON body. Sidebar returns the JSON produced by the sidebar service and
 * logs cache hits, hits and misses separately. The order actions all run through
 * ExecuteActionAsync. Exceptions inside the main work are logged and returned as 200 responses
 * with a failure body, and every response passes through JsonContent.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Logger;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Gorgias.Controllers
{
    /// <summary>
    /// Public API surface consumed by the Gorgias sidebar integration.
    /// </summary>
    public class GorgiasApiController : Controller
    {
        /// <summary>
        /// Used here only by LogEndpointOutcomeAsync, so it writes only when the settings enable
        /// debug info.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly GorgiasEndpointAuthorizer _authorizer;
        private readonly IGorgiasLogService _logService;
        private readonly IGorgiasOrderActionService _orderActionService;
        private readonly IGorgiasSidebarService _sidebarService;
        private readonly IWebHelper _webHelper;

        public GorgiasApiController(
            ZENDATRALogger zendatraLogger,
            GorgiasEndpointAuthorizer authorizer,
            IGorgiasLogService logService,
            IGorgiasOrderActionService orderActionService,
            IGorgiasSidebarService sidebarService,
            IWebHelper webHelper)
        {
            _zendatraLogger = zendatraLogger;
            _authorizer = authorizer;
            _logService = logService;
            _orderActionService = orderActionService;
            _sidebarService = sidebarService;
            _webHelper = webHelper;
        }

        [HttpGet]
        public async Task<IActionResult> Ping()
        {
            // Only a 401 result becomes an error response; any other refusal still returns 200,
            // with ok set to false and the authorizer's status and message.
            var authorization = await _authorizer.AuthorizeAsync(Request, false, true);

            if (authorization.StatusCode == StatusCodes.Status401Unauthorized)
                return Payload(new
                {
                    ok = false,
                    status = authorization.Status,
                    message = authorization.Message
                }, authorization.StatusCode);

            // The version is a fixed string; formatting 1m with the invariant culture yields "1".
            return Payload(new
            {
                ok = authorization.IsAuthorized,
                status = authorization.IsAuthorized ? "ok" : authorization.Status,
                message = authorization.Message ?? string.Empty,
                store = authorization.Store?.Name,
                version = 1m.ToString(CultureInfo.InvariantCulture)
            });
        }

        [HttpGet, HttpPost, IgnoreAntiforgeryToken]
        public async Task<IActionResult> Sidebar()
        {
            // The timer covers authorization, parameter reading and the service call. On the
            // refused and missing-email paths it is read while still running.
            var stopwatch = Stopwatch.StartNew();
            // Passes actions: false, while ExecuteActionAsync passes true for the order endpoints.
            var authorization = await _authorizer.AuthorizeAsync(Request, actions: false);
            // Built before the authorization check so that every reply, errors included, echoes
            // the store. When the authorizer gives no store, this is id 0 and empty strings.
            var store = new SidebarStore
            {
                Id = authorization.Store?.Id ?? 0,
                Name = authorization.Store?.Name ?? string.Empty,
                Url = authorization.Store?.Url ?? string.Empty
            };

            if (!authorization.IsAuthorized)
            {
                await LogEndpointOutcomeAsync(authorization.Settings, authorization.Status, stopwatch.ElapsedMilliseconds);
                return Payload(new SidebarResponse
                {
                    Found = false,
                    Status = authorization.Status,
                    Message = authorization.Message,
                    Store = store
                }, authorization.StatusCode);
            }

            var settings = authorization.Settings;
            var parameters = await GetParametersAsync();
            // The lookup of "email" ignores case because of the dictionary's comparer, so "Email"
            // in the query or body also matches.
            var email = GorgiasSidebarService.NormalizeEmail(parameters.TryGetValue("email", out var emailValue)
                ? emailValue
                : null);

            // A missing email is reported as "bad-request" inside a 200 response, not as an HTTP
            // 400.
            if (string.IsNullOrEmpty(email))
            {
                await LogEndpointOutcomeAsync(settings, "missing-email", stopwatch.ElapsedMilliseconds);
                return Payload(new SidebarResponse
                {
                    Found = false,
                    Status = "bad-request",
                    Message = "An email address is required.",
                    Store = store
                }, StatusCodes.Status200OK);
            }

            try
            {
                // An absent or blank "force" means false. "true", "1", "yes" and "on" force a
                // refresh, and any other text gives false.
                var forceRefresh = ParseBoolean(parameters.TryGetValue("force", out var forceValue)
                    ? forceValue
                    : null) ?? false;
                // The null-forgiving Store! assumes the authorizer always supplies a store once
                // IsAuthorized is true.
                var (json, fromCache, response) = await _sidebarService.GetSidebarJsonAsync(authorization.Store!, settings, email, forceRefresh);

                // Stopped here so the timings in the log messages below leave out the logging
                // itself.
                stopwatch.Stop();

                // On a cache hit the response object is not inspected, and the later uses of
                // response are null-guarded.
                if (fromCache)
                {
                    await _logService.LogAsync(
                        settings,
                        authorization.Store!.Id,
                        GorgiasLogType.Sidebar,
                        GorgiasLogLevel.Success,
                        $"Served cached sidebar response for {email} in {stopwatch.ElapsedMilliseconds} ms.");
                }
                else if (response?.Found == true)
                {
                    // Stores a copy of the JSON cut to MaxLoggedSidebarLength, along with the
                    // customer id, or 0 when no customer was returned.
                    await _logService.LogAsync(
                        settings,
                        authorization.Store.Id,
                        GorgiasLogType.Sidebar,
                        GorgiasLogLevel.Success,
                        $"Built sidebar response for {email} ({response.Orders.Count} orders, {stopwatch.ElapsedMilliseconds} ms)." + (response.Truncated ? " (truncated)" : string.Empty),
                        GorgiasHttpClient.Truncate(json, GorgiasDefaults.MaxLoggedSidebarLength),
                        response.Customer?.Id ?? 0);
                }
                else
                {
                    await _logService.LogAsync(
                        settings,
                        authorization.Store.Id,
                        GorgiasLogType.Sidebar,
                        GorgiasLogLevel.Warning,
                        $"Sidebar lookup for {email} returned no results in {stopwatch.ElapsedMilliseconds} ms.");
                }

                // The outcome is "cached" on a hit and otherwise the response's status, which may
                // be null.
                await LogEndpointOutcomeAsync(settings, fromCache ? "cached" : response?.Status, stopwatch.ElapsedMilliseconds);
                // The service's JSON string is returned verbatim rather than reserialized, so
                // cached and freshly built replies have identical bodies.
                return JsonContent(json);
            }
            catch (Exception exception)
            {
                // The full exception text goes to the log only. The client gets a generic message
                // with status 200, and this path writes no endpoint-outcome debug line.
                await _logService.LogAsync(
                    settings,
                    authorization.Store!.Id,
                    GorgiasLogType.Sidebar,
                    GorgiasLogLevel.Error,
                    $"Failed to build sidebar response for {email}: {exception.Message}",
                    exception.ToString());

                return Payload(new SidebarResponse
                {
                    Found = false,
                    Status = "error",
                    Message = "The sidebar data could not be loaded due to an internal error.",
                    Store = store
                }, StatusCodes.Status200OK);
            }
        }

        /// <summary>
        /// Each POST endpoint only selects a GorgiasOrderAction value. Authorization, parsing,
        /// logging and error handling are shared in ExecuteActionAsync.
        /// </summary>
        [HttpPost, IgnoreAntiforgeryToken]
        public Task<IActionResult> CancelOrder() => ExecuteActionAsync(GorgiasOrderAction.CancelOrder);

        [HttpPost, IgnoreAntiforgeryToken]
        public Task<IActionResult> RefundOrder() => ExecuteActionAsync(GorgiasOrderAction.Refund);

        [HttpPost, IgnoreAntiforgeryToken]
        public Task<IActionResult> PartiallyRefundOrder() => ExecuteActionAsync(GorgiasOrderAction.PartialRefund);

        [HttpPost, IgnoreAntiforgeryToken]
        public Task<IActionResult> ResendOrderConfirmation() => ExecuteActionAsync(GorgiasOrderAction.ResendOrderConfirmation);

        [HttpPost, IgnoreAntiforgeryToken]
        public Task<IActionResult> AddOrderNote() => ExecuteActionAsync(GorgiasOrderAction.AddOrderNote);

        private async Task<IActionResult> ExecuteActionAsync(GorgiasOrderAction action)
        {
            var stopwatch = Stopwatch.StartNew();
            var authorization = await _authorizer.AuthorizeAsync(Request, actions: true);

            if (!authorization.IsAuthorized)
            {
                await LogEndpointOutcomeAsync(authorization.Settings, authorization.Status, stopwatch.ElapsedMilliseconds);
                return Payload(new GorgiasActionResponse
                {
                    Success = false,
                    Message = authorization.Message
                }, authorization.StatusCode);
            }

            try
            {
                // Parsing happens inside the try, so any exception from reading or building the
                // request is logged as an order-action error.
                var parameters = await GetParametersAsync();
                var request = BuildActionRequest(parameters);
                var response = await _orderActionService.ExecuteAsync(action, authorization.Store!, authorization.Settings, request);

                // The outcome reads like "CancelOrder: <service message>", since the enum value
                // formats as its name.
                await LogEndpointOutcomeAsync(
                    authorization.Settings,
                    $"{action}: {response.Message}",
                    stopwatch.ElapsedMilliseconds);

                // The HTTP status comes from the action service's response, not from this
                // controller.
                return Payload(response, response.StatusCode);
            }
            catch (Exception exception)
            {
                await _logService.LogAsync(
                    authorization.Settings,
                    authorization.Store!.Id,
                    GorgiasLogType.OrderAction,
                    GorgiasLogLevel.Error,
                    $"{action} failed: {exception.Message}",
                    exception.ToString());

                // Unlike Sidebar, the exception message is included in the text returned to the
                // client.
                return Payload(new GorgiasActionResponse
                {
                    Success = false,
                    Message = $"The order action could not be completed: {exception.Message}"
                }, StatusCodes.Status200OK);
            }
        }

        private async Task LogEndpointOutcomeAsync(GorgiasSettings settings, string? outcome, long durationMs)
        {
            // Null settings, such as when the authorizer found none, also skip logging.
            if (settings?.showDebugInfo != true)
                return;

            var ipAddress = _webHelper.GetCurrentIpAddress();
            await _zendatraLogger.LogMessageAsync($"Gorgias {Request.Method} {Request.Path} from {ipAddress} finished in {durationMs} ms with outcome: {outcome}");
        }

        private async Task<IDictionary<string, string>> GetParametersAsync()
        {
            // Keys ignore case, and later sources overwrite earlier ones: query values are written
            // first, then form or JSON body values replace any with the same key.
            var parameters = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            // A query key given several times becomes one comma-joined string via
            // StringValues.ToString.
            foreach (var (key, value) in Request.Query)
                parameters[key] = value.ToString();

            // GET requests never touch the body, so their parameters come from the query string
            // alone.
            if (HttpMethods.IsGet(Request.Method))
                return parameters;

            try
            {
                // Form content wins. The JSON branch runs for any content type containing "json",
                // in any case.
                if (Request.HasFormContentType)
                {
                    var form = await Request.ReadFormAsync();

                    foreach (var (key, value) in form)
                        parameters[key] = value.ToString();
                }
                else if (Request.ContentType?.Contains("json", StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    using var reader = new StreamReader(Request.Body);
                    var body = await reader.ReadToEndAsync();

                    // Only a top-level JSON object is merged. An array or scalar body is ignored,
                    // and malformed JSON ends in the catch below.
                    if (!string.IsNullOrWhiteSpace(body) && JToken.Parse(body) is JObject payload)
                    {
                        foreach (var property in payload.Properties())
                        {
                            // A JSON null stores a null value. Nested objects and arrays are
                            // stored as compact JSON text, and scalars as their string form, e.g.
                            // {"orderId": 42} gives "42" and true gives "True", which ParseBoolean
                            // still accepts after lowercasing.
                            parameters[property.Name] = property.Value.Type == JTokenType.Null
                                ? null
                                : (property.Value.Type == JTokenType.Object || property.Value.Type == JTokenType.Array)
                                    ? property.Value.ToString(Formatting.None)
                                    : property.Value.ToString();
                        }
                    }
                }
            }
            catch
            {
                // Swallow body parse errors and fall back to whatever query/form parameters were already captured.
            }

            return parameters;
        }

        private static string? GetParameter(IDictionary<string, string> parameters, string key)
        {
            // Returns null for a missing key or a null value, and trims any other value.
            return parameters.TryGetValue(key, out var value) ? value?.Trim() : null;
        }

        private static GorgiasActionRequest BuildActionRequest(IDictionary<string, string> parameters)
        {
            // An orderId that is missing or not an integer becomes 0. A ticketId must parse and be
            // positive, otherwise it is null. The note is the only text value not trimmed.
            // NotifyCustomer stays nullable, while DisplayToCustomer defaults to false.
            return new GorgiasActionRequest
            {
                OrderId = int.TryParse(GetParameter(parameters, "orderId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var orderId) ? orderId : 0,
                OrderNumber = GetParameter(parameters, "orderNumber"),
                Email = GetParameter(parameters, "email"),
                Agent = GetParameter(parameters, "agent"),
                TicketId = long.TryParse(GetParameter(parameters, "ticketId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticketId) && ticketId > 0 ? ticketId : null,
                Amount = ParseDecimal(GetParameter(parameters, "amount")),
                Note = parameters.TryGetValue("note", out var note) ? note : null,
                DisplayToCustomer = ParseBoolean(GetParameter(parameters, "displayToCustomer")) ?? false,
                NotifyCustomer = ParseBoolean(GetParameter(parameters, "notifyCustomer"))
            };
        }

        private static bool? ParseBoolean(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var normalized = value.Trim().ToLowerInvariant();
            // Only a blank value gives null. Any other text outside the four accepted words gives
            // false, e.g. "no" or "maybe".
            return normalized == "true" || normalized == "1" || normalized == "yes" || normalized == "on";
        }

        private static decimal? ParseDecimal(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var normalized = value.Trim();

            // The separator that comes last is the decimal one ("1.234,56", "1,234.56"); a lone comma is a decimal
            // separator ("5,00") unless it repeats or three digits follow it ("1,234,567", "1,234").
            var lastComma = normalized.LastIndexOf(',');
            var lastDot = normalized.LastIndexOf('.');
            // Traces: "1.234,56" has its last comma after a dot, so the dots are dropped and the
            // comma swapped, giving "1234.56". "5,00" has a single comma followed by two digits,
            // giving "5.00". "1,234" is left as is here, and "1,234.56" has its dot last, so it is
            // also left.
            if (lastComma > lastDot && (lastDot >= 0 || (normalized.IndexOf(',') == lastComma && normalized[(lastComma + 1)..].Count(char.IsDigit) != 3)))
                normalized = normalized.Replace(".", string.Empty).Replace(',', '.');

            // Drops currency symbols, spaces and leftover grouping commas, so "1,234" becomes
            // "1234" and "$ 1,234.56" becomes "1234.56". A minus sign is kept wherever it appears.
            normalized = new string(normalized.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());

            // Parsed with the invariant culture, allowing only a decimal point and a leading sign.
            // A minus sign after the start, or a second dot, makes the result null.
            return decimal.TryParse(
                normalized,
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out var result)
                ? result
                : null;
        }

        private IActionResult JsonContent(string content, int statusCode = StatusCodes.Status200OK)
        {
            // Every response from this controller gets no-store, because Payload also routes
            // through here.
            Response.Headers.CacheControl = "no-store";
            return new ContentResult
            {
                Content = content,
                ContentType = GorgiasDefaults.JsonContentType,
                StatusCode = statusCode
            };
        }

        private IActionResult Payload(object value, int statusCode = StatusCodes.Status200OK)
        {
            // Objects are turned into JSON by GorgiasSidebarService.Serialize, so action, ping and
            // error bodies share one serializer.
            return JsonContent(GorgiasSidebarService.Serialize(value), statusCode);
        }
    }
}
