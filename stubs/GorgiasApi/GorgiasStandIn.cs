// Stand-in for the Gorgias REST API (a remote server not available here): in memory, one account.
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GorgiasApi;

/// <summary>
/// The Gorgias REST API of one account under /api/, Basic auth, answering from what was stored
/// </summary>
public class GorgiasStandIn
{
    #region Fields

    public const string CallLimitHeaderName = "X-Gorgias-Account-Api-Call-Limit";

    private static readonly string[] CustomerFields = { "name", "email", "external_id", "language", "timezone", "data" };

    private readonly object _lock = new();
    private readonly List<JObject> _customers = new();
    private readonly List<JObject> _tickets = new();
    private readonly List<JObject> _integrations = new();
    private readonly List<JObject> _widgets = new();
    private readonly Queue<DateTime> _calls = new();
    private readonly string _domain;
    private readonly string _credentials;
    private WebApplication _app;
    private long _lastId;

    #endregion

    #region Ctor

    private GorgiasStandIn(string domain, string username, string apiKey)
    {
        _domain = domain;
        _credentials = $"{username}:{apiKey}";
    }

    #endregion

    #region Properties

    /// <summary>Every call answers 503 with Retry-After: 120 (a maintenance window)</summary>
    public bool Unavailable { get; set; }

    /// <summary>Calls accepted per 60 s (0 = no limit); over it a call answers 429 with Retry-After</summary>
    public int RequestsPerMinute { get; set; }

    /// <summary>The address Kestrel listens on (the real port when started on port 0)</summary>
    public string Url { get; private set; }

    /// <summary>Stored customers: id, name, email, external_id, language, timezone, channels [{id, type, address, preferred}], data</summary>
    public IReadOnlyList<JObject> Customers => Snapshot(_customers);

    /// <summary>Stored tickets as posted, with id, customer {id, email, name} and messages [{id, ticket_id, ...}]</summary>
    public IReadOnlyList<JObject> Tickets => Snapshot(_tickets);

    /// <summary>Stored integrations as posted, with id</summary>
    public IReadOnlyList<JObject> Integrations => Snapshot(_integrations);

    /// <summary>Stored widgets as posted, with id</summary>
    public IReadOnlyList<JObject> Widgets => Snapshot(_widgets);

    #endregion

    #region Methods

    /// <summary>
    /// Starts the stand-in on the given URL (e.g. http://127.0.0.1:0) and returns once it listens
    /// </summary>
    public static GorgiasStandIn Start(string url, string domain, string username, string apiKey)
    {
        var standIn = new GorgiasStandIn(domain, username, apiKey);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);

        var app = builder.Build();
        app.Use(standIn.GateAsync);
        app.MapGet("/api/account", standIn.Handle(standIn.GetAccount));
        app.MapGet("/api/customers", standIn.Handle(standIn.FindCustomers));
        app.MapGet("/api/customers/{id:long}", standIn.Handle(standIn.GetCustomer));
        app.MapPost("/api/customers", standIn.Handle(standIn.CreateCustomer));
        app.MapPut("/api/customers/{id:long}", standIn.Handle(standIn.UpdateCustomer));
        app.MapPost("/api/tickets", standIn.Handle(standIn.CreateTicket));
        app.MapPost("/api/tickets/{id:long}/messages", standIn.Handle(standIn.CreateMessage));
        app.MapPost("/api/integrations", standIn.Handle(standIn.CreateIntegration));
        app.MapPost("/api/widgets", standIn.Handle(standIn.CreateWidget));
        app.MapFallback(context => WriteAsync(context, 404, new JObject { ["message"] = "Not found." }));

        app.StartAsync().GetAwaiter().GetResult();
        standIn._app = app;
        standIn.Url = app.Urls.First();

