/*
 * Drives the Gorgias plugin's admin actions and jobs against the Gorgias server that the shared
 * host fixture runs, whose customers, integrations, widgets and tickets the tests read back
 * through host.Gorgias. Tests set the plugin settings through ConnectAsync. They then either post
 * the real Configure form through PostConfigureAsync or resolve services in a DI scope and call
 * them, reaching private GorgiasService methods by reflection. Settings and server state are
 * shared across the host collection, so tests that break the connection or throttle the server
 * restore it with ConnectAsync or a finally block.
 */
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.Gorgias;
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace Gorgias.Tests;

//the jobs that call Gorgias (the stand-in) through the plugin's GorgiasHttpClient
[Collection("host")]
public class GorgiasJobsTests(HostFixture host)
{
    /// <summary>
    /// Role system name given to customers that should count as registered rather than as guests.
    /// </summary>
    private const string Registered = NopCustomerDefaults.RegisteredRoleName;

    /// <summary>
    /// Account domain read from configuration; a successful connection test is expected to report
    /// it as both the account name and the account domain.
    /// </summary>
    private string Domain => Config("Domain");

    [Fact]
    public async Task TestConnectionSavesTheAccountOrShowsAndLogsTheError()
    {
        // Blanking the account fields and the tested time lets the assertions below prove that the
        // connection test filled them in.
        await ConnectAsync(s => { s.AccountName = s.AccountDomain = ""; s.ConnectionTestedOnUtc = null; });
        var client = host.CreateClient();

        // The configured API key replaces whatever key the form shows, so this posts a working
        // key.
        var page = await PostConfigureAsync(client, "testconnection", ("ApiKey", Config("ApiKey")));
        Assert.Contains($"Connected to Gorgias account {Domain} ({Domain}).", page);
        Assert.Contains($"Connected to {Domain} ({Domain}), last tested", page);
        var settings = await SettingsAsync();
        Assert.Equal((Domain, Domain, true), (settings.AccountName, settings.AccountDomain, settings.ConnectionTestedOnUtc != null));

        // With a bad key the page shows the HTTP 401 text, the connection log records it, and the
        // tested time is cleared again.
        page = await PostConfigureAsync(client, "testconnection", ("ApiKey", "wrong-key"));
        Assert.Contains("Connection to Gorgias failed: HTTP 401: Invalid username or API key.", page);
        Assert.Contains("Invalid username or API key", (await LastLogAsync(GorgiasLogType.Connection)).Message);
        Assert.Null((await SettingsAsync()).ConnectionTestedOnUtc);
        // Restores the plain connection because the settings are shared with the other tests.
        await ConnectAsync();
    }

    [Fact]
    public async Task SavingChangedCredentialsTestsTheConnection()
    {
        // Storing a different key makes the posted configured key a credential change, which is
        // expected to trigger a connection test on save.
        await ConnectAsync(s => s.ApiKey = "old-key");
        var client = host.CreateClient();

        Assert.Contains($"Connected to Gorgias account {Domain}", await PostConfigureAsync(client, "save", ("ApiKey", Config("ApiKey"))));
        Assert.Equal(Domain, (await SettingsAsync()).AccountName);

        //unchanged credentials: saved without a connection test
        var page = await PostConfigureAsync(client, "save");
        Assert.Contains("The settings were saved.", page);
        Assert.DoesNotContain("Connected to Gorgias account", page);
    }

    [Fact]
    public async Task DisconnectClearsTheCredentialsAndLogsIt()
    {
        // Account name and tested time are filled in first so the test can see that disconnecting
        // clears them.
        await ConnectAsync(s => { s.AccountName = Domain; s.ConnectionTestedOnUtc = DateTime.UtcNow; });

        Assert.Contains("Disconnected from Gorgias.", await PostConfigureAsync(host.CreateClient(), "disconnect"));
        var settings = await SettingsAsync();
        Assert.Equal(("", "", (DateTime?)null), (settings.ApiKey, settings.AccountName, settings.ConnectionTestedOnUtc));
        Assert.Equal("Gorgias disconnected", (await LastLogAsync(GorgiasLogType.Connection)).Message);
        await ConnectAsync();
    }

