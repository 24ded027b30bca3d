using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Logger;
using Nop.Services.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

/// <summary>
/// Represents the low level Gorgias Helpdesk API client
/// </summary>
public class GorgiasHttpClient
{
    #region Fields

    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly HttpClient _httpClient;
    protected readonly ISettingService _settingService;
    private bool? _debugEnabled;

    private static readonly ConcurrentDictionary<string, SlotLimiter> Limiters = new();
    
    #endregion
    #region Constructors

    /// <summary>
    /// Ctor
    /// </summary>
    public GorgiasHttpClient(
        ZENDATRALogger zendatraLogger,
        HttpClient httpClient,
        ISettingService settingService)
    {
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(GorgiasDefaults.UserAgent);

        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _settingService = settingService;
    }

    #endregion

    #region Serializer settings

    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal
    };

    #endregion

    #region Static helpers

    /// <summary>
    /// Masks the given secret for logging
    /// </summary>
    public static string Mask(string secret)
    {
        if (string.IsNullOrEmpty(secret))
            return string.Empty;

        return secret.Length > 12
            ? $"{GorgiasDefaults.SecretMask}{secret.Trim()[^4..]}"
            : GorgiasDefaults.SecretMask;
    }

    /// <summary>
    /// Gets the SHA256 hash (hex) of the given text
    /// </summary>
    public static string GetHash(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text?.Trim() ?? string.Empty)));
    }

    /// <summary>
    /// Gets the key of the client side outbound call quota gate of the given connection
    /// </summary>
    protected static string GetGateKey(GorgiasConnection connection) => GetHash($"{connection.Subdomain}|{connection.Username}|{connection.ApiKey}");

    /// <summary>
    /// Waits until one request slot is available on the given connection
    /// </summary>
    protected static async Task WaitForSlotAsync(GorgiasConnection connection)
    {
        var limiter = Limiters.GetOrAdd(GetGateKey(connection), _ => new SlotLimiter());

        TimeSpan wait;
        lock (limiter.Gate)
        {
            //strictly sequential gate, each slot is reserved behind the previous one
            var now = DateTime.UtcNow;
            var next = limiter.Next > now ? limiter.Next : now;
            limiter.Next = next.Add(GorgiasDefaults.MinRequestInterval);
            wait = next - now;
        }

        if (wait > TimeSpan.Zero)
            await Task.Delay(wait);
    }

    /// <summary>
    /// Defers the earliest available slot of the given connection
    /// </summary>
    protected static void DelaySlots(GorgiasConnection connection, TimeSpan delay)
    {
        var limiter = Limiters.GetOrAdd(GetGateKey(connection), _ => new SlotLimiter());

        lock (limiter.Gate)
        {
            //never move the next slot backwards - server's time is always respected
            var until = DateTime.UtcNow.Add(delay);
            if (until > limiter.Next)
                limiter.Next = until;
        }
    }

    /// <summary>
    /// Gets whether the debug logging is enabled
    /// </summary>
    protected async Task<bool> IsDebugEnabledAsync() => _debugEnabled ??= (await _settingService.LoadSettingAsync<GorgiasSettings>()).showDebugInfo;

    /// <summary>
    /// Gets the delay of the next retry - the server side hints are always respected
    /// </summary>
    protected static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
    {
        //the delays provided by the server are used if any,
        var retryAfter = response?.Headers.RetryAfter;
        if (retryAfter?.Delta is { } span && span > TimeSpan.Zero)
            return span;

        if (retryAfter?.Date is { } date && date > DateTimeOffset.UtcNow)
            return date - DateTimeOffset.UtcNow;

        //the exponential back-off
        return TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
    }

    /// <summary>
    /// Builds the query string
    /// </summary>
    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>> query)
    {
        var parts = query?.Where(parameter => !string.IsNullOrEmpty(parameter.Value))
            .Select(parameter => $"{parameter.Key}={Uri.EscapeDataString(parameter.Value)}")
            .ToList();

        return parts?.Count > 0 ? $"?{string.Join("&", parts)}" : string.Empty;
    }

    /// <summary>
    /// Logs one API request attempt when debug logging is on
    /// </summary>
    protected async Task LogRequestAsync<TResult>(GorgiasResponse<TResult> result, int attempt, GorgiasConnection connection)
    {
        if (!await IsDebugEnabledAsync())
            return;

        await _zendatraLogger.LogMessageAsync($"Debug #{attempt}: {result.Method} {result.Url} -> {result.StatusCode} [{result.DurationMs} ms] [{connection?.Username}] (key: {Mask(connection?.ApiKey)}) (limit: {result.CallLimit}){Environment.NewLine}Request: {Truncate(result.RequestBody, 20000)}{Environment.NewLine}Response: {Truncate(result.Body, 20000)}" +
            (string.IsNullOrEmpty(result.Error) ? string.Empty : $"{Environment.NewLine}Error: {result.Error}"));
    }

    /// <summary>
    /// Applies the status code specific segments of the error handling for the given response - returns whether the given request should be retried
    /// </summary>
    protected static bool ApplyError<TResult>(GorgiasResponse<TResult> result, HttpResponseMessage response, bool isGet)
    {
        result.Error = ParseError(result.StatusCode, result.Body);

        switch (response.StatusCode)
        {
            case HttpStatusCode.BadRequest:
            case HttpStatusCode.MethodNotAllowed:
            case HttpStatusCode.RequestEntityTooLarge:
            case HttpStatusCode.UnsupportedMediaType:
            case HttpStatusCode.UnprocessableEntity:
                result.IsValidationError = true;
                return false;

            case HttpStatusCode.Unauthorized:
                result.IsAuthorizationError = true;
                result.Error = $"{result.Error}{GorgiasDefaults.CredentialsHint}";
                return false;

            case HttpStatusCode.Forbidden:
                result.IsAuthorizationError = true;
                result.Error = $"{result.Error}{GorgiasDefaults.AgentScopeHint}";
                return false;

            case HttpStatusCode.NotFound:
                result.IsNotFound = true;
                return false;

            case HttpStatusCode.Conflict:
                result.IsConflict = true;
                return false;

            case HttpStatusCode.Moved:
            case HttpStatusCode.Found:
            case HttpStatusCode.RedirectMethod:
            case HttpStatusCode.RedirectKeepVerb:
            case HttpStatusCode.PermanentRedirect:
                result.IsMerged = true;
                result.Location = response.Headers.Location?.ToString();
                return false;

            case HttpStatusCode.TooManyRequests:
                //the quota gate of the given connection is deferred by the server side hint
                return true;

            default:
                //only read operations are safe to retry automatically on server side errors
                return result.StatusCode >= 500 && isGet;
        }
    }

    /// <summary>
    /// Parses the Gorgias API error body of the given response
    /// </summary>
    public static string ParseError(int statusCode, string body)
    {
        var result = statusCode > 0 ? $"HTTP {statusCode}" : "Request failed";

        if (string.IsNullOrWhiteSpace(body))
            return result;

        try
        {
            if (JToken.Parse(body) is JObject json)
            {
                var error = json.ToObject<GorgiasApiError>(JsonSerializer.Create(SerializerSettings));
                var parts = new List<string>();

                switch (error?.Error)
                {
                    case JValue value when value.Type == JTokenType.String:
                        parts.Add(value.ToString());
                        break;
                    case JObject obj:
                        parts.Add(obj.Value<string>("message") ?? obj.Value<string>("description") ?? obj.ToString(Formatting.None));
                        if (obj["data"] is { HasValues: true } data)
                            parts.Add(data.ToString(Formatting.None));
                        break;
                }

                if (!string.IsNullOrWhiteSpace(error?.Msg))
                    parts.Add(error.Msg);

                if (!string.IsNullOrWhiteSpace(error?.Message))
                    parts.Add(error.Message);

                if (error?.Errors is { HasValues: true } errors)
                    parts.Add(errors.ToString(Formatting.None));

                parts = parts.Where(part => !string.IsNullOrWhiteSpace(part)).Distinct().ToList();
                if (parts.Any())
                    return Truncate($"{result}: {string.Join(" ", parts)}", 1000);
            }
        }
        catch
        {
            //the raw body is used instead
        }

        return $"{result}: {(body.Length > 500 ? body[..500] : body)}";
    }

    /// <summary>
    /// Truncates the given text
    /// </summary>
    public static string Truncate(string text, int maxLength) => string.IsNullOrEmpty(text) || text.Length <= maxLength ? text : $"{text[..maxLength]}...";

    /// <summary>
    /// Parses the id of the customer entity from the Location response header
    /// </summary>
    public static long? ParseCustomerId(string location)
    {
        if (string.IsNullOrWhiteSpace(location))
            return null;

        //the id is the path segment following the customers segment of the URL
        var segments = location.Split('?')[0].TrimEnd('/').Split('/');

        for (var i = segments.Length - 1; i > 0; i--)
            if (segments[i - 1].Equals(GorgiasDefaults.CustomersPath, StringComparison.InvariantCultureIgnoreCase) &&
                long.TryParse(segments[i], NumberStyles.None, CultureInfo.InvariantCulture, out var customerId))
                return customerId;

        return null;
    }

    #endregion
    #region Methods

    /// <summary>
    /// Sends the request to the Gorgias Helpdesk API
    /// </summary>
    public virtual async Task<GorgiasResponse<TResult>> SendAsync<TResult>(
        GorgiasConnection connection,
        HttpMethod method,
        string path,
        IEnumerable<KeyValuePair<string, string>> query = null,
        object body = null,
        IEnumerable<string> secrets = null)
    {
        var json = body != null ? JsonConvert.SerializeObject(body, SerializerSettings) : null;
        var isGet = method == HttpMethod.Get;

        //only the masked JSON body is ever passed towards the logging
        var loggedJson = json;
        foreach (var secret in (secrets ?? Enumerable.Empty<string>()).Where(secret => !string.IsNullOrEmpty(secret)))
            loggedJson = loggedJson?.Replace(secret, Mask(secret), StringComparison.Ordinal);

        for (var attempt = 1; ; attempt++)
        {
            var result = new GorgiasResponse<TResult> { Method = method.Method, RequestBody = loggedJson };

            if (connection is not { HasCredentials: true })
            {
                result.Error = GorgiasDefaults.NoCredentialsError;
                result.IsAuthorizationError = true;
                return result;
            }

            var url = GorgiasDefaults.GetApiBaseUrl(connection.Subdomain) + path + BuildQuery(query);
            result.Url = url;

            //the quota of the connection is always respected, even between the attempts
            await WaitForSlotAsync(connection);

            using var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue(GorgiasDefaults.Scheme, Convert.ToBase64String(Encoding.UTF8.GetBytes($"{connection.Username.Trim()}:{connection.ApiKey.Trim()}")));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(GorgiasDefaults.JsonMediaType));

            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, GorgiasDefaults.JsonMediaType);

            using var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(GorgiasDefaults.RequestTimeoutSeconds));

            HttpResponseMessage response = null;
            var retry = false;
            var watch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                response = await _httpClient.SendAsync(request, requestTimeout.Token);
                var content = await response.Content.ReadAsStringAsync(requestTimeout.Token);

                watch.Stop();
                result.StatusCode = (int)response.StatusCode;
                result.Body = content;
                result.IsSuccess = response.IsSuccessStatusCode;

                if (response.Headers.TryGetValues(GorgiasDefaults.CallLimitHeaderName, out var calls))
                    result.CallLimit = calls.FirstOrDefault();

                if (result.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(content))
                        try
                        {
                            result.Data = JsonConvert.DeserializeObject<TResult>(content, SerializerSettings);
                        }
                        catch (Exception exc)
                        {
                            result.ParseError = $"Failed to deserialize the response body: {exc.Message}";
                        }
                }
                else
                    retry = ApplyError(result, response, isGet);
            }
            catch (OperationCanceledException)
            {
                watch.Stop();
                result.Error = "The request timed out after 30 seconds.";
                result.IsTimeout = true;
                retry = isGet;
            }
            catch (HttpRequestException exc)
            {
                watch.Stop();
                result.Error = $"Failed to execute the request: {exc.Message}";
                retry = isGet || exc.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError;
                result.IsTimeout = !retry;
            }

            result.DurationMs = (int)watch.ElapsedMilliseconds;

            await LogRequestAsync(result, attempt, connection);

            var delay = retry ? GetRetryDelay(response, attempt) : TimeSpan.Zero;

            //the next retry must not start before the earliest available slot of this connection
            if (result.StatusCode == (int)HttpStatusCode.TooManyRequests)
                DelaySlots(connection, delay);

            response?.Dispose();

            if (!retry || attempt >= GorgiasDefaults.MaxAttemptsPerRequest || delay > GorgiasDefaults.MaxRetryDelay)
            {
                if (result.StatusCode == (int)HttpStatusCode.TooManyRequests)
                {
                    result.IsRateLimited = true;
                    result.RetryAtUtc = DateTime.UtcNow.Add(delay > TimeSpan.Zero ? delay : TimeSpan.FromMinutes(1));
                    result.Error = $"{result.Error}{GorgiasDefaults.RateLimitHint}";
                }

                return result;
            }

            if (delay > TimeSpan.Zero)
                await Task.Delay(delay);
        }
    }

    /// <summary>
    /// Copies the execution metadata of the given response to the typed response
    /// </summary>
    protected static GorgiasResponse<TTo> CopyResponse<TFrom, TTo>(GorgiasResponse<TFrom> source, TTo data) => new()
    {
        IsSuccess = source.IsSuccess,
        StatusCode = source.StatusCode,
        Method = source.Method,
        Url = source.Url,
        RequestBody = source.RequestBody,
        Body = source.Body,
        Data = data,
        Error = source.Error,
        ParseError = source.ParseError,
        IsValidationError = source.IsValidationError,
        IsAuthorizationError = source.IsAuthorizationError,
        IsNotFound = source.IsNotFound,
        IsConflict = source.IsConflict,
        IsMerged = source.IsMerged,
        Location = source.Location,
        IsTimeout = source.IsTimeout,
        IsRateLimited = source.IsRateLimited,
        RetryAtUtc = source.RetryAtUtc,
        CallLimit = source.CallLimit,
        DurationMs = source.DurationMs
    };

    /// <summary>
    /// Reads a collection entity - the server response is expected either as a bare array or as an object carrying the result in its data property
    /// </summary>
    protected static List<T> ReadList<T>(JToken token)
    {
        var serializer = JsonSerializer.Create(SerializerSettings);

        switch (token)
        {
            case JArray array:
                return array.ToObject<List<T>>(serializer) ?? new List<T>();

            case JObject obj when obj["data"] is JArray data:
                return data.ToObject<List<T>>(serializer) ?? new List<T>();

            default:
                return new List<T>();
        }
    }

    /// <summary>
    /// Gets the account, the key belongs to
    /// </summary>
    public virtual async Task<GorgiasResponse<GorgiasAccount>> GetAccountAsync(GorgiasConnection connection)
    {
        var response = await SendAsync<GorgiasAccount>(connection, HttpMethod.Get, GorgiasDefaults.AccountPath);

        if (!response.IsNotFound)
            return response;

        var probe = await SendAsync<JToken>(connection, HttpMethod.Get, GorgiasDefaults.CustomersPath, new List<KeyValuePair<string, string>>
        {
            new(QueryProperty.Limit, GorgiasDefaults.ProbeLimit.ToString(CultureInfo.InvariantCulture))
        });

        return CopyResponse(probe, probe.IsSuccess ? new GorgiasAccount { Domain = connection.Subdomain } : null);
    }

    /// <summary>
    /// Finds the customers with the given e-mail address
    /// </summary>
    public virtual async Task<GorgiasResponse<List<GorgiasCustomer>>> FindCustomersByEmailAsync(GorgiasConnection connection, string email)
    {
        var response = await SendAsync<JToken>(connection, HttpMethod.Get, GorgiasDefaults.CustomersPath, new List<KeyValuePair<string, string>>
        {
            new(QueryProperty.Email, email?.Trim().ToLowerInvariant()),
            new(QueryProperty.Limit, GorgiasDefaults.DefaultLimit.ToString(CultureInfo.InvariantCulture))
        });

        List<GorgiasCustomer> customers = null;
        if (response.IsSuccess)
            try
            {
                customers = ReadList<GorgiasCustomer>(response.Data);
            }
            catch (Exception exc)
            {
                response.IsSuccess = false;
                response.Error = $"Failed to deserialize the response body: {exc.Message}";
            }

        return CopyResponse(response, customers ?? new List<GorgiasCustomer>());
    }

    /// <summary>
    /// Gets the customer entity with the given id
    /// </summary>
    public virtual Task<GorgiasResponse<GorgiasCustomer>> GetCustomerAsync(GorgiasConnection connection, long customerId)
        => SendAsync<GorgiasCustomer>(connection, HttpMethod.Get, $"{GorgiasDefaults.CustomersPath}/{customerId.ToString(CultureInfo.InvariantCulture)}");

    /// <summary>
    /// Creates the given customer entity
    /// </summary>
    public virtual Task<GorgiasResponse<GorgiasCustomer>> CreateCustomerAsync(GorgiasConnection connection, GorgiasCustomerRequest customer)
        => SendAsync<GorgiasCustomer>(connection, HttpMethod.Post, GorgiasDefaults.CustomersPath, body: customer);

    /// <summary>
    /// Updates the customer entity with the given id
    /// </summary>
    public virtual Task<GorgiasResponse<GorgiasCustomer>> UpdateCustomerAsync(GorgiasConnection connection, long customerId, GorgiasCustomerRequest customer)
        => SendAsync<GorgiasCustomer>(connection, HttpMethod.Put, $"{GorgiasDefaults.CustomersPath}/{customerId.ToString(CultureInfo.InvariantCulture)}", body: customer);

    /// <summary>
    /// Creates the given ticket
    /// </summary>
    public virtual Task<GorgiasResponse<GorgiasTicket>> CreateTicketAsync(GorgiasConnection connection, GorgiasTicketRequest ticket)
        => SendAsync<GorgiasTicket>(connection, HttpMethod.Post, GorgiasDefaults.TicketsPath, body: ticket);

    /// <summary>
    /// Creates an internal note on the given ticket
    /// </summary>
    public virtual Task<GorgiasResponse<GorgiasTicketMessage>> CreateInternalNoteAsync(GorgiasConnection connection, long ticketId, string text)
    {
        var request = new GorgiasTicketMessageRequest
        {
            Channel = GorgiasDefaults.InternalNoteChannel,
            Via = GorgiasDefaults.InternalNoteVia,
            FromAgent = true,
            Public = false,
            BodyText = text,
            Sender = new GorgiasTicketCustomer { Email = connection?.Username?.Trim() }
        };

        return SendAsync<GorgiasTicketMessage>(connection, HttpMethod.Post,
            $"{GorgiasDefaults.TicketsPath}/{ticketId.ToString(CultureInfo.InvariantCulture)}{GorgiasDefaults.MessagesPath}", body: request);
    }

    /// <summary>
    /// Creates the given HTTP integration type
    /// </summary>
    public virtual Task<GorgiasResponse<GorgiasIntegration>> CreateHttpIntegrationAsync(GorgiasConnection connection, GorgiasIntegrationRequest integration, params string[] secrets)
        => SendAsync<GorgiasIntegration>(connection, HttpMethod.Post, GorgiasDefaults.HttpIntegrationsPath, body: integration, secrets: secrets);

    /// <summary>
    /// Creates the given widget
    /// </summary>
    public virtual Task<GorgiasResponse<GorgiasWidget>> CreateWidgetAsync(GorgiasConnection connection, GorgiasWidgetRequest widget)
        => SendAsync<GorgiasWidget>(connection, HttpMethod.Post, GorgiasDefaults.WidgetsPath, body: widget);

    #endregion

    #region Nested classes

    /// <summary>
    /// Represents the outbound call quota gate of a single connection
    /// </summary>
    private class SlotLimiter
    {
        public readonly object Gate = new();
        public DateTime Next = DateTime.MinValue;
    }

    #endregion
}
