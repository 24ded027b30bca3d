/*
 * Keeps one sync record per customer in the GorgiasCustomerSync repository and moves those records
 * into the Queued state for later processing. A single customer goes through QueueCustomerAsync,
 * which loads or creates the record with GetOrCreateAsync, resets it with SetQueued and saves it.
 * QueueAllRegisteredAsync does the same in bulk for registered customers, page by page, splitting
 * records into one batch update and one batch insert per page. GetDueAsync hands out queued or
 * failed records whose retry time has passed. Store ids are checked against the store list, and
 * the first store is used when a customer's registration store is not in it.
 */
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Stores;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Infrastructure.Cache;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

public class GorgiasCustomerSyncService : IGorgiasCustomerSyncService
{
    private readonly ICustomerService _customerService;
    private readonly IRepository<GorgiasCustomerSync> _customerSyncRepository;
    private readonly IStoreService _storeService;

    public GorgiasCustomerSyncService(ICustomerService customerService,
        IRepository<GorgiasCustomerSync> customerSyncRepository,
        IStoreService storeService)
    {
        _customerService = customerService;
        _customerSyncRepository = customerSyncRepository;
        _storeService = storeService;
    }

    /// <summary>
    /// Changes the record in memory only, so callers must save it. Attempts are kept only when the
    /// record is already Queued or Failed and the source is neither Admin nor Scan. For example, a
    /// Failed record with 3 attempts queued from Admin drops to 0, but from another source it stays
    /// at 3. Clearing NextAttemptOnUtc makes the record due at once for GetDueAsync.
    /// </summary>
    protected static void SetQueued(GorgiasCustomerSync record, Customer customer, int storeId, GorgiasSyncSource source)
    {
        if (record.Status != GorgiasSyncStatus.Queued && record.Status != GorgiasSyncStatus.Failed)
            record.Attempts = 0;

        if (source is GorgiasSyncSource.Admin or GorgiasSyncSource.Scan)
            record.Attempts = 0;

        record.Status = GorgiasSyncStatus.Queued;
        record.NextAttemptOnUtc = null;
        record.LastSource = source;

        // A storeId of 0 or less leaves the stored store as it was.
        if (storeId > 0)
            record.StoreId = storeId;

        // The email is copied from the customer again on each queue, trimmed and cut to
        // MaxEmailLength.
        record.Email = CommonHelper.EnsureMaximumLength(customer.Email?.Trim(), GorgiasDefaults.MaxEmailLength);
    }

    public virtual async Task<GorgiasCustomerSync> GetByCustomerIdAsync(int customerId)
    {
        // An id of 0 returns null without querying.
        if (customerId == 0)
            return null;

        // Returns the first match, so this relies on there being at most one record per customer.
        return await _customerSyncRepository.Table
            .FirstOrDefaultAsync(x => x.CustomerId == customerId);
    }

    public virtual async Task<IList<GorgiasCustomerSync>> GetByCustomerIdsAsync(int[] customerIds)
    {
        // Null or empty input gives an empty list, never null.
        if (customerIds == null || customerIds.Length == 0)
            return new List<GorgiasCustomerSync>();

        return await _customerSyncRepository.Table
            .Where(x => customerIds.Contains(x.CustomerId))
            .ToListAsync();
    }

    public virtual async Task<GorgiasCustomerSync> GetByIdAsync(int id)
    {
        if (id == 0)
            return null;

        return await _customerSyncRepository.GetByIdAsync(id);
    }

    public virtual async Task UpdateAsync(GorgiasCustomerSync record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // UpdatedOnUtc drives the ordering in both SearchAsync (newest first) and GetDueAsync
        // (oldest first). The false argument is passed to the repository's event-publishing flag.
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _customerSyncRepository.UpdateAsync(record, false);
    }

    public virtual async Task DeleteAsync(GorgiasCustomerSync record)
    {
        ArgumentNullException.ThrowIfNull(record);

        await _customerSyncRepository.DeleteAsync(record, false);
    }