    [Fact]
    public async Task LicenceGuardedAdminJobsStopAtTheRefusal()
    {
        await ConnectAsync(s => s.Enabled = s.CustomerSyncEnabled = true);
        // The message CheckLicenseAsync gives here is the refusal that every guarded action below
        // must echo.
        var refusal = await host.InScopeAsync(sp => Get<IGorgiasService>(sp).CheckLicenseAsync());
        // Snapshot of server-side counts, compared at the end to prove that no refused job reached
        // Gorgias.
        var counts = (host.Gorgias.Integrations.Count, host.Gorgias.Customers.Count);
        var client = host.CreateClient();

        Assert.Contains($"Could not create the integration in Gorgias: {refusal}", await PostConfigureAsync(client, "createingorgias"));
        // Each JSON endpoint is posted with an empty body and must answer success false with the
        // refusal in its message.
        foreach (var url in new[] { "GorgiasSettings/ManualRunTask", "GorgiasCustomerSync/RunTask", "GorgiasCustomerSync/SyncNow?customerId=2" })
        {
            var json = JObject.Parse(await (await client.PostAsync("/Admin/" + url, null)).Content.ReadAsStringAsync());
            Assert.False((bool)json["success"]);
            Assert.Contains(refusal, (string)json["message"]);
        }
        Assert.Equal(counts, (host.Gorgias.Integrations.Count, host.Gorgias.Customers.Count));
    }

    [Fact]
    public async Task ClientCreatesTheIntegrationAndTheWidget()
    {
        // A fresh sidebar token makes the header value unique to this run.
        var settings = await ConnectAsync(s => s.SidebarToken = GorgiasDefaults.GenerateToken());
        var (service, store, http) = await host.InScopeAsync(async sp => (Get<IGorgiasService>(sp), await StoreAsync(sp), Get<GorgiasHttpClient>(sp)));
        var connection = service.CreateConnection(settings, 1);
        var (header, token) = (GorgiasDefaults.SidebarTokenHeader, settings.SidebarToken);
        // The integration points at the store's sidebar endpoint with the token in a header. The
        // token is also passed on its own, and the assertion after the call requires the recorded
        // RequestBody not to contain it, although the server still stores it.
        var integration = await http.CreateHttpIntegrationAsync(connection,
            new() { Http = new() { Url = service.GetEndpointUrl(store, GorgiasDefaults.SidebarPath), Method = "POST", Headers = new() { [header] = token } } }, token);
        Assert.True(integration.Data?.Id > 0, integration.Error);
        Assert.DoesNotContain(token, integration.RequestBody);
        var stored = host.Gorgias.Integrations.Single(i => (long)i["id"] == integration.Data.Id);
        // For store 1 the endpoint URL must be the store URL followed by gorgias/sidebar.
        Assert.Equal((store.Url + "gorgias/sidebar", token), ((string)stored["http"]["url"], (string)stored["http"]["headers"][header]));

        // BuildWidgetTemplate is private and static, so reflection calls it with the admin order
        // list URL. The result must be a JObject template that contains the order_total
        // placeholder.
        var template = (JObject)typeof(GorgiasService).GetMethod("BuildWidgetTemplate", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [store.Url + GorgiasDefaults.AdminOrderListPath]);
        Assert.Contains("{{this.order_total}}", template.ToString());
        var widget = await http.CreateWidgetAsync(connection, new() { IntegrationId = integration.Data.Id, Template = template });
        Assert.True(widget.Data?.Id > 0, widget.Error);
        stored = host.Gorgias.Widgets.Single(w => (long)w["id"] == widget.Data.Id);
        // The server keeps the widget's integration id, and the template must survive unchanged,
        // compared token by token with DeepEquals.
        Assert.Equal((integration.Data.Id, true), ((long)stored["integration_id"], JToken.DeepEquals(template, stored["template"])));
    }

