/*
 * Defines access to per-customer sync records: lookups by customer or record id, paged search,
 * updates and deletes, and queueing customers for sync. GetOrCreateAsync takes an initial status
 * and a source. QueueAllRegisteredAsync can be limited to a store and a registration date, and
 * reports how many customers it queued and how many were already queued.
 */
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Core;
using Nop.Core.Domain.Customers;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

public interface IGorgiasCustomerSyncService
{
    Task<GorgiasCustomerSync> GetByCustomerIdAsync(int customerId);
    
    Task<IList<GorgiasCustomerSync>> GetByCustomerIdsAsync(int[] customerIds);

    Task<GorgiasCustomerSync> GetByIdAsync(int id);
    
    Task UpdateAsync(GorgiasCustomerSync record);
    
    Task DeleteAsync(GorgiasCustomerSync record);

    Task<IPagedList<GorgiasCustomerSync>> SearchAsync(
        int? storeId = null, int? statusId = null, string email = null, int? customerId = null,
        int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>
    /// Takes the store, the current UTC time and a batch size from the caller rather than reading
    /// the clock itself.
    /// </summary>
    Task<IList<GorgiasCustomerSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize);

    Task<GorgiasCustomerSync> GetOrCreateAsync(Customer customer, int storeId, GorgiasSyncStatus initialStatus, GorgiasSyncSource source);

    Task<GorgiasCustomerSync> QueueCustomerAsync(Customer customer, int storeId, GorgiasSyncSource source);

    Task<(int Queued, int AlreadyQueued)> QueueAllRegisteredAsync(int? storeId, DateTime? registeredFromUtc);

    Task<int> GetCustomerStoreIdAsync(Customer customer);
}
