/*
 * Serves the admin page and AJAX actions for a grid of per-customer Gorgias sync records. List
 * builds the search model with store and status dropdowns. The grid then posts its filters to
 * SyncList, which pages records through the sync service and adds the customer name, store name
 * and per-store subdomain to each row before returning JSON. The row and toolbar buttons call
 * SyncNow, QueueSelected, QueueAll and RunTask, which hand the work to the Gorgias services and
 * answer with a JSON message. SyncNow requires customer edit permission, and every other action
 * requires settings permission.
 */
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Factories;
using MelveVo.Plugin.Misc.Gorgias.Models;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services;
using Nop.Services.Customers;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.Gorgias.Controllers;

/// <summary>
/// Admin controller for the Gorgias customer-records grid.
/// </summary>
public class GorgiasCustomerSyncController : BaseAdminController
{
    #region Fields

    private readonly ICustomerService _customerService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly GorgiasModelFactory _modelFactory;
    private readonly IGorgiasCustomerSyncService _customerSyncService;
    private readonly IGorgiasService _gorgiasService;
    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;

    #endregion

    #region Ctor

    public GorgiasCustomerSyncController(
        GorgiasModelFactory modelFactory,
        ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        IGorgiasCustomerSyncService customerSyncService,
        IGorgiasService gorgiasService,
        ILocalizationService localizationService,
        ISettingService settingService,
        IStoreService storeService)
    {
        _modelFactory = modelFactory;
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _customerSyncService = customerSyncService;
        _gorgiasService = gorgiasService;
        _localizationService = localizationService;
        _settingService = settingService;
        _storeService = storeService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// GET /Admin/GorgiasCustomerSync/List
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List()
    {
        var model = new GorgiasCustomerSyncSearchModel();
        await PrepareSearchModelAsync(model);
        return View(GorgiasDefaults.GetViewPath("GorgiasCustomerGrid/List"), model);
    }

    /// <summary>
    /// POST grid data source.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> SyncList(GorgiasCustomerSyncSearchModel searchModel)
    {
        // Store and status ids of zero or less mean "All", because the dropdowns post "0" for that
        // entry. They become null so the search skips that filter, and the customer id filters
        // only when positive. The grid's page number starts at 1 while the search takes a 0-based
        // index, so page 1 becomes index 0.
        var records = await _customerSyncService.SearchAsync(
            searchModel.StoreId <= 0 ? null : searchModel.StoreId,
            searchModel.StatusId <= 0 ? null : searchModel.StatusId,
            searchModel.Email,
            searchModel.CustomerId > 0 ? searchModel.CustomerId : null,
            searchModel.Page - 1,
            searchModel.PageSize);

        // Customers are fetched in one batch and keyed by Id so each row needs only a dictionary
        // lookup. For example, records for customers 5, 5 and 9 produce the ids [5, 9].
        var customerIds = records.Select(r => r.CustomerId).Distinct().ToArray();
        var customers = (await _customerService.GetCustomersByIdsAsync(customerIds)).ToDictionary(c => c.Id);

        //Store display names for the grid
        var stores = await _storeService.GetAllStoresAsync();
        var storeNames = stores.ToDictionary(s => s.Id, s => s.Name);

        //Per-store subdomains
        var subdomains = new Dictionary<int, string>();
        // Settings are loaded once per store, however many rows there are, so each row's link uses
        // the subdomain of its own store.
        foreach (var s in stores)
        {
            var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(s.Id);
            subdomains[s.Id] = settings.Subdomain;
        }

        // Rows are built inside the callback that PrepareToGridAsync invokes. A record whose
        // customer is not among those loaded gets a null customer and name instead of failing, and
        // a store id with no match gets a null store name and subdomain.
        var model = await new GorgiasCustomerSyncListModel().PrepareToGridAsync(searchModel, records, () =>
        {
            return records.SelectAwait(async record =>
            {
                var customer = customers.GetValueOrDefault(record.CustomerId);
                var fullName = customer == null ? null : await _customerService.GetCustomerFullNameAsync(customer);
                return await _modelFactory.PrepareSyncModelAsync(record, customer, fullName,
                    storeNames.GetValueOrDefault(record.StoreId),
                    subdomains.GetValueOrDefault(record.StoreId));
            });
        });

        return Json(model);
    }

    /// <summary>
    /// Syncs a single customer to Gorgias immediately ("Sync now" row button).
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> SyncNow(int customerId)
    {
        // Only the result part of the returned pair is used. On success the customer id and the
        // Gorgias customer id fill the two placeholders of the success text; on failure the error
        // fills the failure text.
        var (_, result) = await _gorgiasService.SyncCustomerManuallyAsync(customerId);

        var message = result.Success
            ? string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Gorgias.Admin.Customers.SyncNow.Success"),
                customerId, result.GorgiasCustomerId)
            : string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Gorgias.Admin.Customers.SyncNow.Failed"),
                result.Error);