    [Fact]
    public async Task SyncCreatesThenLeavesUnchangedThenUpdatesTheGorgiasCustomer()
    {
        // With customer data off, the first sync must send no data object. The prefix shows up in
        // external_id.
        var settings = await ConnectAsync(s => { s.ExternalIdPrefix = "shop1-"; s.SyncCustomerData = false; });
        // A phone number is given so the sync must send a phone channel after the email channel.
        var customer = await NewCustomerAsync(Registered, Email(), "+1 212 555 0177");

        var (result, record) = await SyncAsync(customer);
        Assert.True(result.Success && !result.Unchanged, result.Error);
        var gorgias = GorgiasCustomer(customer.Email);
        Assert.Equal((GorgiasSyncStatus.Synced, (long?)gorgias["id"]), (record.Status, record.GorgiasCustomerId));
        // The external id is the prefix plus the nop customer id, so customer 57 becomes shop1-57,
        // and the name joins the first and last names.
        Assert.Equal(($"shop1-{customer.Id}", "Tess Three", false), ((string)gorgias["external_id"], (string)gorgias["name"], gorgias.ContainsKey("data")));
        Assert.Equal(new[] { "email:" + customer.Email, "phone:+1 212 555 0177" }, gorgias["channels"].Select(c => $"{c["type"]}:{c["address"]}"));

        (result, _) = await SyncAsync(customer);
        Assert.True(result.Success && result.Unchanged);

        // Turning customer data on and renaming the customer makes the next sync send a real
        // change: the new name and data.customer_id.
        await host.SaveSettingsAsync(s => s.SyncCustomerData = true);
        customer.FirstName = "Tessa";
        await UpdateAsync(customer);
        (result, _) = await SyncAsync(customer);
        Assert.True(result.Success && !result.Unchanged, result.Error);
        gorgias = GorgiasCustomer(customer.Email);
        Assert.Equal(("Tessa Three", customer.Id), ((string)gorgias["name"], (int)gorgias["data"]["customer_id"]));

        //a Gorgias customer with that email is updated, not duplicated
        customer = await NewCustomerAsync(Registered, Email());
        var existing = await host.InScopeAsync(sp => Get<GorgiasHttpClient>(sp).CreateCustomerAsync(Get<IGorgiasService>(sp).CreateConnection(settings, 1),
            new() { Email = customer.Email, Name = "Someone", Channels = [new() { Type = "email", Address = customer.Email }] }));
        (result, record) = await SyncAsync(customer);
        gorgias = GorgiasCustomer(customer.Email);
        // The record adopts the existing Gorgias id, and the sync overwrites its name and external
        // id.
        Assert.Equal((existing.Data.Id, "Tess Three", $"shop1-{customer.Id}"), (record.GorgiasCustomerId.Value, (string)gorgias["name"], (string)gorgias["external_id"]));
    }

    [Fact]
    public async Task SyncSkipsGuestsCustomersWithoutEmailAndDeletedOnes()
    {
        // With guest sync off, guests must be skipped with their own reason.
        await ConnectAsync(s => s.SyncGuests = false);
        var guest = await NewCustomerAsync(NopCustomerDefaults.GuestsRoleName, Email());
        var deleted = await NewCustomerAsync(Registered, Email());
        // The flag is saved so the sync reads the customer as deleted from the database.
        deleted.Deleted = true;
        await UpdateAsync(deleted);

        // Each case is paired with the exact LastError the skipped record must carry; the customer
        // without email is created inline with a null email.
        foreach (var (customer, reason) in new[] { (guest, "Guests are not synced."), (await NewCustomerAsync(Registered, null), "The customer has no email."), (deleted, "The customer no longer exists.") })
        {
            var (result, record) = await SyncAsync(customer);
            Assert.True(result.Skipped && !result.Success);
            Assert.Equal((GorgiasSyncStatus.Skipped, reason), (record.Status, record.LastError));
        }
        // Neither the guest nor the deleted customer may appear on the server.
        Assert.DoesNotContain(host.Gorgias.Customers, c => (string)c["email"] == guest.Email || (string)c["email"] == deleted.Email);
    }

    [Fact]
    public async Task ServerErrorsRetryByTheDelaysThenAbandonTheRecord()
    {
        // A limit of two attempts makes the second failure final.
        await ConnectAsync(s => s.MaxSyncAttempts = 2);
        var customer = await NewCustomerAsync(Registered, Email());
        // Every server request now fails until the finally block switches it back.
        host.Gorgias.Unavailable = true;
        try
        {
            var (result, record) = await SyncAsync(customer);
            // A server error is neither a success nor a connection problem, so it counts as an
            // attempt.
            Assert.False(result.Success || result.IsConnectionProblem);
            Assert.Equal((GorgiasSyncStatus.Failed, 1), (record.Status, record.Attempts));
            var delay = GorgiasDefaults.RetryDelays[0];
            // The next attempt is about the first retry delay from now. The one-minute window
            // below the delay absorbs the time spent between the sync and this check.
            Assert.InRange(record.NextAttemptOnUtc!.Value - DateTime.UtcNow, delay - TimeSpan.FromMinutes(1), delay);

            (_, record) = await SyncAsync(customer);
            // The second failure reaches MaxSyncAttempts, so the record is abandoned with no next
            // attempt.
            Assert.Equal((GorgiasSyncStatus.Abandoned, 2, (DateTime?)null), (record.Status, record.Attempts, record.NextAttemptOnUtc));
        }
        finally
        {
            host.Gorgias.Unavailable = false;
        }
    }