    public virtual async Task<IPagedList<GorgiasCustomerSync>> SearchAsync(
        int? storeId = null,
        int? statusId = null,
        string email = null,
        int? customerId = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue)
    {
        // Each filter is optional; null arguments add no condition, and the ones given are
        // combined with AND.
        var query = _customerSyncRepository.Table;

        if (storeId.HasValue)
            query = query.Where(x => x.StoreId == storeId.Value);

        if (statusId.HasValue)
            query = query.Where(x => x.StatusId == statusId.Value);

        if (customerId.HasValue)
            query = query.Where(x => x.CustomerId == customerId.Value);

        // A blank or whitespace-only email adds no filter; otherwise the trimmed text is matched
        // as a substring.
        if (!string.IsNullOrWhiteSpace(email))
        {
            var text = email.Trim();
            query = query.Where(x => x.Email.Contains(text));
        }

        // Id breaks ties between equal timestamps so the page order stays stable. The default
        // pageSize puts every match on one page.
        return await query
            .OrderByDescending(x => x.UpdatedOnUtc)
            .ThenByDescending(x => x.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Returns records for one store that are Queued or Failed and whose NextAttemptOnUtc is unset
    /// or not later than utcNow, oldest update first. For example, a Failed record due at 10:05 is
    /// skipped when utcNow is 10:00 and returned when it is 10:05.
    /// </summary>
    public virtual async Task<IList<GorgiasCustomerSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize)
    {
        var queuedId = (int)GorgiasSyncStatus.Queued;
        var failedId = (int)GorgiasSyncStatus.Failed;

        return await _customerSyncRepository.Table
            .Where(x => x.StoreId == storeId)
            .Where(x => x.StatusId == queuedId || x.StatusId == failedId)
            .Where(x => !x.NextAttemptOnUtc.HasValue || x.NextAttemptOnUtc <= utcNow)
            .OrderBy(x => x.UpdatedOnUtc)
            .ThenBy(x => x.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// An existing record is returned unchanged, so initialStatus and source apply only to newly
    /// created records.
    /// </summary>
    public virtual async Task<GorgiasCustomerSync> GetOrCreateAsync(Customer customer, int storeId, GorgiasSyncStatus initialStatus, GorgiasSyncSource source)
    {
        ArgumentNullException.ThrowIfNull(customer);

        var record = await GetByCustomerIdAsync(customer.Id);
        if (record is not null)
            return record;

        var now = DateTime.UtcNow;
        record = new GorgiasCustomerSync
        {
            CustomerId = customer.Id,
            StoreId = storeId,
            Status = initialStatus,
            LastSource = source,
            Email = CommonHelper.EnsureMaximumLength(customer.Email?.Trim(), GorgiasDefaults.MaxEmailLength),
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };

        // If the insert throws, the record is reloaded by customer id, which covers a row for the
        // same customer created between the lookup and the insert. If none is found, a
        // NopException is thrown in place of the original error.
        try
        {
            await _customerSyncRepository.InsertAsync(record, false);
        }
        catch
        {
            record = await GetByCustomerIdAsync(customer.Id)
                ?? throw new NopException($"Unable to create or load Gorgias customer sync for customer {customer.Id}.");
        }

        return record;
    }

    public virtual async Task<GorgiasCustomerSync> QueueCustomerAsync(Customer customer, int storeId, GorgiasSyncSource source)
    {
        ArgumentNullException.ThrowIfNull(customer);

        // New records are created as Queued and still pass through SetQueued, so both paths share
        // the same attempt, store and email handling before UpdateAsync saves them.
        var record = await GetOrCreateAsync(customer, storeId, GorgiasSyncStatus.Queued, source);

        SetQueued(record, customer, storeId, source);
        await UpdateAsync(record);

        return record;
    }

    /// <summary>
    /// Returns how many records were queued (updated or inserted) and how many were skipped because
    /// they were already Queued. If the registered role is missing, it returns (0, 0).
    /// </summary>
    public virtual async Task<(int Queued, int AlreadyQueued)> QueueAllRegisteredAsync(int? storeId, DateTime? registeredFromUtc)
    {
        var registeredRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName);
        if (registeredRole is null)
            return (0, 0);

        var stores = await _storeService.GetAllStoresAsync();
        var storeIds = stores.Select(store => store.Id).ToList();
        // With no stores, defaultStoreId is 0.
        var defaultStoreId = storeIds.FirstOrDefault();

        var queued = 0;
        var alreadyQueued = 0;

        var pageIndex = 0;
        const int pageSize = GorgiasDefaults.QueueAllPageSize;

        while (true)
        {
            var customers = await _customerService.GetAllCustomersAsync(
                createdFromUtc: registeredFromUtc,
                customerRoleIds: new[] { registeredRole.Id },
                pageIndex: pageIndex,
                pageSize: pageSize);

            // Drops deleted customers, system accounts and customers without an email, then
            // resolves each customer's store. The storeId filter runs after that step, so a
            // customer whose registration store is not in the list is counted under the first
            // store.
            var candidates = customers
                .Where(customer => !customer.Deleted
                    && !customer.IsSystemAccount
                    && !string.IsNullOrWhiteSpace(customer.Email))
                .Select(customer => (
                    Customer: customer,
                    StoreId: storeIds.Contains(customer.RegisteredInStoreId)
                        ? customer.RegisteredInStoreId
                        : defaultStoreId))
                .Where(candidate => !storeId.HasValue || candidate.StoreId == storeId.Value)
                .ToList();

            if (candidates.Any())
            {
                // One query per page loads the existing records, keyed by CustomerId. ToDictionary
                // throws if two records share a customer.
                var existing = (await GetByCustomerIdsAsync(candidates.Select(candidate => candidate.Customer.Id).ToArray()))
                    .ToDictionary(record => record.CustomerId);

                var now = DateTime.UtcNow;
                var toInsert = new List<GorgiasCustomerSync>();
                var toUpdate = new List<GorgiasCustomerSync>();

                foreach (var candidate in candidates)
                {
                    var customer = candidate.Customer;
                    var resolvedStoreId = candidate.StoreId;

                    if (existing.TryGetValue(customer.Id, out var record))
                    {
                        // Already-queued records are left untouched. Any other status is re-queued
                        // with the Scan source, which resets Attempts.
                        if (record.Status == GorgiasSyncStatus.Queued)
                        {
                            alreadyQueued++;
                            continue;
                        }

                        SetQueued(record, customer, resolvedStoreId, GorgiasSyncSource.Scan);
                        // The timestamp is set here because the batch update below goes straight
                        // to the repository, not through this service's UpdateAsync.
                        record.UpdatedOnUtc = now;
                        toUpdate.Add(record);
                    }
                    else
                    {
                        toInsert.Add(new GorgiasCustomerSync
                        {
                            CustomerId = customer.Id,
                            StoreId = resolvedStoreId,
                            Status = GorgiasSyncStatus.Queued,
                            LastSource = GorgiasSyncSource.Scan,
                            Email = CommonHelper.EnsureMaximumLength(customer.Email.Trim(), GorgiasDefaults.MaxEmailLength),
                            CreatedOnUtc = now,
                            UpdatedOnUtc = now
                        });
                    }

                    queued++;
                }

                if (toUpdate.Any())
                    await _customerSyncRepository.UpdateAsync(toUpdate, false);

                if (toInsert.Any())
                {
                    // If the batch insert throws, each record is queued again one at a time
                    // through QueueCustomerAsync, which reloads or creates it. The counts were
                    // already incremented.
                    try
                    {
                        await _customerSyncRepository.InsertAsync(toInsert, false);
                    }
                    catch
                    {
                        foreach (var record in toInsert)
                        {
                            // Each record in toInsert was built from a candidate, so a match is
                            // found.
                            var customer = candidates.First(candidate => candidate.Customer.Id == record.CustomerId).Customer;
                            await QueueCustomerAsync(customer, record.StoreId, GorgiasSyncSource.Scan);
                        }
                    }
                }
            }

            if (!customers.HasNextPage)
                break;

            pageIndex++;
        }

        return (queued, alreadyQueued);
    }

    /// <summary>
    /// Returns the customer's registration store if it exists, otherwise the first store, or 0 when
    /// there are no stores or the customer is null and no stores exist.
    /// </summary>
    public virtual async Task<int> GetCustomerStoreIdAsync(Customer customer)
    {
        var stores = await _storeService.GetAllStoresAsync();
        if (customer is not null && stores.Any(store => store.Id == customer.RegisteredInStoreId))
            return customer.RegisteredInStoreId;

        return stores.FirstOrDefault()?.Id ?? 0;
    }
}