        return Json(new
        {
            success = result.Success,
            message
        });
    }

    /// <summary>
    /// Queues the selected sync records for the next run (grid checkboxes).
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> QueueSelected(ICollection<int> selectedIds)
    {
        // A null or empty selection returns a prompt without calling the service. This response
        // carries only Message and no success flag.
        if (selectedIds == null || !selectedIds.Any())
        {
            var message = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Gorgias.Admin.Customers.Queue.NoneSelected");
            return Json(new { Message = message });
        }

        // The second value of the returned pair is discarded, so the message reports only how many
        // records were queued.
        var (queued, _) = await _gorgiasService.QueueRecordsAsync(selectedIds.ToList());

        var text = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Gorgias.Admin.Customers.Queue.Selected");
        return Json(new
        {
            Message = string.Format(text, queued)
        });
    }

    /// <summary>
    /// Queues customers for the next run (bulk grid button). When
    /// <paramref name="from"/> is set, only registered customers from that
    /// date (current time zone) on are queued.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> QueueAll(int storeId, DateTime? from)
    {
        // The date is read in the admin's current time zone. Its time part is dropped, and
        // midnight of that day is converted to UTC, so an afternoon value still includes customers
        // registered earlier that day.
        DateTime? fromUtc = null;
        if (from.HasValue)
            fromUtc = _dateTimeHelper.ConvertToUtcTime(
                from.Value.Date, await _dateTimeHelper.GetCurrentTimeZoneAsync());

        // A store id of zero or less queues across all stores. Both counts fill the message, in
        // the order queued, then already queued.
        var (queued, alreadyQueued) = await _customerSyncService.QueueAllRegisteredAsync(
            storeId <= 0 ? null : storeId, fromUtc);

        var text = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Gorgias.Admin.Customers.Queue.All");
        return Json(new
        {
            Message = string.Format(text, queued, alreadyQueued)
        });
    }

    /// <summary>
    /// Runs the sync right now (the "Run task now" grid button) and reports
    /// the result. If a run is already in progress, it reports that instead.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RunTask()
    {
        try
        {
            //a manual run waits for a run already in progress instead of skipping
            var runResult = await _gorgiasService.SyncCustomersAsync(null, true);

            string text;
            // The busy text appears only when a run was busy and nothing was processed. A busy run
            // that still processed records shows the normal summary.
            if (runResult.IsBusy && runResult.Processed == 0)
            {
                text = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Gorgias.Admin.Customers.RunTask.Busy");
            }
            else
            {
                var summary = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Gorgias.Admin.Customers.RunTask.Done");
                // The summary placeholders are filled in the order processed, succeeded,
                // unchanged, failed, skipped.
                text = string.Format(summary, runResult.Processed, runResult.Succeeded,
                    runResult.Unchanged, runResult.Failed, runResult.Skipped);
            }

            // Errors are added after the summary. Any error sets success to false, even when the
            // counts look normal.
            if (runResult.Errors.Any())
                text += " · " + string.Join(" · ", runResult.Errors);

            return Json(new
            {
                success = !runResult.Errors.Any(),
                message = text
            });
        }
        catch (Exception ex)
        {
            // Any exception is returned as a JSON failure carrying its message, so the grid button
            // shows text rather than receiving an error response. This prefix is not localized.
            return Json(new { success = false, message = "Sync failed: " + ex.Message });
        }
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Prepares the search model (store + status dropdowns).
    /// </summary>
    private async Task PrepareSearchModelAsync(GorgiasCustomerSyncSearchModel searchModel)
    {
        // The page size is set before the dropdowns are filled.
        searchModel.SetGridPageSize();

        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");
        // The "All" entry uses the value "0", which SyncList turns into a null store filter.
        searchModel.AvailableStores.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(store.Name, store.Id.ToString()));

        // The options are built from the GorgiasSyncStatus enum and converted to MVC
        // SelectListItems. The "All" entry with the value "0" is then inserted at index 0, so it
        // appears first.
        searchModel.AvailableStatuses = (await GorgiasSyncStatus.Queued.ToSelectListAsync(false, null))
            .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value))
            .ToList();
        searchModel.AvailableStatuses.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));

        //Configured subdomain prefixes the "gorgias id" link
        var settings = await _settingService.LoadSettingAsync<GorgiasSettings>();
        // Settings are loaded here without a store id. SyncList, by contrast, uses each row's own
        // store settings for the link.
        searchModel.Subdomain = settings.Subdomain;
    }

    #endregion
}