    [Fact]
    public async Task WrongKeyOrRateLimitPostponesTheRecordAndStopsTheStoreBatch()
    {
        var first = await NewCustomerAsync(Registered, Email());
        var second = await NewCustomerAsync(Registered, Email());
        //a wrong key, then a rate limit (on its own subdomain, so the client's slot delay stays off the other tests' connection)
        foreach (var (key, subdomain, perMinute, delay) in new[] { ("wrong-key", Domain, 0, GorgiasDefaults.ConnectionProblemDelay), (Config("ApiKey"), "t3-limited", 1, TimeSpan.FromMinutes(2)) })
        {
            // Tuple assignment sets key and subdomain together, and the enabled flags let the
            // store batch run.
            await ConnectAsync(s => { (s.ApiKey, s.Subdomain) = (key, subdomain); s.Enabled = s.CustomerSyncEnabled = true; });
            host.Gorgias.RequestsPerMinute = perMinute;
            try
            {
                var run = await host.InScopeAsync(async sp =>
                {
                    foreach (var customer in new[] { first, second })
                    {
                        var queued = await Get<IGorgiasCustomerSyncService>(sp).QueueCustomerAsync(customer, 1, GorgiasSyncSource.Admin);
                        // Both records are backdated one second apart with the first one earlier;
                        // the assertions expect only the first to be processed.
                        queued.UpdatedOnUtc = new DateTime(2000, 1, 1, 0, 0, customer == first ? 0 : 1);
                        await Get<IRepository<GorgiasCustomerSync>>(sp).UpdateAsync(queued, false);
                    }
                    var (service, runResult) = (Get<IGorgiasService>(sp), new GorgiasRunResult());
                    // SyncCustomersPerStoreAsync is private, so reflection calls it for store 1
                    // with a fresh run result that collects Processed and Errors.
                    await (Task)typeof(GorgiasService).GetMethod("SyncCustomersPerStoreAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
                        .Invoke(service, [await StoreAsync(sp), runResult, false]);
                    return runResult;
                });
                var (postponed, waiting) = (await RecordAsync(first.Id), await RecordAsync(second.Id));
                // One processed record and one error. The first record goes back to Queued with
                // zero attempts, so a postponement does not count against MaxSyncAttempts.
                Assert.Equal((1, 1, GorgiasSyncStatus.Queued, 0), (run.Processed, run.Errors.Count, postponed.Status, postponed.Attempts));
                // Postponed at least 50 seconds out and no later than the case's delay.
                Assert.InRange(postponed.NextAttemptOnUtc!.Value - DateTime.UtcNow, TimeSpan.FromSeconds(50), delay);
                // The second record keeps no next attempt and its backdated timestamp, which shows
                // the batch stopped before reaching it.
                Assert.Equal(((DateTime?)null, 2000), (waiting.NextAttemptOnUtc, waiting.UpdatedOnUtc.Year));
                // The connection log must cite the postponement together with the record's
                // LastError.
                Assert.Contains($"postponed: {postponed.LastError}", (await LastLogAsync(GorgiasLogType.Connection)).Message);
            }
            finally
            {
                host.Gorgias.RequestsPerMinute = 0;
            }
        }
        // Restores the main key and subdomain for the other tests.
        await ConnectAsync();
    }

    [Fact]
    public async Task OrderQuestionTicketAndActionNotesLandInGorgias()
    {
        var settings = await ConnectAsync(s => s.Enabled = s.OrderQuestionEnabled = true);
        await host.InScopeAsync(async sp =>
        {
            var (service, store) = (Get<IGorgiasService>(sp), await StoreAsync(sp));
            // Order 2 and customer 2 come from the data the host seeds.
            var order = await Get<IOrderService>(sp).GetOrderByIdAsync(2);
            var jane = await Get<ICustomerService>(sp).GetCustomerByIdAsync(2);
            var tickets = host.Gorgias.Tickets.Count;
            var (ticketId, error, _) = await service.CreateOrderQuestionTicketAsync(order, jane, "Order #1002", "Where is my order?", store);
            // Behind the licence check the service returns no ticket id, the refusal as its error,
            // and creates no ticket.
            Assert.Equal(((long?)null, await service.CheckLicenseAsync(), tickets), (ticketId, error, host.Gorgias.Tickets.Count));

            //the ticket the service builds past the check, sent by the client
            var sender = new GorgiasTicketCustomer { Email = jane.Email, Name = "Jane Doe" };
            // The same kind of ticket is sent straight through the client, bypassing the check.
            var response = await Get<GorgiasHttpClient>(sp).CreateTicketAsync(service.CreateConnection(settings, 1), new()
            {
                Customer = sender, Channel = "email", Subject = "Order #1002", Tags = [new() { Name = "order-question" }, new() { Name = "nop" }],
                Messages = [new() { Channel = "email", Public = true, Sender = sender, BodyText = "Where is my order?" }]
            });
            Assert.True(response.Data?.Id > 0, response.Error);
            var (id, ticket) = (response.Data.Id, Ticket(response.Data.Id));
            Assert.Equal((jane.Email, "order-question,nop", "Where is my order?"),
                ((string)ticket["customer"]["email"], string.Join(",", ticket["tags"].Select(t => t["name"])), (string)ticket["messages"].Single()["body_text"]));

            // A null result means the note was added; it must be the ticket's last message, on the
            // internal-note channel and not public.
            Assert.Null(await service.CreateInternalNoteAsync(settings, 1, id, "Checked by t3"));
            var note = Ticket(id)["messages"].Last();
            Assert.Equal(("Checked by t3", "internal-note", false), ((string)note["body_text"], (string)note["channel"], (bool)note["public"]));
            // An unknown ticket id yields an error string carrying HTTP 404 instead of an
            // exception.
            Assert.Contains("HTTP 404", await service.CreateInternalNoteAsync(settings, 1, 999999, "lost"));
            // InScopeAsync needs a result, so a dummy zero is returned.
            return 0;
        });
    }

    /// <summary>
    /// Applies host.Connect and then the optional change inside one save and returns the saved
    /// settings; called with no argument it restores the plain connection.
    /// </summary>
    private Task<GorgiasSettings> ConnectAsync(Action<GorgiasSettings> change = null) => host.SaveSettingsAsync(s => { host.Connect(s); change?.Invoke(s); });

    private static T Get<T>(IServiceProvider services) => services.GetRequiredService<T>();

    private static Task<Store> StoreAsync(IServiceProvider services) => Get<IStoreService>(services).GetStoreByIdAsync(1);

    /// <summary>
    /// A GUID keeps every email unique, so Single lookups by email on the shared server never match
    /// another test's customer.
    /// </summary>
    private static string Email() => $"t3-{Guid.NewGuid():N}@example.com";

    /// <summary>
    /// Reads the key from the GorgiasStandIn configuration section of the host.
    /// </summary>
    private string Config(string key) => Get<IConfiguration>(host.Services)["GorgiasStandIn:" + key];

    /// <summary>
    /// Single throws if the id matches no ticket or more than one.
    /// </summary>
    private JObject Ticket(long id) => host.Gorgias.Tickets.Single(t => (long)t["id"] == id);

    private JObject GorgiasCustomer(string email) => host.Gorgias.Customers.Single(c => (string)c["email"] == email);

    private Task<GorgiasSettings> SettingsAsync() => host.InScopeAsync(sp => Get<ISettingService>(sp).LoadSettingAsync<GorgiasSettings>());

    private Task<GorgiasCustomerSync> RecordAsync(int customerId) => host.InScopeAsync(sp => Get<IGorgiasCustomerSyncService>(sp).GetByCustomerIdAsync(customerId));

    /// <summary>
    /// The newest log entry of the type, chosen by the highest Id; null if there are none.
    /// </summary>
    private Task<GorgiasLog> LastLogAsync(GorgiasLogType type) => host.InScopeAsync(async sp =>
        (await Get<IGorgiasLogService>(sp).SearchAsync(logTypeId: (int)type)).MaxBy(log => log.Id));

    /// <summary>
    /// Returns a dummy zero because the scope helper needs a result.
    /// </summary>
    private Task<int> UpdateAsync(Customer customer) => host.InScopeAsync(async sp => { await Get<ICustomerService>(sp).UpdateCustomerAsync(customer); return 0; });

    private Task<Customer> NewCustomerAsync(string role, string email, string phone = null) => host.InScopeAsync(async sp =>
    {
        // The first and last names here are the ones the sync assertions expect in the Gorgias
        // name.
        var (customers, customer) = (Get<ICustomerService>(sp), new Customer { Email = email, FirstName = "Tess", LastName = "Three", Phone = phone, LanguageId = 1 });
        await customers.InsertCustomerAsync(customer);
        // The role is looked up by system name and mapped, which makes the customer a guest or a
        // registered customer.
        await customers.AddCustomerRoleMappingAsync(new() { CustomerId = customer.Id, CustomerRoleId = (await customers.GetCustomerRoleBySystemNameAsync(role)).Id });
        return customer;
    });

    //syncs the customer's queue record (queued first if it has none) behind the licence check
    private Task<(GorgiasSyncResult, GorgiasCustomerSync)> SyncAsync(Customer customer) => host.InScopeAsync(async sp =>
    {
        var (service, syncs) = (Get<IGorgiasService>(sp), Get<IGorgiasCustomerSyncService>(sp));
        var settings = await Get<ISettingService>(sp).LoadSettingAsync<GorgiasSettings>(1);
        // Reuses the customer's existing queue record so repeated calls build on its attempts, or
        // queues a new one for store 1.
        var record = await syncs.GetByCustomerIdAsync(customer.Id) ?? await syncs.QueueCustomerAsync(customer, 1, GorgiasSyncSource.Admin);
        // SyncRecordAsync is private and is called through HostFixture.CallAsync with the record,
        // settings, store 1 and a fresh connection.
        var result = await HostFixture.CallAsync<GorgiasSyncResult>(service, "SyncRecordAsync", record,
            settings, await StoreAsync(sp), service.CreateConnection(settings, 1), false);
        // The record is reloaded so the caller sees the status, attempts and error that the sync
        // wrote.
        return (result, await syncs.GetByIdAsync(record.Id));
    });

    //posts the Configure form as shown, with the given values and button, and returns the page it leads to
    private static async Task<string> PostConfigureAsync(HttpClient client, string button, params (string, string)[] values)
    {
        // Loading the page first means the post carries the current saved values and hidden
        // inputs.
        var page = await client.GetStringAsync("/Admin/GorgiasSettings/Configure");
        // Singleline lets the lazy match span newlines, capturing only the first post form's
        // contents.
        var form = Regex.Match(page, "<form method=\"post\">(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
        IEnumerable<(string, string)> Fields(string pattern) => Regex.Matches(form, pattern, RegexOptions.Singleline)
            .Select(m => (m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value)));
        // Yields an empty string when the attribute is missing.
        string Attr(string tag, string name) => WebUtility.HtmlDecode(Regex.Match(tag, $" {name}=\"([^\"]*)\"").Groups[1].Value);
        // Mimics a browser: unchecked checkboxes are dropped, and textareas and each select's
        // selected option are added. Fields named in values are removed and replaced by the given
        // pairs, and the button's name is posted as its own value.
        var fields = Regex.Matches(form, "<input [^>]*>").Select(m => m.Value).Where(tag => !tag.Contains("checkbox") || tag.Contains("checked="))
            .Select(tag => (Attr(tag, "name"), Attr(tag, "value")))
            .Concat(Fields("<textarea [^>]*name=\"([^\"]*)\">\r?\n?(.*?)</textarea>"))
            .Concat(Fields("<select [^>]*name=\"([^\"]*)\">.*?<option selected=\"selected\" value=\"([^\"]*)\""))
            .Where(field => values.All(value => value.Item1 != field.Item1)).Concat(values).Append((button, button));
        var response = await client.PostAsync("/Admin/GorgiasSettings/Configure", new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Item1, f.Item2))));
        // The post must answer 200 OK so the returned page can be checked for its messages.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Decoding lets the callers' assertions match plain text, such as parentheses, without
        // HTML entities.
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }
}
