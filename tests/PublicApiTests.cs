/*
 * Integration tests drive the plugin's public Gorgias endpoints through the host fixture's HTTP
 * client, and call the sidebar, order-action and log services directly inside the fixture's
 * scopes. Most tests load store 1's settings into memory with a fixed baseline and run actions on
 * a fresh copy of a seeded order, so the seeded data stays as it was. Each copy is soft-deleted
 * again in a finally block. The endpoint test instead saves real settings and restores a snapshot
 * afterwards. Checks cover HTTP status and JSON values, action responses, order notes, queued
 * mail, and log entries written since each test's start time.
 */
using System.Reflection;
using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Misc.Gorgias;
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Caching;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Stores;
using A = MelveVo.Plugin.Misc.Gorgias.Domain.GorgiasOrderAction;
using Context = (Nop.Core.Domain.Stores.Store Store, MelveVo.Plugin.Misc.Gorgias.GorgiasSettings Settings);

namespace Gorgias.Tests;

// J24–J30: ping, sidebar and the five order actions Gorgias calls
[Collection("host")]
public class PublicApiTests(HostFixture host)
{
    /// <summary>
    /// Jane is the email of the seeded registered customer whose orders the sidebar assertions
    /// expect; Agent is the agent name every action request carries.
    /// </summary>
    private const string Jane = "jane.doe@example.com", Agent = "agent@example.com";
    /// <summary>
    /// The endpoint test saves these two tokens into the settings, so they are the only valid
    /// credentials for its HTTP calls.
    /// </summary>
    private const string SidebarToken = "t4-sidebar", ActionsToken = "t4-actions";
    /// <summary>
    /// The leading slash makes each path root-relative when it is used as a request URI.
    /// </summary>
    private const string Ping = "/" + GorgiasDefaults.PingPath, Cancel = "/" + GorgiasDefaults.CancelOrderPath;

    // A GET (a POST with content) on the host: asserts the status and the value under the key
    private async Task<JObject> Answers(string path, string token, int status, string key, string value, bool bearer = false, HttpContent content = null)
    {
        var request = new HttpRequestMessage(content is null ? HttpMethod.Get : HttpMethod.Post, path) { Content = content };
        // A bearer call sends the token in the Authorization header; otherwise it goes in the
        // plugin's own header, and a null token sends no credential at all, which is how the
        // missing-token case is made.
        if (bearer)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        else if (token is not null)
            request.Headers.Add(GorgiasDefaults.TokenHeaderName, token);
        var response = await host.CreateClient().SendAsync(request);
        // Every answer is parsed as JSON, so a non-JSON body fails the test here, before the
        // assertion.
        var json = JObject.Parse(await response.Content.ReadAsStringAsync());
        // The (string) cast turns a JSON boolean into "False" or "True", which is why callers
        // compare the success key against "False".
        Assert.Equal((status, value), ((int)response.StatusCode, (string)json[key]));
        return json;
    }

    private Task<T> In<T>(Func<IServiceProvider, Task<T>> action) => host.InScopeAsync(action);

    /// <summary>
    /// Adapts an action that returns nothing to the value-returning scope helper by returning a
    /// dummy 0, resolving T from the scope's provider.
    /// </summary>
    private Task Run<T>(Func<T, Task> action) => host.InScopeAsync(async sp => { await action(sp.GetRequiredService<T>()); return 0; });

    // Store 1 and its settings as the authorizer loads them, changed in memory only
    private Task<Context> ContextAsync(Action<GorgiasSettings> change = null) => In(async sp =>
    {
        var s = await sp.GetRequiredService<ISettingService>().LoadSettingAsync<GorgiasSettings>(1);
        // Every action permission is switched on and the optional behaviours are switched off, so
        // each test starts from the same baseline whatever is stored; change then applies that
        // test's own tweaks.
        s.AllowCancelOrder = s.AllowRefund = s.AllowPartialRefund = s.AllowResendOrderConfirmation = s.AllowAddOrderNote = true;
        s.AllowOfflineRefund = s.ActionsPostInternalNote = s.SidebarSearchAllStores = false;
        // All is needed because the assertions look for both success and refusal log entries.
        s.LogMode = IntegrationLogMode.All;
        change?.Invoke(s);
        return (await sp.GetRequiredService<IStoreService>().GetStoreByIdAsync(1), s);
    });