        return standIn;
    }

    public async Task StopAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    #endregion

    #region Utilities

    private IReadOnlyList<JObject> Snapshot(List<JObject> items)
    {
        lock (_lock)
            return items.Select(item => (JObject)item.DeepClone()).ToList();
    }

    /// <summary>
    /// Maintenance window, Basic auth and the per-minute call limit, before every call
    /// </summary>
    private async Task GateAsync(HttpContext context, RequestDelegate next)
    {
        var unavailable = Unavailable;
        var limit = RequestsPerMinute;
        var allowed = !unavailable && IsAuthorized(context.Request);
        int calls, wait = 0;

        lock (_lock)
        {
            var now = DateTime.UtcNow;
            while (_calls.Count > 0 && _calls.Peek() <= now.AddMinutes(-1))
                _calls.Dequeue();

            if (allowed && limit > 0 && _calls.Count >= limit)
                wait = Math.Max(1, (int)Math.Ceiling((_calls.Peek().AddMinutes(1) - now).TotalSeconds));
            else if (allowed)
                _calls.Enqueue(now);

            calls = _calls.Count;
        }

        context.Response.Headers[CallLimitHeaderName] = $"{calls}/{limit}";

        if (unavailable)
        {
            context.Response.Headers.RetryAfter = "120";
            await WriteAsync(context, 503, GateError("Gorgias is under maintenance, retry later."));
        }
        else if (!allowed)
            await WriteAsync(context, 401, GateError("Invalid username or API key."));
        else if (wait > 0)
        {
            context.Response.Headers.RetryAfter = wait.ToString(CultureInfo.InvariantCulture);
            await WriteAsync(context, 429, GateError($"Too many requests: limit of {limit} calls per minute."));
        }
        else
            await next(context);
    }

    private bool IsAuthorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())) == _credentials;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the JSON body of POST/PUT, runs the handler under the lock and writes a copy of its answer
    /// </summary>
    private RequestDelegate Handle(Func<HttpContext, JObject, (int Status, JToken Json)> handler) => async context =>
    {
        JObject body = null;
        if (HttpMethods.IsPost(context.Request.Method) || HttpMethods.IsPut(context.Request.Method))
        {
            body = Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
            if (body == null)
            {
                await WriteAsync(context, 400, new JObject { ["message"] = "The body must be a JSON object." });
                return;
            }
        }

        int status;
        JToken json;
        lock (_lock)
        {
            (status, json) = handler(context, body);
            json = json.DeepClone();
        }

        await WriteAsync(context, status, json);
    };

    private static JObject Parse(string text)
    {
        try
        {
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };
            return JToken.ReadFrom(reader) as JObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Task WriteAsync(HttpContext context, int status, JToken json)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(json.ToString(Formatting.None));
    }

    private static JObject GateError(string message) => new() { ["error"] = new JObject { ["message"] = message } };

    private static (int, JToken) Message(int status, string message) => (status, new JObject { ["message"] = message });

    private static JObject Find(List<JObject> items, HttpContext context)
    {
        var id = long.Parse((string)context.Request.RouteValues["id"], CultureInfo.InvariantCulture);
        return items.Find(item => (long)item["id"] == id);
    }

    private static IEnumerable<string> Emails(JObject customer) =>
        (customer["channels"] as JArray ?? new JArray())
        .Where(channel => (string)channel["type"] == "email")
        .Select(channel => (string)channel["address"])
        .Prepend((string)customer["email"])
        .Where(email => !string.IsNullOrWhiteSpace(email));

    private static bool HasEmail(JObject customer, string email) =>
        Emails(customer).Any(address => address.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Sets the customer fields present in the body; channels are replaced, keeping the ids of the matching ones
    /// </summary>
    private void Apply(JObject customer, JObject body)
    {
        foreach (var name in CustomerFields)
            if (body.TryGetValue(name, out var value))
                customer[name] = value.DeepClone();

        if (body["channels"] is not JArray channels)
            return;

        var old = customer["channels"] as JArray ?? new JArray();
        customer["channels"] = new JArray(channels.OfType<JObject>().Select(channel =>
        {
            var kept = old.FirstOrDefault(item => channel["id"] is JValue { Value: not null } && (long)item["id"] == (long)channel["id"] ||
                (string)item["type"] == (string)channel["type"] &&
                string.Equals((string)item["address"], (string)channel["address"], StringComparison.OrdinalIgnoreCase));
            return WithId((JObject)channel.DeepClone(), kept != null ? (long)kept["id"] : ++_lastId);
        }));
    }

    private JObject NewCustomer(JObject body)
    {
        var customer = new JObject { ["id"] = ++_lastId, ["channels"] = new JArray() };
        Apply(customer, body);
        _customers.Add(customer);

        return customer;
    }

    private static JObject WithId(JObject item, long id)
    {
        item.Remove("id");
        item.AddFirst(new JProperty("id", id));

        return item;
    }

    private JObject NewMessage(JObject ticket, JObject message)
    {
        message["ticket_id"] = ticket["id"];

        return WithId(message, ++_lastId);
    }

    private JObject Store(List<JObject> items, JObject body)
    {
        items.Add(WithId(body, ++_lastId));

        return body;
    }

    #endregion

    #region Handlers

    private (int, JToken) GetAccount(HttpContext context, JObject body) => (200, new JObject { ["domain"] = _domain, ["name"] = _domain });

    private (int, JToken) FindCustomers(HttpContext context, JObject body)
    {
        var query = context.Request.Query;
        var limit = 30;
        if (query.ContainsKey("limit") && (!int.TryParse(query["limit"], NumberStyles.None, CultureInfo.InvariantCulture, out limit) || limit < 1))
            return Message(400, "limit must be a positive number.");

        var email = query["email"].ToString();
        var data = new JArray(_customers.Where(customer => email == string.Empty || HasEmail(customer, email)).Take(limit).Select(customer => customer.DeepClone()));

        return (200, new JObject { ["data"] = data, ["meta"] = new JObject { ["limit"] = limit, ["count"] = data.Count } });
    }

    private (int, JToken) GetCustomer(HttpContext context, JObject body)
    {
        var customer = Find(_customers, context);
        return customer != null ? (200, customer) : Message(404, "Customer not found.");
    }

    private (int, JToken) CreateCustomer(HttpContext context, JObject body)
    {
        if (!Emails(body).Any() && body["channels"] is not JArray { Count: > 0 })
            return Message(400, "A customer needs an email or a channel.");

        var existing = Emails(body).FirstOrDefault(email => _customers.Any(customer => HasEmail(customer, email)));
        if (existing != null)
            return Message(409, $"A customer with the email {existing} already exists.");

        var created = NewCustomer(body);
        context.Response.Headers.Location = $"/api/customers/{created["id"]}";

        return (201, created);
    }

    private (int, JToken) UpdateCustomer(HttpContext context, JObject body)
    {
        var customer = Find(_customers, context);
        if (customer == null)
            return Message(404, "Customer not found.");

        Apply(customer, body);

        return (200, customer);
    }

    private (int, JToken) CreateTicket(HttpContext context, JObject body)
    {
        var email = (string)body["customer"]?["email"];
        if (string.IsNullOrWhiteSpace(email))
            return Message(400, "The ticket needs a customer email.");

        var customer = _customers.Find(item => HasEmail(item, email)) ?? NewCustomer((JObject)body["customer"]);
        WithId(body, ++_lastId);
        body["customer"] = new JObject { ["id"] = customer["id"], ["email"] = (string)customer["email"] ?? email, ["name"] = customer["name"] };
        if (body["messages"] is not JArray messages)
            body["messages"] = messages = new JArray();

        foreach (var message in messages.OfType<JObject>())
            NewMessage(body, message);

        _tickets.Add(body);

        return (201, body);
    }

    private (int, JToken) CreateMessage(HttpContext context, JObject body)
    {
        var ticket = Find(_tickets, context);
        if (ticket == null)
            return Message(404, "Ticket not found.");

        var message = NewMessage(ticket, body);
        ((JArray)ticket["messages"]).Add(message);

        return (201, message);
    }

    private (int, JToken) CreateIntegration(HttpContext context, JObject body) => (201, Store(_integrations, body));

    private (int, JToken) CreateWidget(HttpContext context, JObject body)
    {
        var integrationId = (long?)body["integration_id"];
        if (!_integrations.Any(integration => (long)integration["id"] == integrationId))
            return Message(400, "integration_id names no integration.");

        return (201, Store(_widgets, body));
    }

    #endregion
}
