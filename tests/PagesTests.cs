/*
 * Drives the plugin's admin pages, its storefront question page and its widget zones over HTTP
 * against the shared host, as a browser would. Pages are fetched, and fields such as the
 * antiforgery token are scraped from the HTML with regular expressions, then posted back.
 * Redirects are not followed, so tests read the Location header to check where an action leads.
 * State is prepared through scoped services and restored in finally blocks where later tests
 * depend on it. Many assertions expect the licence refusal text on the pages.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.Gorgias;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Logger;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;

namespace Gorgias.Tests;

/// <summary>The admin pages, the ask-about-order page and the widgets, through HTTP on the example host</summary>
[Collection("host")]
public class PagesTests(HostFixture host)
{
    /// <summary>
    /// Route prefixes of the three admin controllers, plus the configure page. Every successful
    /// configure post is expected to redirect back to Cfg.
    /// </summary>
    private const string Conf = "/Admin/GorgiasSettings/", Cfg = Conf + "Configure", Sync = "/Admin/GorgiasCustomerSync/", Log = "/Admin/GorgiasLog/";
    /// <summary>
    /// Refusal is the text the licence refusal shows; Ask is the question page for order 1.
    /// </summary>
    private const string Refusal = "trial period has expired", Ask = "/gorgias/ask-about-order/1";

    /// <summary>
    /// Automatic redirects are off, so responses keep their redirect status and Location header for
    /// GoAsync.
    /// </summary>
    private HttpClient Client() => host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    private Task Scope(Func<IServiceProvider, Task> action) => host.InScopeAsync<object>(async sp => { await action(sp); return null; });

    private static async Task<string> PageAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The body is HTML-decoded so assertions can use plain characters. Tags are stripped
        // before the raw-key check, so attribute values and links do not count as visible text.
        var html = WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
        //no resource key shows raw
        Assert.DoesNotMatch(@"\b(Admin|Plugins|EvmeVia|MelveVo|DirectMessage|Enums)\.\w+\.\w+", Regex.Replace(html, "<[^>]*>", " "));
        return html;
    }

    /// <summary>
    /// Adds the antiforgery token scraped from the given page, so that page must have been fetched
    /// with the same client.
    /// </summary>
    private static Task<HttpResponseMessage> PostAsync(HttpClient client, string url, string html, params (string, string)[] fields) =>
        client.PostAsync(url, new FormUrlEncodedContent(fields.Append(("__RequestVerificationToken", Value(html, "__RequestVerificationToken", "name")))
            .Select(f => KeyValuePair.Create(f.Item1, f.Item2))));

    private static async Task<JsonNode> JsonAsync(HttpClient client, string url, string html, params (string, string)[] fields)
    {
        var response = await PostAsync(client, url, html, fields);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Returns null when the response has no Location, so it can be compared with an expected
    /// redirect target.
    /// </summary>
    private static async Task<string> GoAsync(Task<HttpResponseMessage> response) => (await response).Headers.Location?.ToString();

    /// <summary>
    /// Finds the value attribute of the element with the given id, or name. The id must come before
    /// value in the same tag, and an empty string is returned when nothing matches.
    /// </summary>
    private static string Value(string html, string id, string by = "id") => Regex.Match(html, $"{by}=\"{id}\"[^>]* value=\"([^\"]*)\"").Groups[1].Value;

    /// <summary>Posts the Configure form as shown, with the changes (null: left out)</summary>
    private async Task<string> ConfigurePostAsync(HttpClient client, params (string Name, string Value)[] changes)
    {
        var html = await PageAsync(client, Cfg);
        // Only the first plain post form on the page is read.
        var form = Regex.Match(html, "<form method=\"post\">(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
        var fields = new Dictionary<string, string>();
        // Unchecked checkboxes are skipped, as a browser skips them. TryAdd keeps the first input
        // with a given name, so a ticked checkbox wins over the hidden false field that follows
        // it.
        foreach (Match input in Regex.Matches(form, "<input [^>]*>"))
            if (!input.Value.Contains("checkbox") || input.Value.Contains("checked"))
                fields.TryAdd(Regex.Match(input.Value, " name=\"([^\"]*)\"").Groups[1].Value, Regex.Match(input.Value, " value=\"([^\"]*)\"").Groups[1].Value);
        // One pattern covers both textareas and selects. A match fills only groups 1–2 or only
        // groups 3–4, so concatenating them gives the name and value of whichever matched. A
        // select with no selected option is not posted.
        foreach (Match field in Regex.Matches(form, "<textarea [^>]*name=\"([^\"]*)\"[^>]*>\r?\n?(.*?)</textarea>|<select [^>]*name=\"([^\"]*)\".*?selected=\"selected\" value=\"([^\"]*)\"", RegexOptions.Singleline))
            fields[field.Groups[1].Value + field.Groups[3].Value] = field.Groups[2].Value + field.Groups[4].Value;
        foreach (var change in changes)
            fields[change.Name] = change.Value;

        // Fields set to null by a change are dropped here, which is how an override checkbox gets
        // unticked.
        var response = await PostAsync(client, Cfg, html, fields.Where(f => f.Value != null).Select(f => (f.Key, f.Value)).ToArray());
        // A successful post redirects back to configure, and the reloaded page is returned so the
        // outcome can be checked.
        Assert.Equal(Cfg, response.Headers.Location?.ToString());
        return await PageAsync(client, Cfg);
    }

    [Fact]
    public async Task ConfigurePageShowsTheSettingsAndASaveChangesThem()
    {
        // The plugin is enabled with empty API credentials before the page is read.
        var settings = await host.SaveSettingsAsync(s => { s.Enabled = true; s.Subdomain = s.ApiUsername = s.ApiKey = ""; });
        var client = Client();
        var html = await PageAsync(client, Cfg);
        Assert.Contains(settings.SidebarToken, html);
        // The store table row shows the store name, its sidebar URL and the store URL.
        Assert.Contains("<td>Demo store</td><td>http://localhost/gorgias/sidebar</td><td>http://localhost/</td>", html);
        Assert.Contains(Refusal, html);
        //the curl example sends a whole JSON body; a localized action URL template takes the URL in its placeholder
        Assert.NotNull(JsonNode.Parse(Regex.Match(html, "-d '(.*?)'", RegexOptions.Singleline).Groups[1].Value));
        // A changed ActionsUrlTmpl is added, then reset to the bare {0} in finally so later page
        // loads show the plain URL again.
        await Scope(sp => sp.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(
            new Dictionary<string, string> { ["Plugins.MelveVo.Gorgias.ActionsUrlTmpl"] = "POST {0}" }));
        try
        {
            Assert.Contains("<code>POST http://localhost/gorgias/actions/cancel-order</code>", await PageAsync(client, Cfg));
        }
        finally
        {
            await Scope(sp => sp.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(
                new Dictionary<string, string> { ["Plugins.MelveVo.Gorgias.ActionsUrlTmpl"] = "{0}" }));
        }

        // An empty subject template is saved as empty, and the page then shows the default subject
        // instead.
        html = await ConfigurePostAsync(client, ("save", ""), ("SidebarOrdersCount", "9"), ("OrderQuestionSubjectTemplate", ""));
        Assert.Contains("The settings were saved.", html);
        Assert.Equal("9", Value(html, "SidebarOrdersCount"));
        Assert.Equal(GorgiasDefaults.DefaultOrderQuestionSubjectTemplate, Value(html, "OrderQuestionSubjectTemplate"));
    }

    [Fact]
    public async Task StoreScopeSaveWritesOrDeletesTheStoreOverride()
    {
        // All stores hold 5. A new store is inserted and admin customer 1 is scoped to it, so the
        // configure page edits that store's values.
        await host.SaveSettingsAsync(s => s.SidebarOrdersCount = 5);
        var store = new Store { Name = "Second store", Url = "http://second.example/" };
        Task ScopeToAsync(int storeId) => Scope(async sp => await sp.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(
            await sp.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(1), NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute, storeId));
        // True when a store-specific SidebarOrdersCount setting exists for the new store.
        Task<bool> OverriddenAsync() => host.InScopeAsync(sp =>
            sp.GetRequiredService<ISettingService>().SettingExistsAsync(new GorgiasSettings(), s => s.SidebarOrdersCount, store.Id));
        await Scope(sp => sp.GetRequiredService<IRepository<Store>>().InsertAsync(store, false));
        await ScopeToAsync(store.Id);
        try
        {
            var client = Client();
            var html = await PageAsync(client, Cfg);
            Assert.Contains("name=\"SidebarOrdersCount_OverrideForStore\"", html);
            // In store scope, the store table does not list the first store.
            Assert.DoesNotContain("Demo store", Regex.Match(html, "<table.*?</table>", RegexOptions.Singleline).Value);

            // Ticking the override saves 3 as a store-level setting.
            html = await ConfigurePostAsync(client, ("save", ""), ("SidebarOrdersCount", "3"), ("SidebarOrdersCount_OverrideForStore", "true"));
            Assert.True(await OverriddenAsync());
            Assert.Equal("3", Value(html, "SidebarOrdersCount"));

            // Posting without the override field deletes the store-level setting, and the page
            // falls back to the value 5 of all stores.
            html = await ConfigurePostAsync(client, ("save", ""), ("SidebarOrdersCount_OverrideForStore", null));
            Assert.False(await OverriddenAsync());
            Assert.Equal("5", Value(html, "SidebarOrdersCount"));
        }
        finally
        {
            // Returns the admin to all-stores scope and removes the added store.
            await ScopeToAsync(0);
            await Scope(sp => sp.GetRequiredService<IRepository<Store>>().DeleteAsync(store, false));
        }
    }

    [Fact]
    public async Task RegenerateButtonsChangeTheTokens()
    {
        var client = Client();
        var html = await PageAsync(client, Cfg);
        var (sidebar, actions) = (Value(html, "SidebarToken"), Value(html, "ActionsToken"));

        html = await ConfigurePostAsync(client, ("regeneratesidebartoken", ""));
        Assert.Contains("A new token was created.", html);
        // sidebar is reassigned inside the assertion. The new value is compared to the old one and
        // kept, so the next step can check that regenerating the actions token leaves it
        // unchanged.
        Assert.NotEqual(sidebar, sidebar = Value(html, "SidebarToken"));
        Assert.Equal(actions, Value(html, "ActionsToken"));

        html = await ConfigurePostAsync(client, ("regenerateactionstoken", ""));
        Assert.NotEqual(actions, Value(html, "ActionsToken"));
        Assert.Equal(sidebar, Value(html, "SidebarToken"));

        //the helper behind the buttons is no action of its own
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(Conf + "RegenerateToken?storeScope=0&actions=false")).StatusCode);
    }

    [Fact]
    public async Task TestSidebarShowsTheJsonOfJane()
    {
        await host.SaveSettingsAsync(s => s.SidebarOrdersCount = 5);
        var client = Client();
        var html = await PageAsync(client, Cfg);
        // The email is posted with spaces, capitals and a suffix in parentheses. The returned JSON
        // holds the lower-cased address with order 1001.
        var json = await JsonAsync(client, Conf + "TestSidebar", html, ("email", " Jane.Doe@example.com (Primary)"));
        Assert.True((bool)json["success"]);
        Assert.StartsWith("Status 200 in", (string)json["message"]);
        Assert.Matches("(?s)jane.doe@example.com.*1001", (string)json["json"]);

        // An empty email is answered with a message, not an error status.
        json = await JsonAsync(client, Conf + "TestSidebar", html, ("email", ""));
        Assert.Equal("Please enter an email.", (string)json["message"]);
    }

    [Fact]
    public async Task RestoreDefaultResourcesRestoresAChangedText()
    {
        await Scope(sp => sp.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(
            new Dictionary<string, string> { ["Admin.MelveVo.Plugin.Misc.Gorgias.Configure.Title"] = "Changed title" }));
        var client = Client();
        var html = await PageAsync(client, Cfg);
        // The title resource is changed first so that its restoration can be seen.
        Assert.Contains("<h1>Changed title</h1>", html);

        Assert.Equal(Cfg, await GoAsync(PostAsync(client, Conf + "RestoreDefaultResources", html)));
        html = await PageAsync(client, Cfg);
        Assert.Contains("<h1>Gorgias helpdesk settings</h1>", html);
        Assert.Contains("The default texts were restored.", html);
    }

    [Fact]
    public async Task DebugLogFileCanBeDownloadedAndCleared()
    {
        // Debug info is on only while the line is written. The download below still returns the
        // file after the setting is turned off again.
        await host.SaveSettingsAsync(s => s.showDebugInfo = true);
        await Scope(sp => sp.GetRequiredService<ZENDATRALogger>().LogMessageAsync("pages test line"));
        await host.SaveSettingsAsync(s => s.showDebugInfo = false);
        var client = Client();
        var response = await client.GetAsync(Conf + "GetLogFile");
        Assert.Equal("text/plain", response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("pages test line", await response.Content.ReadAsStringAsync());

        // After clearing, GetLogFile answers with a redirect to configure instead of a file.
        Assert.Equal(Cfg, await GoAsync(client.GetAsync(Conf + "ClearLogFile")));
        Assert.Equal(Cfg, await GoAsync(client.GetAsync(Conf + "GetLogFile")));
    }

    [Fact]
    public async Task ExtendTrialShowsTheRefusal()
    {
        var client = Client();
        Assert.Equal(Cfg, await GoAsync(client.GetAsync(Conf + "ExtendTrial")));
        //the refusal of the renewal, then the licence message of the page
        Assert.Equal(2, Regex.Matches(await PageAsync(client, Cfg), "notification-error\"[^>]*>\\s*[^<]*" + Refusal).Count);
    }

    [Fact]
    public async Task SyncQueuePageListsAndQueuesRecords()
    {
        var client = Client();
        var html = await PageAsync(client, Sync + "List");
        // Customer 2 is queued for store 1 from the admin source.
        var id = await host.InScopeAsync(async sp => (await sp.GetRequiredService<IGorgiasCustomerSyncService>().QueueCustomerAsync(
            await sp.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(2), 1, GorgiasSyncSource.Admin)).Id);

        // The record is the single row for these filters. It shows the customer's full name and
        // the status text for status 10, while status 20 gives no rows for the same email.
        var list = await JsonAsync(client, Sync + "SyncList", html, ("Email", "jane.doe"), ("StatusId", "10"), ("StoreId", "1"), ("Start", "0"), ("Length", "15"));
        var row = Assert.Single(list["data"].AsArray());
        Assert.Equal(id, (int)row["id"]);
        Assert.Equal("Jane Doe", (string)row["customerName"]);
        Assert.Equal("Queued", (string)row["status"]);
        Assert.Equal(0, (int)(await JsonAsync(client, Sync + "SyncList", html, ("StatusId", "20"), ("Email", "jane.doe")))["recordsTotal"]);

        async Task<string> MessageAsync(string action, params (string, string)[] fields) => (string)(await JsonAsync(client, Sync + action, html, fields))["message"];
        // Without selected ids, QueueSelected asks for a selection instead of queuing.
        Assert.Equal("1 customers queued.", await MessageAsync("QueueSelected", ("selectedIds", id.ToString())));
        Assert.Equal("No customers selected.", await MessageAsync("QueueSelected"));
        Assert.Equal("0 customers queued, 0 were already queued.", await MessageAsync("QueueAll", ("storeId", "1"), ("from", DateTime.Now.AddDays(2).ToString("yyyy-MM-dd"))));
        // A from date two days ahead matches no customers. Across all stores, at least one
        // customer, such as customer 2 above, is reported as already queued.
        Assert.Matches(@"^\d+ customers queued, [1-9]\d* were already queued\.$", await MessageAsync("QueueAll", ("storeId", "0")));
    }

    [Fact]
    public async Task LogPagesListViewAndDeleteEntries()
    {
        // The log is cleared first, so the three entries for customer 2 and order 1 are the only
        // ones. Their ids are sorted so that ids[0] is the first entry.
        var ids = await host.InScopeAsync(async sp =>
        {
            var logService = sp.GetRequiredService<IGorgiasLogService>();
            await logService.ClearAsync();
            foreach (var text in new[] { "first", "second", "third" })
                await logService.LogAsync(null, 1, GorgiasLogType.OrderAction, GorgiasLogLevel.Warning, $"Pages {text} entry", "the details", 2, 1);
            return (await logService.SearchAsync()).Select(item => item.Id).Order().ToArray();
        });
        var client = Client();
        var html = await PageAsync(client, Log + "List?customerId=2");
        // The list page preselects the customer from the query string and offers log type 30 as
        // Order action.
        Assert.Contains("<option value=\"30\">Order action</option>", html);
        Assert.Equal("2", Value(html, "CustomerId"));
        async Task<int[]> IdsAsync(params (string, string)[] filter) =>
            (await JsonAsync(client, Log + "LogList", html, filter))["data"].AsArray().Select(row => (int)row["id"]).ToArray();

        // Text, type, customer and order filters together match only the second entry, which shows
        // the customer email and the custom order number 1001.
        var row = Assert.Single((await JsonAsync(client, Log + "LogList", html, ("SearchText", "second"), ("LogTypeId", "30"), ("CustomerId", "2"), ("OrderId", "1")))["data"].AsArray());
        Assert.Equal(ids[1], (int)row["id"]);
        Assert.Equal("jane.doe@example.com", (string)row["customerEmail"]);
        Assert.Equal("1001", (string)row["customOrderNumber"]);
        // No entry matches LogLevelId 30.
        Assert.Empty(await IdsAsync(("LogLevelId", "30")));

        html = await PageAsync(client, Log + $"View/{ids[0]}");
        Assert.Matches("(?s)Pages first entry.*the details", html);
        Assert.Contains(">1001</a>", html);

        // Delete redirects to the list with a success note. DeleteSelected and ClearAll answer
        // with JSON, and their effect is checked through the remaining ids.
        Assert.Equal(Log + "List", await GoAsync(PostAsync(client, Log + "Delete", html, ("id", ids[0].ToString()))));
        Assert.Contains("The log entry was deleted.", await PageAsync(client, Log + "List"));
        await JsonAsync(client, Log + "DeleteSelected", html, ("selectedIds", ids[1].ToString()));
        Assert.Equal(new[] { ids[2] }, await IdsAsync());
        await JsonAsync(client, Log + "ClearAll", html);
        Assert.Empty(await IdsAsync());
    }

    [Fact]
    public async Task AskAboutOrderPageStopsAtTheLicenceRefusal()
    {
        //questions off: back to the order's details; another customer's order: the sign-in challenge
        await host.SaveSettingsAsync(s => { s.Enabled = true; s.OrderQuestionEnabled = false; host.Connect(s); });
        var client = Client();
        Assert.Equal("/orderdetails/1", await GoAsync(client.GetAsync(Ask)));
        Assert.Contains("/Account/Login", await GoAsync(client.GetAsync("/gorgias/ask-about-order/3")));

        //questions on: the licence check refuses the page as well, and no ticket is created
        await host.SaveSettingsAsync(s => s.OrderQuestionEnabled = true);
        // The host's Gorgias service counts tickets, so an unchanged count shows no ticket was
        // sent.
        var tickets = host.Gorgias.Tickets.Count;
        Assert.Equal("/orderdetails/1", await GoAsync(client.GetAsync(Ask)));
        Assert.Equal(tickets, host.Gorgias.Tickets.Count);
    }

    [Fact]
    public async Task HostPagesShowTheWidgetsOrTheLicenceMessage()
    {
        // Every feature is turned on with an app id, and the snippet and hidden pages are left
        // empty. Customer 2 is queued so the customer card has a sync status to show.
        await host.SaveSettingsAsync(s =>
        {
            s.Enabled = s.ChatEnabled = s.OrderQuestionEnabled = s.ActionsEnabled = true;
            s.ChatAppId = "1234";
            s.ChatInstallSnippet = s.ChatHiddenPages = "";
            host.Connect(s);
        });
        await Scope(async sp => await sp.GetRequiredService<IGorgiasCustomerSyncService>().QueueCustomerAsync(
            await sp.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(2), 1, GorgiasSyncSource.Admin));
        var client = Client();
        // Extracts a widget zone's inner HTML, from its data-zone div up to the next zone or the
        // end of the body.
        async Task<string> ZoneAsync(string url, string zone) => Regex.Match(await PageAsync(client, url),
            $"data-zone=\"{zone}\">(.*?)</div>\\s*(<div class=\"widget-zone|</body>)", RegexOptions.Singleline).Groups[1].Value.Trim();

        // Storefront and admin zones show the refusal while the plugin is on. Order 3 belongs to
        // another customer, so its zone stays empty.
        Assert.Contains(Refusal, await ZoneAsync("/", "body_end_html_tag_before"));
        Assert.Contains(Refusal, await ZoneAsync("/orderdetails/1", "orderdetails_page_bottom"));
        Assert.Equal("", await ZoneAsync("/orderdetails/3", "orderdetails_page_bottom"));

        // The customer card shows the queued sync status and links to that customer's log entries.
        var card = await ZoneAsync("/Admin/Customer/Edit/2", "admin_customer_details_block");
        Assert.Contains(Refusal, card);
        Assert.Contains("<th>Sync status</th><td>Queued</td>", card);
        Assert.Contains(Log + "List?customerId=2", card);

        // The order card links to a helpdesk search for the customer's encoded email and to the
        // order's log entries.
        card = await ZoneAsync("/Admin/Order/Edit/1", "admin_order_details_block");
        Assert.Contains("search?q=jane.doe%40example.com", card);
        Assert.Contains(Log + "List?orderId=1", card);

        //no chat, no actions and no log: the zones stay empty
        await host.SaveSettingsAsync(s => s.ChatEnabled = s.ActionsEnabled = false);
        await Scope(sp => sp.GetRequiredService<IGorgiasLogService>().ClearAsync());
        Assert.Equal("", await ZoneAsync("/", "body_end_html_tag_before"));
        Assert.Equal("", await ZoneAsync("/Admin/Order/Edit/1", "admin_order_details_block"));
    }
}