    // A copy of a seeded order, older than all; the test soft-deletes it again
    private Task<Order> CopyAsync(int seededId) => In(async sp =>
    {
        var orders = sp.GetRequiredService<IOrderService>();
        // A JSON round trip builds a separate Order object from the seeded one, so changes to the
        // copy leave the loaded seeded entity untouched.
        var copy = JObject.FromObject(await orders.GetOrderByIdAsync(seededId)).ToObject<Order>();
        (copy.CustomOrderNumber, copy.CreatedOnUtc) = ($"T4-{Guid.NewGuid():N}"[..10], copy.CreatedOnUtc.AddDays(-20));
        // The custom number is "T4-" plus the first seven hex digits of a GUID, ten characters in
        // all, so each copy can be found by number. Moving it back 20 days puts it after the
        // seeded orders in the sidebar's newest-first list.
        await orders.InsertOrderAsync(copy);
        return copy;
    });

    private Task DeleteAsync(params Order[] orders)
        => Run<IRepository<Order>>(repository => repository.UpdateAsync(orders.Select(order => { order.Deleted = true; return order; }).ToList(), false));

    private Task<GorgiasActionResponse> ExecuteAsync(A action, Context c, GorgiasActionRequest request)
        => In(sp => sp.GetRequiredService<IGorgiasOrderActionService>().ExecuteAsync(action, c.Store, c.Settings, request));

    /// <summary>
    /// force defaults to true, so a sidebar read bypasses the cache unless a test passes false.
    /// </summary>
    private Task<(string Json, bool Cached, SidebarResponse Response)> SidebarAsync(Context c, string email, bool force = true)
        => In(sp => sp.GetRequiredService<IGorgiasSidebarService>().GetSidebarJsonAsync(c.Store, c.Settings, email, force));

    /// <summary>
    /// The fromUtc bound limits the search to entries written after a test's start time, and
    /// orderId narrows it further.
    /// </summary>
    private Task<List<GorgiasLog>> LogsAsync(DateTime fromUtc, int? orderId = null)
        => In(async sp => (await sp.GetRequiredService<IGorgiasLogService>().SearchAsync(createdFromUtc: fromUtc, orderId: orderId)).ToList());

