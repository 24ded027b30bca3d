using System.Reflection;
using Example;
using MelveVo.Plugin.Misc.Gorgias;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Gdpr;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Models.Common;

namespace Gorgias.Tests;

/// <summary>
/// xUnit runs tests of one collection one after another, not in parallel. That matters here because
/// all of them change the same host's in-memory data and settings.
/// </summary>
[Collection("host")]
public class EventsTaskTests(HostFixture host) : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance of the class per test, so each test gets its own scope. Scoped
    /// services such as repositories, the work and store contexts and settings objects are shared
    /// within a test but not across tests.
    /// </summary>
    private readonly IServiceProvider _services = host.Services.CreateScope().ServiceProvider;
    /// <summary>
    /// Every customer made by NewCustomerAsync, kept so that DisposeAsync can mark it deleted.
    /// </summary>
    private readonly List<Customer> _customers = new();

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Deletes the test's customers (their queue records become Skipped), so other tests see the seeded ones only
    /// </summary>
    public async Task DisposeAsync()
    {
        // Customers whose Deleted flag is already set, for example by DeleteCustomerAsync in the
        // first test, are not updated again.
        foreach (var customer in _customers.Where(customer => !customer.Deleted))
        {
            customer.Deleted = true;
            // The deletion is saved as an ordinary customer update through the customer service.
            await Get<ICustomerService>().UpdateCustomerAsync(customer);
        }
    }

    /// <summary>
    /// Resolves from this test's scope; GetRequiredService throws InvalidOperationException when
    /// the service is not registered.
    /// </summary>
    private T Get<T>() => _services.GetRequiredService<T>();

    /// <summary>
    /// Turns the customer sync on for every event, with the stand-in's credentials
    /// </summary>
    private Task<GorgiasSettings> SyncOnAsync(Action<GorgiasSettings> change = null) => host.SaveSettingsAsync(settings =>
    {
        // Every call writes all of these fields again, so a change made by an earlier call does
        // not carry over. For example, the SyncBatchSize of 2 set at the start of the batch test
        // is back to 100 after the next call and must be set again.
        settings.Enabled = settings.CustomerSyncEnabled = true;
        settings.SyncOnRegistration = settings.SyncOnCustomerUpdate = settings.SyncOnOrderEvents = true;
        // Guests stay unqueued unless a test turns this on later.
        settings.SyncGuests = false;
        settings.SidebarCacheSeconds = 300;
        settings.SyncBatchSize = 100;
        settings.LogMode = IntegrationLogMode.All;
        // Connect runs before the caller's change, so a change can still remove the credentials
        // again (the ApiKey = null case below).
        host.Connect(settings);
        change?.Invoke(settings);
    });

    private async Task<Customer> NewCustomerAsync(string email, bool registered = true, bool system = false)
    {
        // RegisteredInStoreId matches store 1, the store the later tests read and sync.
        var customer = new Customer { Email = email, FirstName = "Test", Active = true, IsSystemAccount = system, RegisteredInStoreId = 1, CreatedOnUtc = DateTime.UtcNow };
        var customerService = Get<ICustomerService>();
        await customerService.InsertCustomerAsync(customer);
        // Tracked before the role mapping, so cleanup also covers a customer whose mapping step
        // fails.
        _customers.Add(customer);
        var role = await customerService.GetCustomerRoleBySystemNameAsync(registered ? NopCustomerDefaults.RegisteredRoleName : NopCustomerDefaults.GuestsRoleName);
        // Without this mapping the customer is in no role, so it counts as neither registered nor
        // guest.
        await customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = role.Id });
        return customer;
    }

    private static string NewEmail(string name) => $"{name}-{Guid.NewGuid():N}@example.com";

    /// <summary>
    /// Gives null when the customer has no queue record; the tests use that to assert "never
    /// queued".
    /// </summary>
    private Task<GorgiasCustomerSync> RecordAsync(Customer customer) => Get<IGorgiasCustomerSyncService>().GetByCustomerIdAsync(customer.Id);

    /// <summary>
    /// Marks the customer's record as synced, so that a new queueing shows
    /// </summary>
    private async Task MarkSyncedAsync(Customer customer)
    {
        // Fails with a NullReferenceException when the customer has no record yet, so callers
        // first queue the customer with a registered event.
        var record = await RecordAsync(customer);
        record.Status = GorgiasSyncStatus.Synced;
        await Get<IGorgiasCustomerSyncService>().UpdateAsync(record);
    }

    /// <summary>
    /// Publishes through this scope's IEventPublisher, which reaches the IConsumer&lt;T&gt; classes
    /// the plugin assembly registered.
    /// </summary>
    private Task PublishAsync<TEvent>(TEvent eventMessage) => Get<IEventPublisher>().PublishAsync(eventMessage);

    [Fact]
    public async Task CustomerEventsQueueSkipAndRemoveTheRecord()
    {
        await SyncOnAsync();
        var customer = await NewCustomerAsync(NewEmail("j36"));

        //registered: queued once
        await PublishAsync(new CustomerRegisteredEvent(customer));
        var record = await RecordAsync(customer);
        Assert.Equal(GorgiasSyncStatus.Queued, record.Status);
        Assert.Equal(GorgiasSyncSource.Registration, record.LastSource);
        // The timestamp of the first queueing; a second registered event must leave it unchanged,
        // which shows the record was not written again.
        var queuedOn = record.UpdatedOnUtc;
        await PublishAsync(new CustomerRegisteredEvent(customer));
        Assert.Equal(queuedOn, (await RecordAsync(customer)).UpdatedOnUtc);

        //updated: an unchanged customer is not queued again, a changed one is
        var customerService = Get<ICustomerService>();
        // Resets the status to Synced so that Queued after the next update can only come from that
        // update.
        await MarkSyncedAsync(customer);
        await customerService.UpdateCustomerAsync(customer);
        Assert.Equal(GorgiasSyncStatus.Synced, (await RecordAsync(customer)).Status);
        customer.LastName = "Changed";
        await customerService.UpdateCustomerAsync(customer);
        record = await RecordAsync(customer);
        Assert.Equal(GorgiasSyncStatus.Queued, record.Status);
        Assert.Equal(GorgiasSyncSource.CustomerUpdated, record.LastSource);

        //never queued: a system account, no email, a guest while guests are off, no credentials
        var guest = await NewCustomerAsync(NewEmail("guest"), registered: false);
        // Three customers that must never be queued: a system account, one with a null email, and
        // a guest while SyncGuests is false.
        var others = new[] { await NewCustomerAsync(NewEmail("system"), system: true), await NewCustomerAsync(null), guest };
        foreach (var other in others)
            await PublishAsync(new CustomerRegisteredEvent(other));
        // Connect puts the credentials back, and then the change removes the ApiKey, so the plugin
        // has no credentials for the next customer.
        await SyncOnAsync(settings => settings.ApiKey = null);
        var unconnected = await NewCustomerAsync(NewEmail("unconnected"));
        await PublishAsync(new CustomerRegisteredEvent(unconnected));
        foreach (var other in others.Append(unconnected))
            Assert.Null(await RecordAsync(other));
        // Reconnects (restoring the ApiKey) with guests allowed; only now does the same guest's
        // registered event queue it.
        await SyncOnAsync(settings => settings.SyncGuests = true);
        await PublishAsync(new CustomerRegisteredEvent(guest));
        Assert.Equal(GorgiasSyncStatus.Queued, (await RecordAsync(guest)).Status);

        //deleted: skipped
        await customerService.DeleteCustomerAsync(customer);
        record = await RecordAsync(customer);
        Assert.Equal(GorgiasSyncStatus.Skipped, record.Status);
        // With no next attempt time set, a Skipped record is not picked up again.
        Assert.Null(record.NextAttemptOnUtc);

        //permanently deleted: the record is removed and the removal logged with the Gorgias id
        record.GorgiasCustomerId = 4242;
        await Get<IGorgiasCustomerSyncService>().UpdateAsync(record);
        await PublishAsync(new CustomerPermanentlyDeleted(customer.Id, customer.Email));
        Assert.Null(await RecordAsync(customer));
        var logs = await Get<IGorgiasLogService>().SearchAsync(customerId: customer.Id);
        Assert.Contains(logs, log => log.LogType == GorgiasLogType.CustomerSync && log.Message.Contains("Gorgias ID 4242"));
    }

    [Fact]
    public async Task OrderAndShipmentEventsClearTheSidebarCacheAndQueueTheCustomer()
    {
        var settings = await SyncOnAsync();
        var customer = await NewCustomerAsync(NewEmail("j37"));
        // The billing address has its own email, so the test can check that the sidebar entries of
        // both emails are cleared.
        var billing = new Address { Email = NewEmail("j37-billing"), FirstName = "Bill", CreatedOnUtc = DateTime.UtcNow };
        // Inserted through the repository first so that billing.Id is set before the order refers
        // to it.
        await Get<IRepository<Address>>().InsertAsync(billing);
        var order = new Order
        {
            CustomOrderNumber = "J37", StoreId = 1, CustomerId = customer.Id, BillingAddressId = billing.Id, OrderStatus = OrderStatus.Pending,
            PaymentStatus = PaymentStatus.Pending, ShippingStatus = ShippingStatus.NotYetShipped, OrderTotal = 30m, CreatedOnUtc = DateTime.UtcNow
        };
        await Get<IOrderService>().InsertOrderAsync(order);
        var shipment = new Shipment { OrderId = order.Id, TrackingNumber = "J37TRACK", CreatedOnUtc = DateTime.UtcNow };
        await Get<IShipmentService>().InsertShipmentAsync(shipment);
        // Creates the queue record that MarkSyncedAsync needs inside the loop.
        await PublishAsync(new CustomerRegisteredEvent(customer));

        var store = await Get<Nop.Services.Stores.IStoreService>().GetStoreByIdAsync(1);
        var sidebar = Get<IGorgiasSidebarService>();
        // Reports whether the sidebar JSON for the email came from the cache. A call on an empty
        // entry also fills it, which is why the loop calls this twice before each change.
        async Task<bool> CachedAsync(string email) => (await sidebar.GetSidebarJsonAsync(store, settings, email, false)).Cached;

        //each change: the sidebar entries of both emails are cleared and the customer queued again
        var processing = Get<IOrderProcessingService>();
        // Each entry changes the order or shipment, either through the order processing service or
        // by publishing an event directly; the key names the step in failure messages.
        var changes = new Dictionary<string, Func<Task>>
        {
            ["placed"] = () => PublishAsync(new OrderPlacedEvent(order)),
            ["paid"] = () => processing.MarkOrderAsPaidAsync(order),
            ["refunded"] = () => processing.RefundOfflineAsync(order),
            ["shipped"] = () => processing.ShipAsync(shipment, false),
            ["tracking set"] = () => PublishAsync(new ShipmentTrackingNumberSetEvent(shipment)),
            ["delivered"] = () => processing.DeliverAsync(shipment, false),
            ["cancelled"] = () => processing.CancelOrderAsync(order, false)
        };
        foreach (var (name, change) in changes)
        {
            // Resets the status every round, so Queued afterwards proves that this round's change
            // queued the customer.
            await MarkSyncedAsync(customer);
            foreach (var email in new[] { customer.Email, billing.Email })
            {
                // The first call fills the cache, and the second must then report a cached result
                // for that email.
                await CachedAsync(email);
                Assert.True(await CachedAsync(email), name);
            }

            await change();
            Assert.False(await CachedAsync(customer.Email), name);
            Assert.False(await CachedAsync(billing.Email), name);
            // Compares (name, status) tuples so that a failure shows which step did not queue the
            // customer.
            Assert.Equal((name, GorgiasSyncStatus.Queued), (name, (await RecordAsync(customer)).Status));
        }

        //a status event with an unchanged status does nothing
        await MarkSyncedAsync(customer);
        // The event carries the order's current status as the previous one, so the status has not
        // changed.
        await PublishAsync(new OrderStatusChangedEvent(order, order.OrderStatus));
        Assert.True(await CachedAsync(customer.Email));
        Assert.Equal(GorgiasSyncStatus.Synced, (await RecordAsync(customer)).Status);

        //with SyncOnOrderEvents off the cache is still cleared, the customer not queued
        await SyncOnAsync(changed => changed.SyncOnOrderEvents = false);
        await PublishAsync(new OrderPaidEvent(order));
        Assert.False(await CachedAsync(customer.Email));
        Assert.Equal(GorgiasSyncStatus.Synced, (await RecordAsync(customer)).Status);
    }

    [Fact]
    public async Task SystemWarningsGetTheLicenceMessage()
    {
        var warnings = new SystemWarningCreatedEvent();
        await PublishAsync(warnings);

        // Exactly one warning must be added, holding both the plugin's system name and the licence
        // message of the test plugin.
        var warning = Assert.Single(warnings.SystemWarnings);
        Assert.Contains(GorgiasDefaults.SystemName, warning.Text);
        Assert.Contains(await Get<TestDataPlugin>().GetMessageAboutLicenceAsync(), warning.Text);
    }

    [Fact]
    public async Task TaskRecordsTheLicenceRefusalAndCleansTheLog()
    {
        // With a 7-day retention, the cutoff is now minus 7 days. The entry dated 8 days ago is
        // older and must be removed; the one dated 6 days ago must stay.
        await SyncOnAsync(settings => settings.LogRetentionDays = 7);
        var customer = await NewCustomerAsync(NewEmail("j39"));
        await PublishAsync(new CustomerRegisteredEvent(customer));
        var logRepository = Get<IRepository<GorgiasLog>>();
        var old = new GorgiasLog { Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-8) };
        var recent = new GorgiasLog { Message = "recent", CreatedOnUtc = DateTime.UtcNow.AddDays(-6) };
        await logRepository.InsertAsync(new[] { old, recent });
        var licence = await Get<TestDataPlugin>().GetMessageAboutLicenceAsync();
        var nopLogs = Get<IRepository<Log>>();
        // Counted before the run, because earlier runs against the shared host may already have
        // logged the same warning.
        var warningsBefore = nopLogs.Table.Count(log => log.LogLevel == LogLevel.Warning && log.ShortMessage == licence);

        //the host's runner runs the task once its period has passed
        var task = await Get<IScheduleTaskService>().GetTaskByTypeAsync(GorgiasDefaults.TaskType);
        var runner = host.Services.GetRequiredService<TaskRunner>();
        // Runs at now plus the task's period plus one second, so the period has surely passed. For
        // example, a period of 3600 seconds gives a run time of now plus 3601 seconds.
        await runner.RunDueTasksAsync(DateTime.UtcNow.AddSeconds(task.Seconds + 1));
        var started = task.LastStartUtc;
        Assert.NotNull(task.LastSuccessUtc);
        // A second pass at the real current time must not start the task again, so LastStartUtc
        // stays the same.
        await runner.RunDueTasksAsync(DateTime.UtcNow);
        Assert.Equal(started, task.LastStartUtc);

        //refused: a warning in the nop log, nothing synced; the old log entries are cleaned up
        Assert.Equal(warningsBefore + 1, nopLogs.Table.Count(log => log.LogLevel == LogLevel.Warning && log.ShortMessage == licence));
        // The refused run synced nothing, so the customer queued above is still Queued.
        Assert.Equal(GorgiasSyncStatus.Queued, (await RecordAsync(customer)).Status);
        Assert.Null(await logRepository.GetByIdAsync(old.Id));
        Assert.NotNull(await logRepository.GetByIdAsync(recent.Id));

        //the run result holds the refusal
        var result = await Get<IGorgiasService>().SyncCustomersAsync();
        // The errors must be exactly one entry, the licence message, and no customer may be
        // processed.
        Assert.Equal([licence], result.Errors);
        Assert.Equal(0, result.Processed);
    }

    [Fact]
    public async Task SyncPerStoreTakesTheDueRecordsUpToTheBatchSizeAndReportsBusy()
    {
        await SyncOnAsync(settings => settings.SyncBatchSize = 2);
        foreach (var name in new[] { "batch1", "batch2", "batch3" })
            await PublishAsync(new CustomerRegisteredEvent(await NewCustomerAsync(NewEmail(name))));
        var store = await Get<Nop.Services.Stores.IStoreService>().GetStoreByIdAsync(1);
        var queue = Get<IGorgiasCustomerSyncService>();
        // The limit of 1000 keeps the count from being cut off at the batch size. Queue records
        // left by other tests may also be due, so every later check is made relative to this
        // count.
        async Task<int> DueAsync() => (await queue.GetDueAsync(store.Id, DateTime.UtcNow, 1000)).Count;
        async Task<GorgiasRunResult> RunAsync()
        {
            var result = new GorgiasRunResult();
            var service = Get<IGorgiasService>();
            // Calls the non-public per-store sync by name with the store, the result to fill and
            // false. If the method is renamed or its parameters change, GetMethod returns null and
            // this line throws.
            await (Task)service.GetType().GetMethod("SyncCustomersPerStoreAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(service, [store, result, false]);
            return result;
        }

        //a store with sync disabled is left alone
        var due = await DueAsync();
        // SyncOnAsync has reset SyncBatchSize to 100, and this change turns only the customer sync
        // off.
        await SyncOnAsync(settings => settings.CustomerSyncEnabled = false);
        Assert.Equal(0, (await RunAsync()).Processed);
        Assert.Equal(due, await DueAsync());

        //at most SyncBatchSize due records per run
        await SyncOnAsync(settings => settings.SyncBatchSize = 2);
        var run = await RunAsync();
        Assert.Equal(2, run.Processed);
        Assert.False(run.IsBusy);
        // With, say, 5 due records, one run processes 2 and leaves 3 due.
        Assert.Equal(due - 2, await DueAsync());

        //while another run holds the store, a run reports busy and takes nothing
        var storeLock = (SemaphoreSlim)typeof(GorgiasService).GetMethod("GetStoreLock", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [store.Id]);
        await storeLock.WaitAsync();
        try
        {
            run = await RunAsync();
        }
        finally
        {
            // Released in finally so that a failing run does not leave store 1 locked for the
            // other tests.
            storeLock.Release();
        }
        Assert.True(run.IsBusy);
        Assert.Equal(0, run.Processed);
        // The busy run took nothing, so the due count has not moved since the last run.
        Assert.Equal(due - 2, await DueAsync());
    }
}
