/*
 * Runs an admin-requested sync for one customer outside the scheduled batch. It reuses the store
 * of the existing sync record, checks the store's settings and the license, then takes that
 * store's lock. While holding the lock it queues the customer and immediately syncs the saved
 * record with force on.
 */
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

public partial class GorgiasService
{
    #region Methods

    /// <summary>
    /// Queues the customer and syncs it to Gorgias right away, forcing a resync even when the payload is unchanged
    /// </summary>
    public virtual async Task<(GorgiasCustomerSync record, GorgiasSyncResult result)> SyncCustomerManuallyAsync(int customerId)
    {
        var customer = await _customerService.GetCustomerByIdAsync(customerId);
        if (customer == null || customer.Deleted)
            return (null, new GorgiasSyncResult { Error = $"Customer #{customerId} not found or deleted" });

        var existingRecord = await _customerSyncService.GetByCustomerIdAsync(customerId);
        // Uses the stored record's store when it is positive. Otherwise the store is worked out
        // from the customer, the same way the event handlers do it.
        var storeId = existingRecord?.StoreId > 0
            ? existingRecord.StoreId
            : await _customerSyncService.GetCustomerStoreIdAsync(customer);

        var store = await _storeService.GetStoreByIdAsync(storeId);
        if (store == null)
            return (null, new GorgiasSyncResult { Error = "Store not found" });

        var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(storeId);
        if (!settings.Enabled || !HasApiCredentials(settings))
            return (null, new GorgiasSyncResult { Error = "Gorgias integration is disabled or API credentials are missing" });

        var warning = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(warning))
            return (null, new GorgiasSyncResult { Error = warning });

        // This is the same per-store lock that the batch sync uses. The method waits up to
        // ManualRunWait and reports the store as busy if the lock is not free by then.
        var storeLock = GetStoreLock(storeId);
        if (!await storeLock.WaitAsync(GorgiasDefaults.ManualRunWait))
            return (null, new GorgiasSyncResult { Error = "Sync is already in progress, please try again later" });

        try
        {
            // The customer is queued first so that a saved record exists. force: true makes the
            // sync run even when the payload has not changed.
            var savedRecord = await _customerSyncService.QueueCustomerAsync(customer, storeId, GorgiasSyncSource.Admin);
            var result = await SyncRecordAsync(savedRecord, settings, store, CreateConnection(settings, storeId), force: true);

            return (savedRecord, result);
        }
        finally
        {
            // The lock is released in finally, so an exception during the sync does not leave the
            // store locked.
            storeLock.Release();
        }
    }

    #endregion
}
