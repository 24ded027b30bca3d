/*
 * Renders Gorgias content into nopCommerce widget zones: a chat snippet and an "ask about this
 * order" button on public pages, and status cards on the admin customer and order detail pages.
 * InvokeAsync chooses a builder from the widget zone name and the type of additionalData. Each
 * builder loads GorgiasSettings for the relevant store, runs its visibility and permission checks,
 * checks the licence through GetExpiredLicenseMessageAsync, and then returns a view model. Any
 * case that should show nothing returns empty content, so errors and disabled features leave the
 * host page unchanged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Factories;
using MelveVo.Plugin.Misc.Gorgias.Logger;
using MelveVo.Plugin.Misc.Gorgias.Models;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Customers;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Order;
using System.Net;

namespace MelveVo.Plugin.Misc.Gorgias.Components
{
    /// <summary>
    /// The component is registered under the name "Gorgias", and the host resolves it by that name
    /// when it renders widget zones.
    /// </summary>
    [ViewComponent(Name = "Gorgias")]
    public class GorgiasViewComponent(ZENDATRALogger zendatraLogger,
        IAddressService addressService,
        ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        IGorgiasCustomerSyncService customerSyncService,
        IGorgiasLogService logService,
        IGorgiasService gorgiasService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        ILogger logger,
        IOrderService orderService,
        IPermissionService permissionService,
        ISettingService settingService,
        IStoreContext storeContext,
        IWorkContext workContext,
        LocalizationSettings localizationSettings,
        StoreInformationSettings storeInformationSettings,
        TestDataPlugin vsn) : NopViewComponent
    {
        #region Fields

        /// <summary>
        /// Every field is a readonly copy of a primary-constructor parameter. The component reads
        /// them but never reassigns them.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger = zendatraLogger;
        private readonly IAddressService _addressService = addressService;
        private readonly ICustomerService _customerService = customerService;
        private readonly IDateTimeHelper _dateTimeHelper = dateTimeHelper;
        private readonly IGenericAttributeService _genericAttributeService = genericAttributeService;
        private readonly IGorgiasCustomerSyncService _customerSyncService = customerSyncService;
        private readonly IGorgiasLogService _logService = logService;
        private readonly IGorgiasService _gorgiasService = gorgiasService;
        private readonly ILanguageService _languageService = languageService;
        private readonly ILocalizationService _localizationService = localizationService;
        private readonly ILogger _logger = logger;
        private readonly IOrderService _orderService = orderService;
        private readonly IPermissionService _permissionService = permissionService;
        private readonly ISettingService _settingService = settingService;
        private readonly IStoreContext _storeContext = storeContext;
        private readonly IWorkContext _workContext = workContext;
        private readonly LocalizationSettings _localizationSettings = localizationSettings;
        private readonly StoreInformationSettings _storeInformationSettings = storeInformationSettings;
        private readonly TestDataPlugin _vsn = vsn;

        #endregion

        #region Utilities

        /// <summary>
        /// Returns the licence message when the licence has expired; returns null otherwise.
        /// </summary>
        protected virtual async Task<string> GetExpiredLicenseMessageAsync()
        {
            // The status is declared outside the try block so that the expiry check after the
            // catch can read it.
            LicenseStatus licenseStatus;
            try
            {
                licenseStatus = await _vsn.GetLicenseStatusAsync();
            }
            catch (Exception exception)
            {
                // A failed licence lookup is logged and treated as "not expired", so the Gorgias
                // features stay usable. The inner catch keeps a logging failure from escaping as
                // well.
                try
                {
                    //if we get some error for license check we write log and allow work with functionality
                    await _logger.ErrorAsync(exception.Message, exception);
                }
                catch { }

                return null;
            }

            // Only these two statuses produce a message. Every other status returns null, and
            // callers treat null or empty as "render normally".
            if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
                return await _vsn.GetMessageAboutLicenceAsync();

            return null;
        }

        protected virtual IViewComponentResult LicenseMessageResult(string message)
        {
            // The message is HTML-encoded before it goes into the warning alert markup, so any
            // characters in it display as text and are not parsed as HTML.
            return new HtmlContentViewComponentResult(new HtmlString(
                "<div class=\"alert alert-warning\" role=\"alert\">" + WebUtility.HtmlEncode(message) + "</div>"));
        }

        /// <summary>
        /// Returns the current request path without the SEO language segment (e.g. "/de/electronics" -> "/electronics")
        /// so URL matching works regardless of whether SEO-friendly language URLs are enabled.
        /// </summary>
        protected virtual async Task<string> GetRequestPathAsync(int storeId)
        {
            // A missing path falls back to "/". The path is lowercased so that matching against
            // the lowercased hidden-page list ignores case.
            var path = (HttpContext.Request.Path.Value ?? "/").ToLowerInvariant();

            // With SEO language URLs turned off, no language prefix can be present, so the path is
            // returned unchanged.
            if (!_localizationSettings.SeoFriendlyUrlsForLanguagesEnabled)
                return path;

            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Only a two-character first segment can be a language code. For example, "/about-us"
            // has the 8-character first segment "about-us" and is returned as it is.
            if (segments.Length == 0 || segments[0].Length != 2)
                return path;

            // Only languages available in this store count. A two-letter segment that matches none
            // of their SEO codes is kept as part of the path.
            var languages = await _languageService.GetAllLanguagesAsync(storeId: storeId);
            var isLanguageSegment = languages.Any(language => string.Equals(language.UniqueSeoCode, segments[0], StringComparison.InvariantCultureIgnoreCase));
            if (!isLanguageSegment)
                return path;

            // When the language segment is the whole path, the result is the root. For example,
            // "/fr" splits to ["fr"], joining the remaining segments gives "", and the result is
            // "/".
            return "/" + string.Join("/", segments.Skip(1));
        }

        /// <summary>
        /// Gets the chat widget (public widget zone)
        /// </summary>
        protected virtual async Task<IViewComponentResult> GetChatWidgetAsync()
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            // Settings are loaded for the current store, so every chat flag below is per store.
            var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(store.Id);

            if (!settings.Enabled || !settings.ChatEnabled)
                return Content(string.Empty);

            // An empty snippet means nothing can be injected. That case returns before the licence
            // check, so no licence warning shows either.
            var snippet = GorgiasModelFactory.GetChatSnippet(settings);
            if (string.IsNullOrEmpty(snippet))
                return Content(string.Empty);

            // An expired licence replaces the chat widget with a visible warning instead of
            // loading the chat.
            var licenseMessage = await GetExpiredLicenseMessageAsync();
            if (!string.IsNullOrEmpty(licenseMessage))
                return LicenseMessageResult(licenseMessage);

            //don't inject on excluded pages
            var path = await GetRequestPathAsync(store.Id);
            // Hidden pages are entered one per line. Each entry is trimmed, lowercased and given a
            // leading slash, so "cart\r\n/checkout" becomes "/cart" and "/checkout".
            var hiddenPages = (settings.ChatHiddenPages ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(page => page.ToLowerInvariant())
                .Select(page => page.StartsWith('/') ? page : "/" + page);
            // The match is by prefix, so the entry "/checkout" also hides the chat on
            // "/checkout/completed".
            if (hiddenPages.Any(page => path.StartsWith(page, StringComparison.InvariantCulture)))
                return Content(string.Empty);

            //respect EU cookie law consent
            var customer = await _workContext.GetCurrentCustomerAsync();
            // Consent is enforced only when both the plugin option and the store's EU cookie
            // warning are on. The accepted flag is read per store from the customer's generic
            // attributes.
            if (settings.ChatRequireCookieConsent && _storeInformationSettings.DisplayEuCookieLawWarning
                && !await _genericAttributeService.GetAttributeAsync<bool>(customer, NopCustomerDefaults.EuCookieLawAcceptedAttribute, store.Id))
                return Content(string.Empty);

            // Email starts empty, which the view receives when the visitor is not identified.
            var model = new ChatWidgetModel { Snippet = snippet, Email = string.Empty };

            // Only registered customers with a valid email are identified to the chat. Guests and
            // invalid addresses keep the empty email.
            if (settings.ChatIdentifyCustomer
                && CommonHelper.IsValidEmail(customer.Email)
                && await _customerService.IsRegisteredAsync(customer))
                model.Email = customer.Email.Trim();

            // The debug log records the path and whether the visitor was identified, but not the
            // email address.
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"Chat widget: path={path}, identified={!string.IsNullOrEmpty(model.Email)}");

            return View(GorgiasDefaults.GetViewPath("MelveVo.Gorgias/Public/ChatWidget"), model);
        }

        /// <summary>
        /// Gets the ask about order button (public widget zone)
        /// </summary>
        protected virtual async Task<IViewComponentResult> GetAskAboutOrderButtonAsync(OrderDetailsModel orderDetailsModel)
        {
            // No button is shown when the model is missing, when the order id is 0, or on the
            // printable order page.
            if (orderDetailsModel == null || orderDetailsModel.Id == 0 || orderDetailsModel.PrintMode)
                return Content(string.Empty);

            //the order must belong to the displaying customer
            var order = await _orderService.GetOrderByIdAsync(orderDetailsModel.Id);
            var customer = await _workContext.GetCurrentCustomerAsync();
            // The button appears only for an existing, non-deleted order that belongs to the
            // customer viewing it. This keeps a customer from asking about someone else's order by
            // id.
            if (order == null || order.Deleted || order.CustomerId != customer.Id)
                return Content(string.Empty);

            // Settings come from the order's store, not the current store, so a multi-store order
            // uses its own configuration.
            var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(order.StoreId);
            // The button needs the plugin enabled, order questions enabled, and API credentials
            // configured.
            if (!settings.Enabled || !settings.OrderQuestionEnabled || !_gorgiasService.HasApiCredentials(settings))
                return Content(string.Empty);

            var licenseMessage = await GetExpiredLicenseMessageAsync();
            if (!string.IsNullOrEmpty(licenseMessage))
                return LicenseMessageResult(licenseMessage);

            // The view model carries only the order id, taken from the loaded order entity rather
            // than from the incoming model.
            var model = new AskAboutOrderButtonModel
            {
                OrderId = order.Id
            };

            return View(GorgiasDefaults.GetViewPath("MelveVo.Gorgias/Public/AskAboutOrderButton"), model);
        }

        /// <summary>
        /// Gets the Gorgias card on customer details
        /// </summary>
        protected virtual async Task<IViewComponentResult> GetCustomerCardAsync(int customerId)
        {
            //only users allowed to view customers see the card
            if (!await _permissionService.AuthorizeAsync(StandardPermission.Customers.CUSTOMERS_VIEW))
                return Content(string.Empty);

            // An unknown customer id yields empty content.
            var customer = await _customerService.GetCustomerByIdAsync(customerId);
            if (customer == null)
                return Content(string.Empty);

            var syncRecord = await _customerSyncService.GetByCustomerIdAsync(customer.Id);

            // When the sync record has a positive store id, that store is used. Otherwise the sync
            // service works out the customer's store. A null record makes the lifted comparison
            // false, so the fallback runs.
            var storeId = syncRecord?.StoreId > 0 ? syncRecord.StoreId : await _customerSyncService.GetCustomerStoreIdAsync(customer);
            var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(storeId);

            try
            {
                //there is nothing to show and the plugin is disabled
                if (!settings.Enabled && syncRecord == null)
                    return Content(string.Empty);

                // The log count is queried only when the user may view the log, and it is 0
                // otherwise.
                var canViewLog = await _permissionService.AuthorizeAsync(GorgiasPermissionNames.ViewSyncLog);
                // Syncing needs the plugin enabled, API credentials, and the sync permission all
                // at once.
                var canSync = settings.Enabled && _gorgiasService.HasApiCredentials(settings) && await _permissionService.AuthorizeAsync(GorgiasPermissionNames.SyncCustomers);
                var logCount = canViewLog ? await _logService.CountByCustomerAsync(customer.Id) : 0;

                // Here the licence message is stored on the model instead of replacing the card,
                // so the card still renders with the warning inside it.
                var model = new CustomerCardModel
                {
                    CustomerId = customer.Id,
                    HasRecord = syncRecord != null,
                    CanSync = canSync,
                    CanViewLog = canViewLog,
                    LogCount = logCount,
                    SearchUrl = GorgiasDefaults.GetSearchUrl(settings.Subdomain, customer.Email),
                    LicenseMessage = await GetExpiredLicenseMessageAsync()
                };

                // The status fields are filled only when a sync record exists. Without one the
                // view sees HasRecord as false.
                if (syncRecord != null)
                {
                    model.StatusId = syncRecord.StatusId;
                    model.Status = await _localizationService.GetLocalizedEnumAsync(syncRecord.Status);
                    model.GorgiasCustomerId = syncRecord.GorgiasCustomerId;
                    model.GorgiasCustomerUrl = GorgiasDefaults.GetCustomerUrl(settings.Subdomain, syncRecord.GorgiasCustomerId);
                    // Stored UTC times are converted to the current user's time zone. A null
                    // timestamp stays null rather than becoming a default date.
                    model.SyncedOn = syncRecord.SyncedOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(syncRecord.SyncedOnUtc.Value, DateTimeKind.Utc) : null;
                    model.NextAttemptOn = syncRecord.NextAttemptOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(syncRecord.NextAttemptOnUtc.Value, DateTimeKind.Utc) : null;
                    model.LastError = syncRecord.LastError;
                }

                // The admin flag is read from the current user's generic attribute and passed to
                // the view through ViewBag.
                ViewBag.IsAdmin = await _genericAttributeService.GetAttributeAsync<bool>(
                    await _workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.IsAdminAttribute);

                return View(GorgiasDefaults.GetViewPath("MelveVo.Gorgias/Admin/CustomerCard"), model);
            }
            catch (Exception exception)
            {
                // With debug info on, failures go to the plugin's own logger. Otherwise they go to
                // the system log with the full exception. In both cases the card renders as empty
                // content.
                if (settings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"Failed to render the Gorgias customer card for #{customer.Id}: {exception.Message}");
                else
                    await _logger.ErrorAsync($"Failed to render the Gorgias customer card for #{customer.Id}: {exception.Message}", exception);

                return Content(string.Empty);
            }
        }

        /// <summary>
        /// Gets the Gorgias card on order details
        /// </summary>
        protected virtual async Task<IViewComponentResult> GetOrderCardAsync(int orderId)
        {
            // Only users allowed to view orders see the card.
            if (!await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_VIEW))
                return Content(string.Empty);

            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null)
                return Content(string.Empty);

            // Settings are loaded from the order's store, so Subdomain and the flags match where
            // the order was placed.
            var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(order.StoreId);

            try
            {
                // Unlike the customer card, the order log count is always queried, because it
                // decides whether the card appears at all.
                var canViewLog = await _permissionService.AuthorizeAsync(GorgiasPermissionNames.ViewSyncLog);
                var logCount = await _logService.CountByOrderAsync(order.Id);

                //there is nothing to show and actions are disabled
                if (logCount == 0 && (!settings.Enabled || !settings.ActionsEnabled))
                    return Content(string.Empty);

                // The search email comes from the billing address. A missing address gives a null
                // email, which is passed to GetSearchUrl as it is.
                var address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
                var email = address?.Email;

                var model = new OrderCardModel
                {
                    OrderId = order.Id,
                    CustomOrderNumber = order.CustomOrderNumber,
                    CanViewLog = canViewLog,
                    LogCount = canViewLog ? logCount : 0,
                    Email = email,
                    SearchUrl = GorgiasDefaults.GetSearchUrl(settings.Subdomain, email),
                    LicenseMessage = await GetExpiredLicenseMessageAsync()
                };

                // At most 50 action entries are listed, each with its time converted to the user's
                // time zone.
                foreach (var logItem in await _logService.GetOrderActionsAsync(order.Id, 50))
                {
                    model.Actions.Add(new OrderActionRowModel
                    {
                        Id = logItem.Id,
                        CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc),
                        AgentEmail = logItem.AgentEmail,
                        LogLevelId = logItem.LogLevelId,
                        LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                        Message = logItem.Message
                    });
                }

                // This is the same admin flag lookup as on the customer card, passed to the view
                // through ViewBag.
                ViewBag.IsAdmin = await _genericAttributeService.GetAttributeAsync<bool>(
                    await _workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.IsAdminAttribute);

                return View(GorgiasDefaults.GetViewPath("MelveVo.Gorgias/Admin/OrderCard"), model);
            }
            catch (Exception exception)
            {
                // This is the same logging split as on the customer card. A rendering failure
                // falls back to empty content so the order page still loads.
                if (settings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"Failed to render the Gorgias order card for #{order.Id}: {exception.Message}");
                else
                    await _logger.ErrorAsync($"Failed to render the Gorgias order card for #{order.Id}: {exception.Message}", exception);

                return Content(string.Empty);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Invoke view component
        /// </summary>
        /// <param name="widgetZone">Widget zone name</param>
        /// <param name="additionalData">Additional data</param>
        /// <returns>View component result</returns>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
        {
            // A null or blank zone name renders nothing.
            if (string.IsNullOrWhiteSpace(widgetZone))
                return Content(string.Empty);

            try
            {
                // The public zones sit inside this try block so that any failure, including one in
                // the licence check or a lookup, renders empty content on the storefront.
                if (widgetZone.Equals(PublicWidgetZones.BodyEndHtmlTagBefore))
                    return await GetChatWidgetAsync();

                if (widgetZone.Equals(PublicWidgetZones.OrderDetailsPageBottom))
                    return await GetAskAboutOrderButtonAsync(additionalData as OrderDetailsModel);
            }
            catch (Exception exception)
            {
                //never let a Gorgias failure break the host page
                try
                {
                    // Logging is wrapped in its own try so that a logging failure cannot escape
                    // either.
                    await _logger.ErrorAsync($"Failed to render Gorgias widget zone '{widgetZone}': {exception.Message}", exception);
                }
                catch { }

                return Content(string.Empty);
            }

            // The admin zones are handled outside the try, because each card builder catches its
            // own rendering errors.
            if (widgetZone.Equals(AdminWidgetZones.CustomerDetailsBlock))
            {
                // The card is shown only when additionalData is a CustomerModel with a non-zero
                // id.
                if (additionalData is not CustomerModel customerModel || customerModel.Id == 0)
                    return Content(string.Empty);

                return await GetCustomerCardAsync(customerModel.Id);
            }

            if (widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock))
            {
                // The card is shown only when additionalData is an OrderModel with a non-zero id.
                if (additionalData is not OrderModel orderModel || orderModel.Id == 0)
                    return Content(string.Empty);

                return await GetOrderCardAsync(orderModel.Id);
            }

            // Any other widget zone renders nothing.
            return Content(string.Empty);
        }

        #endregion
    }
}
