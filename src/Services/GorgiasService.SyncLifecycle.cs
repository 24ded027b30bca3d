/*
 * Runs the queued customer sync and feeds the queue. SyncCustomersAsync checks the license once,
 * then processes each selected store under a per-store lock. For each store it takes a batch of
 * due records and tallies the outcomes into a shared GorgiasRunResult. The event handlers for
 * customer changes and orders add customers to the queue after checking the store's settings and,
 * for customer updates, a cached fingerprint. The deletion handlers either remove the sync record
 * or mark it skipped. Exceptions in the handlers are logged and never rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Infrastructure.Cache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.News;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.News;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.Gorgias.Services
{
    public partial class GorgiasService : IGorgiasService
    {
        #region Sync lifecycle

        /// <summary>
        /// Returns quietly when the store has sync turned off or has no credentials. Those stores
        /// add nothing to the run result.
        /// </summary>
        protected virtual async Task SyncCustomersPerStoreAsync(Store store, GorgiasRunResult runResult, bool waitForRun)
        {
            var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(store.Id);
            if (!settings.Enabled || !settings.CustomerSyncEnabled || !HasApiCredentials(settings))
            {
                return;
            }

            var storeLock = GetStoreLock(store.Id);
            // A scheduled run does not wait: TimeSpan.Zero gives up at once if another sync holds
            // the lock. A run with waitForRun waits up to ManualRunWait. Either way, giving up
            // marks the run as busy.
            if (!await storeLock.WaitAsync(waitForRun ? GorgiasDefaults.ManualRunWait : TimeSpan.Zero))
            {
                runResult.IsBusy = true;
                return;
            }

            try
            {
                var connection = CreateConnection(settings, store.Id);
                // Clamps the configured batch size, so 0 becomes 1 and a value above
                // MaxSyncBatchSize becomes that maximum.
                var batchSize = Math.Clamp(settings.SyncBatchSize, 1, GorgiasDefaults.MaxSyncBatchSize);
                var records = await _customerSyncService.GetDueAsync(store.Id, DateTime.UtcNow, batchSize);
                foreach (var record in records)
                {
                    // Processed is counted before the outcome, so it includes records that end the
                    // batch early.
                    runResult.Processed++;

                    GorgiasSyncResult result;
                    try
                    {
                        result = await SyncRecordAsync(record, settings, store, connection, force: false);
                    }
                    catch (Exception exception)
                    {
                        // An exception thrown for one record is recorded as a failure on that
                        // record, and the loop moves on to the next record.
                        result = await FailSyncAsync(record, settings, exception.Message, exception.ToString(), true);
                    }

                    // A connection problem stops the whole batch for this store. The records not
                    // yet handled stay in the queue, and finally still releases the lock.
                    if (result.IsConnectionProblem)
                    {
                        runResult.Errors.Add($"{store.Name}: {result.Error}");
                        return;
                    }

                    // The checks run in this order: Skipped, then Unchanged, then Success. Each
                    // record therefore increments exactly one counter.
                    if (result.Skipped)
                    {
                        runResult.Skipped++;
                    }
                    else if (result.Unchanged)
                    {
                        runResult.Unchanged++;
                    }
                    else if (result.Success)
                    {
                        runResult.Succeeded++;
                    }
                    else
                    {
                        runResult.Failed++;
                    }
                }
            }
            finally
            {
                storeLock.Release();
            }
        }

        /// <summary>
        /// With storeId null, every store is processed. With a value, only the matching store is
        /// processed, and an id that matches no store does nothing.
        /// </summary>
        public virtual async Task<GorgiasRunResult> SyncCustomersAsync(int? storeId = null, bool waitForRun = false)
        {
            var runResult = new GorgiasRunResult();
            // A license error ends the run before any store is touched, and the error is returned
            // in the result.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                await _logger.WarningAsync(licenseError);
                runResult.Errors.Add(licenseError);
                return runResult;
            }

            var stores = await _storeService.GetAllStoresAsync();
            foreach (var store in stores)
            {
                if (storeId.HasValue && store.Id != storeId.Value)
                {
                    continue;
                }

                // An exception in one store is recorded and logged, and the loop goes on to the
                // remaining stores.
                try
                {
                    await SyncCustomersPerStoreAsync(store, runResult, waitForRun);
                }
                catch (Exception exception)
                {
                    runResult.Errors.Add($"{store.Name}: {exception.Message}");
                    await _logger.ErrorAsync($"Error while synchronizing Gorgias customers for store {store.Id} ({store.Name}).", exception);
                    // The store's settings are reloaded so that its own log mode filters the error
                    // entry.
                    var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(store.Id);
                    await _logService.LogAsync(settings, store.Id, GorgiasLogType.CustomerSync, GorgiasLogLevel.Error, "Error while synchronizing Gorgias customers for store " + store.Name + "." + exception.Message, exception.ToString());
                }
            }

            return runResult;
        }

        public virtual async Task<(int Queued, int Skipped)> QueueRecordsAsync(IList<int> recordIds)
        {
            var queued = 0;
            var skipped = 0;
            // A null list is treated as empty. Non-positive and duplicate ids are dropped before
            // lookup.
            foreach (var id in recordIds?.Where(id => id > 0).Distinct() ?? [])
            {
                var record = await _customerSyncService.GetByIdAsync(id);
                // Ids with no record are ignored and do not count in either total.
                if (record is null)
                {
                    continue;
                }

                var customer = await _customerService.GetCustomerByIdAsync(record.CustomerId);
                if (customer is null || customer.Deleted || string.IsNullOrWhiteSpace(customer.Email))
                {
                    skipped++;
                    continue;
                }

                // The customer is requeued under the store saved on the record.
                await _customerSyncService.QueueCustomerAsync(customer, record.StoreId, GorgiasSyncSource.Admin);
                queued++;
            }

            return (queued, skipped);
        }

        public virtual async Task HandleCustomerEventAsync(Customer customer, GorgiasSyncSource source)
        {
            // Deleted customers, system accounts and customers without an email are never queued.
            if (customer is null || customer.Deleted || customer.IsSystemAccount || string.IsNullOrWhiteSpace(customer.Email))
            {
                return;
            }

            try
            {
                var storeId = await _customerSyncService.GetCustomerStoreIdAsync(customer);
                var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(storeId);
                if (!settings.Enabled || !settings.CustomerSyncEnabled || !HasApiCredentials(settings))
                {
                    return;
                }

                // Registration and update events each have their own switch. Other sources pass
                // these two checks.
                if (source == GorgiasSyncSource.Registration && !settings.SyncOnRegistration)
                {
                    return;
                }

                if (source == GorgiasSyncSource.CustomerUpdated && !settings.SyncOnCustomerUpdate)
                {
                    return;
                }

                var fingerprint = GetCustomerFingerprint(customer);
                var fingerprintKey = _staticCacheManager.PrepareKeyForDefaultCache(GorgiasCacheKeys.CustomerFingerprintCacheKey, customer.Id);
                // Only CustomerUpdated events compare against the cached fingerprint. If it is
                // identical, the update is ignored as a repeat. Other sources always continue past
                // this check.
                if (source == GorgiasSyncSource.CustomerUpdated
                    && string.Equals(await _staticCacheManager.GetAsync<string>(fingerprintKey, (string)null), fingerprint, StringComparison.Ordinal))
                {
                    return;
                }

                // When SyncGuests is off, only customers in an active registered role are queued.
                if (!settings.SyncGuests && !await _customerService.IsRegisteredAsync(customer, onlyActiveCustomerRoles: true))
                {
                    return;
                }

                // The fingerprint is cached after the guest check and before queueing. A later
                // update with the same fingerprint is then ignored.
                await _staticCacheManager.SetAsync(fingerprintKey, fingerprint);

                var existingRecord = await _customerSyncService.GetByCustomerIdAsync(customer.Id);
                // A customer who is already queued is not queued a second time.
                if (existingRecord?.Status == GorgiasSyncStatus.Queued)
                {
                    return;
                }

                // The store of an existing record is kept. Otherwise the store worked out from the
                // customer is used.
                await _customerSyncService.QueueCustomerAsync(customer, (existingRecord?.StoreId > 0 ? existingRecord.StoreId : storeId), source);
            }
            catch (Exception exception)
            {
                // Failures are logged and swallowed, so an error here does not propagate to the
                // code that raised the customer event.
                await LogMessageAsync($"Gorgias sync queue failed for customer {customer.Id} after {source}: {exception.Message}");
            }
        }

        public virtual async Task HandleOrderEventAsync(Order order)
        {
            if (order is null)
            {
                return;
            }

            try
            {
                // Settings come from the order's store. The order events switch must be on as well
                // as the general sync switches.
                var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(order.StoreId);
                if (!settings.Enabled || !settings.CustomerSyncEnabled || !settings.SyncOnOrderEvents || !HasApiCredentials(settings))
                {
                    return;
                }

                var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
                if (customer is null || customer.Deleted || customer.IsSystemAccount || string.IsNullOrWhiteSpace(customer.Email))
                {
                    return;
                }

                if (!settings.SyncGuests && !await _customerService.IsRegisteredAsync(customer, onlyActiveCustomerRoles: true))
                {
                    return;
                }

                var existingRecord = await _customerSyncService.GetByCustomerIdAsync(customer.Id);
                if (existingRecord?.Status == GorgiasSyncStatus.Queued)
                {
                    return;
                }

                // Unlike customer events, order events always queue the customer under the order's
                // store.
                await _customerSyncService.QueueCustomerAsync(customer, order.StoreId, GorgiasSyncSource.OrderEvent);
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"Gorgias sync queue failed for the customer order {order.Id}: {exception.Message}");
            }
        }

        /// <summary>
        /// Removes the local sync record only; nothing is deleted in Gorgias. A log entry, with a
        /// link when GetCustomerUrl returns one, is written only if the customer had a Gorgias id.
        /// </summary>
        public virtual async Task HandleCustomerPermanentlyDeletedAsync(int customerId, string email)
        {
            try
            {
                var record = await _customerSyncService.GetByCustomerIdAsync(customerId);
                if (record is null)
                {
                    return;
                }

                var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(record.StoreId);
                // The Gorgias id is read before the record is deleted, because it is used for the
                // log entry afterwards.
                var gorgiasCustomerId = record.GorgiasCustomerId;
                await _customerSyncService.DeleteAsync(record);
                if (gorgiasCustomerId.HasValue)
                {
                    var customerUrl = GorgiasDefaults.GetCustomerUrl(settings.Subdomain, gorgiasCustomerId);
                    await _logService.LogAsync(settings, record.StoreId, GorgiasLogType.CustomerSync, GorgiasLogLevel.Success, $"Permanently deleted the local sync record of nopCommerce customer {customerId} after permanently deleting the customer in nopCommerce. The Gorgias customer was not deleted (Gorgias ID {gorgiasCustomerId}).{(string.IsNullOrEmpty(customerUrl) ? string.Empty : $" {customerUrl}")}", customerId: customerId);
                }
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"Gorgias customer deletion failed for customer {customerId}: {exception.Message}");
            }
        }

        public virtual async Task HandleCustomerDeletedAsync(Customer customer)
        {
            if (customer is null)
            {
                return;
            }

            try
            {
                var record = await _customerSyncService.GetByCustomerIdAsync(customer.Id);
                // A missing record, or one that is already skipped, is left as it is.
                if (record is null || record.Status == GorgiasSyncStatus.Skipped)
                {
                    return;
                }

                record.Status = GorgiasSyncStatus.Skipped;
                record.LastError = "The nopCommerce customer was permanently deleted.";
                // The record is kept and marked skipped, and its next attempt time is cleared.
                record.NextAttemptOnUtc = null;
                await _customerSyncService.UpdateAsync(record);
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"Gorgias sync record update failed for the customer {customer.Id}: {exception.Message}");
            }
        }

        /// <summary>
        /// Builds a JSON text node from a path and a title. It is a static helper that uses no
        /// instance state.
        /// </summary>
        protected static JObject TextNode(string path, string title)
        {
            return new JObject
            {
                ["type"] = "text",
                ["path"] = path,
                ["title"] = title
            };
        }

        #endregion
    }
}
