/*
 * Admin pages for browsing and managing the plugin's log entries. List renders the search page
 * after PrepareSearchModelAsync fills the store, type and level dropdowns. The grid then posts its
 * filters to LogList, which converts the dates to UTC and asks IGorgiasLogService for one page. It
 * loads the orders and customers that page refers to in bulk before mapping each entry to a row.
 * View shows a single entry including its Details, while Delete, DeleteSelected and ClearAll
 * remove one, several or all entries; every action requires the manage-settings permission.
 */
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Models;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;


namespace MelveVo.Plugin.Misc.Gorgias.Controllers;

public class GorgiasLogController : BaseAdminController
{
    private readonly ICustomerService _customerService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IGorgiasLogService _logService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IOrderService _orderService;
    private readonly IStoreService _storeService;

    public GorgiasLogController(ICustomerService customerService,
            IDateTimeHelper dateTimeHelper,
            IGorgiasLogService logService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IOrderService orderService,
            IStoreService storeService)
    {
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _logService = logService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _storeService = storeService;
    }

    /// <summary>
    /// Each dropdown gets a leading "All" item with an empty value, so choosing it posts no id, and
    /// LogList's "&gt; 0" checks then turn that into no filter.
    /// </summary>
    private async Task PrepareSearchModelAsync(GorgiasLogSearchModel searchModel)
    {
        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");

        searchModel.SetGridPageSize();

        searchModel.AvailableStores.Add(new SelectListItem(allText, ""));
        foreach (var store in await _storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        // Sidebar only supplies the enum type: ToSelectListAsync lists every GorgiasLogType value,
        // and passing false leaves none of them preselected; the same pattern is used for
        // GorgiasLogLevel below.
        searchModel.AvailableLogTypes = (await GorgiasLogType.Sidebar.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        searchModel.AvailableLogTypes.Insert(0, new SelectListItem(allText, ""));

        searchModel.AvailableLogLevels = (await GorgiasLogLevel.Success.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        searchModel.AvailableLogLevels.Insert(0, new SelectListItem(allText, ""));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(int? orderId = null, int? customerId = null)
    {
        // Ids come from links on other admin pages to pre-filter the grid; null or non-positive
        // ids become null so no filter is applied (null > 0 is false).
        var model = new GorgiasLogSearchModel
        {
            OrderId = orderId > 0 ? orderId : null,
            CustomerId = customerId > 0 ? customerId : null
        };

        await PrepareSearchModelAsync(model);

        return View(GorgiasDefaults.GetViewPath("Log"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> LogList(GorgiasLogSearchModel searchModel)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        // Filter dates are entered in the admin user's time zone and converted to UTC because
        // entries store CreatedOnUtc.
        var createdFromUtc = searchModel.CreatedFrom.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone)
            : (DateTime?)null;

        // The end date is pushed forward one day so entries from anywhere on the chosen day fall
        // below the bound; for example, a CreatedTo of March 5 yields March 6 00:00 converted to
        // UTC, which keeps everything logged on March 5.
        var createdToUtc = searchModel.CreatedTo.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1)
            : (DateTime?)null;

        // Every numeric filter of 0 or less is passed as null, which means the search does not
        // filter on it.
        var logItems = await _logService.SearchAsync(createdFromUtc, createdToUtc,
            storeId: searchModel.StoreId > 0 ? searchModel.StoreId : null,
            logTypeId: searchModel.LogTypeId > 0 ? searchModel.LogTypeId : null,
            logLevelId: searchModel.LogLevelId > 0 ? searchModel.LogLevelId : null,
            customerId: searchModel.CustomerId > 0 ? searchModel.CustomerId : null,
            orderId: searchModel.OrderId > 0 ? searchModel.OrderId : null,
            searchText: searchModel.SearchText,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Only the current page's distinct non-zero ids are loaded, with one call for orders and
        // one for customers instead of one per row; the dictionaries give the row mapping a lookup
        // by id.
        var orders = (await _orderService.GetOrdersByIdsAsync(logItems.Where(item => item.OrderId > 0).Select(item => item.OrderId).Distinct().ToArray()))
            .ToDictionary(order => order.Id);

        var customers = (await _customerService.GetCustomersByIdsAsync(logItems.Where(item => item.CustomerId > 0).Select(item => item.CustomerId).Distinct().ToArray()))
            .ToDictionary(customer => customer.Id);

        var stores = (await _storeService.GetAllStoresAsync())
            .ToDictionary(store => store.Id, store => store.Name);

        // PrepareToGridAsync takes logItems for the paging totals, and the lambda maps the rows
        // asynchronously, because enum localization and time conversion are awaited for each
        // entry.
        var model = await new GorgiasLogListModel().PrepareToGridAsync(searchModel, logItems, () =>
        {
            return logItems.SelectAwait(async logItem =>
            {
                return new GorgiasLogModel
                {
                    Id = logItem.Id,
                    StoreName = stores.GetValueOrDefault(logItem.StoreId),
                    LogTypeId = logItem.LogTypeId,
                    LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
                    LogLevelId = logItem.LogLevelId,
                    LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                    CustomerId = logItem.CustomerId,
                    CustomerEmail = customers.GetValueOrDefault(logItem.CustomerId)?.Email ?? (logItem.CustomerId <= 0 ? null : logItem.CustomerId.ToString()),
                    OrderId = logItem.OrderId,
                    CustomOrderNumber = orders.GetValueOrDefault(logItem.OrderId)?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
                    AgentEmail = logItem.AgentEmail,
                    Message = logItem.Message,
                    CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
                };
            });
        });

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> View(int id)
    {
        // An unknown id sends the user back to the list instead of showing an error.
        var logItem = await _logService.GetByIdAsync(id);
        if (logItem == null)
            return RedirectToAction("List");

        // Each lookup is skipped when its id is 0 or less, and the model then falls back to the
        // raw id or null, as in the grid.
        var order = logItem.OrderId > 0 ? await _orderService.GetOrderByIdAsync(logItem.OrderId) : null;
        var customer = logItem.CustomerId > 0 ? await _customerService.GetCustomerByIdAsync(logItem.CustomerId) : null;
        var store = logItem.StoreId > 0 ? await _storeService.GetStoreByIdAsync(logItem.StoreId) : null;

        // Unlike the grid rows, this model also carries Details, which only this view shows.
        var model = new GorgiasLogModel
        {
            Id = logItem.Id,
            StoreName = store?.Name,
            LogTypeId = logItem.LogTypeId,
            LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
            LogLevelId = logItem.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
            CustomerId = logItem.CustomerId,
            CustomerEmail = customer?.Email ?? (logItem.CustomerId > 0 ? logItem.CustomerId.ToString() : null),
            OrderId = logItem.OrderId,
            CustomOrderNumber = order?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
            AgentEmail = logItem.AgentEmail,
            Message = logItem.Message,
            Details = logItem.Details,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
        };

        return View(GorgiasDefaults.GetViewPath("LogView"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Delete(int id)
    {
        // An unknown id is ignored, so the redirect happens without a success notification.
        var logItem = await _logService.GetByIdAsync(id);
        if (logItem != null)
        {
            await _logService.DeleteAsync(logItem);
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.System.Log.Deleted"));
        }

        return RedirectToAction("List");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // A missing or empty selection returns 204 without calling the service.
        if (selectedIds == null || !selectedIds.Any())
            return NoContent();

        // All selected ids are deleted in one service call; ids that do not exist are not checked
        // here.
        await _logService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ClearAll()
    {
        // Every log entry is removed, whatever filters the grid currently shows.
        await _logService.ClearAsync();

        return Json(new { Result = true });
    }
}