    private Task<IList<OrderNote>> NotesAsync(Order order) => In(sp => sp.GetRequiredService<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id));

    /// <summary>
    /// Joins the named fields with bars. A missing or null field becomes an empty part; for
    /// example, fields a and b with b missing give "x|".
    /// </summary>
    private static string Values(JToken json, params string[] names) => string.Join("|", names.Select(name => json[name]));

    /// <summary>
    /// Every request carries Jane and Agent, so ownership and agent checks pass unless a test
    /// overrides them.
    /// </summary>
    private static GorgiasActionRequest Request(Order order, decimal? amount = null, string note = null)
        => new() { OrderId = order.Id, Email = Jane, Agent = Agent, Amount = amount, Note = note };

    // A done action: success, the order's new state, its order note and its success log entry
    private async Task<GorgiasActionOrder> DoneAsync(GorgiasActionResponse response, Order order, DateTime fromUtc, string text)
    {
        Assert.True(response.Success, response.Message);
        Assert.Equal((200, order.Id, true), (response.StatusCode, response.Order.Id, response.Message.Contains(text)));
        // Action notes start with "[Gorgias action]", name the agent, and end with the exact
        // response message.
        Assert.Contains(await NotesAsync(order), note => note.Note.StartsWith("[Gorgias action]") && note.Note.Contains($"by {Agent}") && note.Note.EndsWith(response.Message));
        Assert.Contains(await LogsAsync(fromUtc, order.Id), log => log.LogType == GorgiasLogType.OrderAction && log.LogLevel == GorgiasLogLevel.Success && log.AgentEmail == Agent);
        return response.Order;
    }

    /// <summary>
    /// Refusals come in two forms in these tests: request problems answer 200, while a disabled
    /// action or a foreign order answers 403.
    /// </summary>
    private static void Refused(GorgiasActionResponse response, int status, string text)
        => Assert.Equal((false, status, true), (response.Success, response.StatusCode, response.Message.Contains(text)));

    [Fact]
    public async Task EndpointCheckAnswersTokensSwitchesAndLicence()
    {
        // A no-op save returns the current settings, which the finally block writes back.
        var saved = await host.SaveSettingsAsync(_ => { });
        await host.SaveSettingsAsync(s => { s.Enabled = s.SidebarEnabled = s.ActionsEnabled = true; (s.SidebarToken, s.ActionsToken, s.LogMode) = (SidebarToken, ActionsToken, IntegrationLogMode.All); });
        try
        {
            // Clears the cached entries under this prefix so that the rejection below is logged
            // rather than throttled by earlier calls.
            await Run<IStaticCacheManager>(cache => cache.RemoveByPrefixAsync("MelveVo.Gorgias.Unauthorized."));
            var start = DateTime.UtcNow;
            var sidebar = $"/{GorgiasDefaults.SidebarPath}?email={Jane}";
            // These are local functions, so each request gets its own content object. Both send
            // the same order 2, Jane and Agent, as a form and as JSON.
            HttpContent Form() => new FormUrlEncodedContent(new Dictionary<string, string> { ["orderId"] = "2", ["email"] = Jane, ["agent"] = Agent });
            HttpContent Json() => new StringContent($"{{\"orderId\":2,\"email\":\"{Jane}\",\"agent\":\"{Agent}\"}}", Encoding.UTF8, "application/json");

            //a missing or wrong token: 401 and one throttled log entry for both calls
            await Answers(Ping, null, 401, "status", GorgiasDefaults.Unauthorized);
            await Answers(Ping, "wrong", 401, "status", GorgiasDefaults.Unauthorized);
            // Single proves that the two rejected pings above produced exactly one log entry.
            Assert.Single(await LogsAsync(start), log => log.LogType == GorgiasLogType.Other && log.Message.StartsWith("Rejected"));

            //the sidebar takes the sidebar token, the actions the actions token, ping either; in the header or as bearer
            await Answers(sidebar, ActionsToken, 401, "status", GorgiasDefaults.Unauthorized);
            // The actions endpoint reports failure under "message" instead of "status".
            await Answers(Cancel, SidebarToken, 401, "message", "Invalid token", content: Form());
            await Answers(Ping, SidebarToken, 200, "status", GorgiasDefaults.InvalidLicense);
            // The ping body carries both a status and the store name, so each of these two calls
            // checks a different key.
            await Answers(Ping, ActionsToken, 200, "store", "Demo store", bearer: true);

            //then the licence refuses: 200 for the sidebar, 403 for an action with its parameters in a form or a JSON body
            await Answers(sidebar, SidebarToken, 200, "status", GorgiasDefaults.InvalidLicense, bearer: true);
            foreach (var body in new[] { Form(), Json() })
                Assert.Contains("licence", (string)(await Answers(Cancel, ActionsToken, 403, "success", "False", content: body))["message"]);

            //an endpoint switched off answers "disabled" (ping still passes), the plugin switched off stops all
            await host.SaveSettingsAsync(s => s.SidebarEnabled = s.ActionsEnabled = false);
            // Only the switched-off endpoints answer disabled; ping still authenticates and
            // reaches the licence check.
            await Answers(sidebar, SidebarToken, 200, "status", GorgiasDefaults.IntegrationDisabled);
            await Answers(Ping, SidebarToken, 200, "status", GorgiasDefaults.InvalidLicense);
            await Answers(Cancel, ActionsToken, 403, "message", "Actions are disabled", content: Form());
            await host.SaveSettingsAsync(s => { s.Enabled = false; s.SidebarEnabled = s.ActionsEnabled = true; });
            // With Enabled false, even ping answers disabled, although both endpoint switches are
            // on again.
            await Answers(Ping, ActionsToken, 200, "status", GorgiasDefaults.IntegrationDisabled);
            await Answers(Cancel, ActionsToken, 403, "message", "Actions are disabled", content: Json());
        }
        finally
        {
            await Run<ISettingService>(settings => settings.SaveSettingAsync(saved));
        }
    }

    [Fact]
    public async Task SidebarGivesCustomerOrdersAndReturnsAsSettingsSay()
    {
        // Every sidebar part is switched on and up to five orders are allowed, so the copy and all
        // seeded orders fit.
        var c = await ContextAsync(s => { s.SidebarOrdersCount = 5; s.SidebarIncludeItems = s.SidebarIncludeShipments = s.SidebarIncludeAddresses = s.SidebarIncludeReturnRequests = s.SidebarIncludeCustomerNotes = true; });
        var copy = await CopyAsync(2);
        try
        {
            foreach (var shown in new[] { true, false })
                await Run<IOrderService>(orders => orders.InsertOrderNoteAsync(new() { OrderId = copy.Id, Note = $"Shown {shown}", DisplayToCustomer = shown }));

            //the registered customer: statistics and addresses, orders with items, shipments, address and notes, return requests
            var json = JObject.Parse((await SidebarAsync(c, Jane)).Json);
            var customer = json["customer"];
            Assert.True((bool)json["found"]);
            // The expected values come from the seeded data plus the copy, which counts as the
            // customer's third order.
            Assert.Equal("2|False|Jane Doe|3|25|1002", Values(customer, "id", "is_guest", "full_name", "orders_count", "total_spent_value", "last_order_number"));
            Assert.Contains("1 Main Street", (string)customer["billing_address"]["formatted"]);
            var orders = json["customer_orders"];
            // Newest first: the two seeded orders, then the copy that was moved 20 days back.
            Assert.Equal(new[] { "1002", "1001", copy.CustomOrderNumber }, orders.Select(order => (string)order["order_number"]));
            var paid = orders[1];
            //names the widget template reads
            Assert.DoesNotContain("||", $"|{Values(paid, "order_completed_at", "order_total", "order_url", "payment_status", "order_status", "shipping_method")}|");
            Assert.Equal("Coffee mug|MUG-01|2|$12.50|$25.00", Values(paid["order_lines"].Single(), "product_title", "product_sku", "quantity", "price", "subtotal"));
            // The tracking number must be followed by a date that begins with a four-digit year.
            Assert.Matches(@"^1Z999AA10123456784\|\d{4}-", Values(paid["shipments"].Single(), "tracking_number", "shipped_at"));
            Assert.Contains("5 Harbour Road", (string)paid["shipping_address"]["formatted"]);
            Assert.Equal(new[] { "Shown True" }, orders[2]["notes"].Select(note => (string)note["note"]));
            Assert.Equal("RR-1|1001|Coffee mug", Values(json["return_requests"].Single(), "number", "order_number", "product"));

            //the include settings and SidebarOrdersCount leave parts out
            c.Settings.SidebarOrdersCount = 1;
            c.Settings.SidebarIncludeItems = c.Settings.SidebarIncludeAddresses = c.Settings.SidebarIncludeReturnRequests = false;
            var response = (await SidebarAsync(c, Jane)).Response;
            // With the count set to 1, only the newest order 1002 remains. Parts that are switched
            // off come back as empty lists and a null address rather than as missing members.
            Assert.Equal(("1002", 0, 0, null), (response.Orders.Single().Number, response.Orders[0].Items.Count, response.ReturnRequests.Count, response.Customer.BillingAddress));

            //the guest order's email gives the guest view; an unknown email nothing
            response = (await SidebarAsync(c, "guest.buyer@example.com")).Response;
            // A guest gets the guest view with an empty admin link.
            Assert.Equal((true, true, "Sam", "1003", ""), (response.Found, response.Customer.IsGuest, response.Customer.FirstName, response.Orders.Single().Number, response.Customer.AdminUrl));
            Assert.False((await SidebarAsync(c, "nobody@example.com")).Response.Found);
        }
        finally
        {
            await DeleteAsync(copy);
        }
    }

    [Fact]
    public async Task SidebarIsCachedUntilForcedOrTheOrderChanges()
    {
        var c = await ContextAsync(s => s.SidebarCacheSeconds = 60);
        var first = await SidebarAsync(c, Jane);
        // The unforced second read must return the first read's JSON byte for byte, from the
        // cache.
        var second = await SidebarAsync(c, Jane, false);
        Assert.Equal((false, true, first.Json), (first.Cached, second.Cached, second.Json));
        // Forcing ignores an existing cache entry.
        Assert.False((await SidebarAsync(c, Jane)).Cached);

        var paid = await In(sp => sp.GetRequiredService<IOrderService>().GetOrderByIdAsync(1));
        Assert.True((await SidebarAsync(c, Jane, false)).Cached);
        // Invalidating the order drops the cached entry for its customer, so the next unforced
        // read is rebuilt.
        await Run<IGorgiasSidebarService>(service => service.InvalidateOrderAsync(paid));
        Assert.False((await SidebarAsync(c, Jane, false)).Cached);

        Assert.True((await SidebarAsync(c, Jane, false)).Cached);
        // Publishing an order status change has the same effect as calling InvalidateOrderAsync.
        await Run<IEventPublisher>(events => events.PublishAsync(new OrderStatusChangedEvent(paid, OrderStatus.Processing)));
        Assert.False((await SidebarAsync(c, Jane, false)).Cached);
    }

    [Fact]
    public async Task ActionsAreRefusedWhenOffOrTheRequestDoesNotFit()
    {
        var start = DateTime.UtcNow;
        var c = await ContextAsync();
        var copy = await CopyAsync(2);
        try
        {
            //each action off by its own setting (Allow + its name)
            foreach (var action in Enum.GetValues<A>())
            {
                // The property name is "Allow" plus the enum name, for example Refund becomes
                // AllowRefund. Every action value needs a matching property, or SetValue is called
                // on null. The request carries an amount and a note, so only the switch decides
                // the outcome.
                var off = await ContextAsync(s => typeof(GorgiasSettings).GetProperty("Allow" + action).SetValue(s, false));
                Refused(await ExecuteAsync(action, off, Request(copy, 1, "note")), 403, "disabled");
            }

            async Task No(GorgiasActionRequest request, int status, string text) => Refused(await ExecuteAsync(A.CancelOrder, c, request), status, text);
            // The four request problems are tried in order: no email, a blank agent, an unknown
            // id, and an order looked up by number that belongs to a guest.
            await No(new() { OrderId = copy.Id, Agent = Agent }, 200, "email address is required");
            await No(new() { OrderId = copy.Id, Email = Jane, Agent = " " }, 200, "agent could not be identified");
            await No(new() { OrderId = 99999, Email = Jane, Agent = Agent }, 200, "#99999 was not found");
            await No(new() { OrderNumber = "1003", Email = Jane, Agent = Agent }, 403, "#1003 does not belong");

            //nothing changed, no order note, each refusal logged
            Assert.Equal((OrderStatus.Pending, 0), (copy.OrderStatus, (await NotesAsync(copy)).Count));
            var refused = (await LogsAsync(start)).Where(log => log.LogLevel == GorgiasLogLevel.Warning && log.Message.Contains("refused")).ToList();
            // Nine entries: one per action switched off in the loop plus the four request
            // refusals, so adding an action value changes this count.
            Assert.Equal(9, refused.Count);
            // The refusal for order number 1003 is logged against order id 3 and the agent.
            Assert.Contains(refused, log => log.OrderId == 3 && log.AgentEmail == Agent);
        }
        finally
        {
            await DeleteAsync(copy);
        }
    }

    [Fact]
    public async Task CancelOrderCancelsThePendingOrderAndNotesTheTicket()
    {
        var start = DateTime.UtcNow;
        // The settings are passed to host.Connect, and their ApiUsername and ApiKey then build the
        // Basic credentials for the ticket call.
        var c = await ContextAsync(s => { s.ActionsPostInternalNote = true; host.Connect(s); });
        var copy = await CopyAsync(2);
        try
        {
            //a Gorgias ticket gets the internal note
            var client = new HttpClient { DefaultRequestHeaders = { Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{c.Settings.ApiUsername}:{c.Settings.ApiKey}"))) } };
            // Creates a ticket for Jane on host.Gorgias so that the action has a ticket to note.
            var ticket = await client.PostAsync(host.Gorgias.Url.TrimEnd('/') + "/api/tickets", new StringContent($"{{\"customer\":{{\"email\":\"{Jane}\"}}}}", Encoding.UTF8, "application/json"));
            var ticketId = (long)JObject.Parse(await ticket.Content.ReadAsStringAsync())["id"];

            var request = Request(copy);
            (request.OrderId, request.OrderNumber, request.TicketId) = (0, copy.CustomOrderNumber, ticketId);
            Assert.Equal("Cancelled", (await DoneAsync(await ExecuteAsync(A.CancelOrder, c, request), copy, start, "was cancelled")).Status);
            Assert.Contains("was cancelled", host.Gorgias.Tickets.Single(item => (long)item["id"] == ticketId)["messages"].ToString());

            // A second cancel of the now cancelled order is a request problem, so it answers 200,
            // not 403.
            Refused(await ExecuteAsync(A.CancelOrder, c, Request(copy)), 200, "cannot be cancelled");
        }
        finally
        {
            await DeleteAsync(copy);
        }
    }

    [Fact]
    public async Task RefundsRefundThePaidOrderWithinTheRefundableAmount()
    {
        var start = DateTime.UtcNow;
        var c = await ContextAsync();
        // Both copies come from seeded order 1, the paid $25.00 order, so the two refunds do not
        // affect each other.
        var (full, partial) = (await CopyAsync(1), await CopyAsync(1));
        try
        {
            //no payment method refunds online: refused unless offline refunds are allowed
            Refused(await ExecuteAsync(A.Refund, c, Request(full)), 200, "cannot be refunded");
            c.Settings.AllowOfflineRefund = true;
            var order = await DoneAsync(await ExecuteAsync(A.Refund, c, Request(full)), full, start, "refunded (offline)");
            // A full refund records the whole $25.00 total.
            Assert.Equal(("Refunded", "$25.00"), (order.PaymentStatus, order.Refunded));

            //partial: within the refundable amount, then above what is left, then without an amount
            order = await DoneAsync(await ExecuteAsync(A.PartialRefund, c, Request(partial, 10m)), partial, start, "$10.00 on order");
            Assert.Equal(("PartiallyRefunded", "$10.00"), (order.PaymentStatus, order.Refunded));
            // After $10.00 of $25.00, $15.00 is left, so $20.00 is refused with that figure in the
            // message.
            Refused(await ExecuteAsync(A.PartialRefund, c, Request(partial, 20m)), 200, "only $15.00 is refundable");
            Refused(await ExecuteAsync(A.PartialRefund, c, Request(partial)), 200, "A positive refund amount is required.");
            Assert.Equal(10m, partial.RefundedAmount);

            //the amount as the endpoint reads it: a dot or a comma as thousands separator
            decimal? Amount(string text) => (decimal?)typeof(MelveVo.Plugin.Misc.Gorgias.Controllers.GorgiasApiController)
                .GetMethod("ParseDecimal", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [text]);
            // "1.234,56" reads the dot as thousands and the comma as decimal, giving 1234.56.
            // "1,234" reads the comma as thousands, giving 1234. "5,00" reads the comma as
            // decimal, giving 5.
            Assert.Equal((1234.56m, 1234m, 5m), (Amount("1.234,56"), Amount("1,234"), Amount("5,00")));
        }
        finally
        {
            await DeleteAsync(full, partial);
        }
    }

    [Fact]
    public async Task ResendConfirmationQueuesTheMailAndAddNoteAddsTheNote()
    {
        var start = DateTime.UtcNow;
        var c = await ContextAsync();
        var copy = await CopyAsync(1);
        try
        {
            await DoneAsync(await ExecuteAsync(A.ResendOrderConfirmation, c, Request(copy)), copy, start, "was queued");
            var mails = await In(sp => sp.GetRequiredService<IRepository<QueuedEmail>>().GetAllAsync());
            // The copy's unique custom number in the subject ties the queued mail to this test.
            Assert.Contains(mails, mail => mail.To == Jane && mail.Subject.Contains(copy.CustomOrderNumber));

            var request = Request(copy, note: "Will call back");
            // Setting DisplayToCustomer makes the success message say the note is visible to the
            // customer.
            request.DisplayToCustomer = true;
            await DoneAsync(await ExecuteAsync(A.AddOrderNote, c, request), copy, start, "visible to the customer");
            Assert.Contains(await NotesAsync(copy), note => note.Note == "Will call back" && note.DisplayToCustomer);
            // A whitespace-only note counts as empty and is refused with 200.
            Refused(await ExecuteAsync(A.AddOrderNote, c, Request(copy, note: "  ")), 200, "A note body is required.");
        }
        finally
        {
            await DeleteAsync(copy);
        }
    }
}
