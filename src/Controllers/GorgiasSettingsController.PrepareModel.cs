/*
 * Builds the admin configuration model from the stored Gorgias settings for the scope being
 * edited. Most values come from the settings loaded for that scope. The log retention days, debug
 * flag and serial number come from the all-stores settings, because that is the only level where
 * they are saved. After the plain copy it adds the log-mode drop-down, the endpoint and action
 * rows from the model factory, and flags derived from those rows. When a single store is chosen,
 * it then asks the setting service, one property at a time, whether that store has its own value,
 * so the page can show the override checkboxes.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Factories;
using MelveVo.Plugin.Misc.Gorgias.Models;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services.Helpers;
using Nop.Web.Areas.Admin.Controllers;
using ISettingService = Nop.Services.Configuration.ISettingService;

namespace MelveVo.Plugin.Misc.Gorgias.Controllers
{
    public partial class GorgiasSettingsController : BaseAdminController
    {
        /// <summary>
        /// NonAction keeps MVC from routing requests to this public method. storeScope 0 is the
        /// all-stores level, and a positive value is one store's id.
        /// </summary>
        [NonAction]
        public virtual async Task<ConfigurationModel> PrepareConfigurationModelAsync(int storeScope)
        {
            // Loading for a store id gives each property the store's own value where one exists
            // and the all-stores value otherwise, so the form shows what that store actually uses.
            var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(storeScope);

            // Retention days, debug flag and serial number are read from store 0 even in a store
            // scope, because SaveAsync writes those three without a store id. At scope 0 the
            // object already loaded is reused instead of loading it again.
            var gorgiasSettings = storeScope > 0 ? await _settingService.LoadSettingAsync<GorgiasSettings>(0) : settings;
            // Computed once and used for both HasApiCredentials and IsConnected, so the two flags
            // always rest on the same check.
            var hasApiCredentials = _gorgiasService.HasApiCredentials(settings);

            // The API key itself is not copied into the model; HasApiKey only tells the page that
            // one is stored, and SaveAsync treats a blank key field as keeping the stored key.
            // IsConnected needs both credentials and a recorded test time, so once SaveAsync
            // clears ConnectionTestedOnUtc the page reads not connected. The test time is
            // converted to the admin's time zone and stays null if never tested. Hidden pages are
            // stored separated by semicolons and shown one per line: "cart;checkout" becomes two
            // lines, and null becomes empty. The licence fields come from _testDataPlugin, not
            // from the settings.
            var model = new ConfigurationModel
            {
                ActiveStoreScopeConfiguration = storeScope,
                Enabled = settings.Enabled,
                Subdomain = settings.Subdomain,
                ApiUsername = settings.ApiUsername,
                HasApiKey = !string.IsNullOrWhiteSpace(settings.ApiKey),
                HasApiCredentials = hasApiCredentials,
                IsConnected = hasApiCredentials && settings.ConnectionTestedOnUtc != null,
                AccountName = settings.AccountName,
                AccountDomain = settings.AccountDomain,
                ConnectionTestedOn = settings.ConnectionTestedOnUtc != null
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.ConnectionTestedOnUtc.Value, DateTimeKind.Utc)
                    : null,
                SidebarEnabled = settings.SidebarEnabled,
                SidebarToken = settings.SidebarToken,
                SidebarOrdersCount = settings.SidebarOrdersCount,
                SidebarIncludeItems = settings.SidebarIncludeItems,
                SidebarIncludeShipments = settings.SidebarIncludeShipments,
                SidebarIncludeAddresses = settings.SidebarIncludeAddresses,
                SidebarIncludeReturnRequests = settings.SidebarIncludeReturnRequests,
                SidebarIncludeCustomerNotes = settings.SidebarIncludeCustomerNotes,
                SidebarSearchAllStores = settings.SidebarSearchAllStores,
                SidebarCacheSeconds = settings.SidebarCacheSeconds,
                GorgiasIntegrationId = settings.GorgiasIntegrationId,
                GorgiasWidgetId = settings.GorgiasWidgetId,
                MacroExamples = GorgiasModelFactory.GetMacroExamples(settings.GorgiasIntegrationId),
                ActionsEnabled = settings.ActionsEnabled,
                ActionsToken = settings.ActionsToken,
                AllowCancelOrder = settings.AllowCancelOrder,
                AllowRefund = settings.AllowRefund,
                AllowPartialRefund = settings.AllowPartialRefund,
                AllowOfflineRefund = settings.AllowOfflineRefund,
                AllowResendOrderConfirmation = settings.AllowResendOrderConfirmation,
                AllowAddOrderNote = settings.AllowAddOrderNote,
                ActionsNotifyCustomerOnCancel = settings.ActionsNotifyCustomerOnCancel,
                ActionsPostInternalNote = settings.ActionsPostInternalNote,
                CustomerSyncEnabled = settings.CustomerSyncEnabled,
                SyncGuests = settings.SyncGuests,
                SyncOnRegistration = settings.SyncOnRegistration,
                SyncOnCustomerUpdate = settings.SyncOnCustomerUpdate,
                SyncOnOrderEvents = settings.SyncOnOrderEvents,
                SyncCustomerData = settings.SyncCustomerData,
                ExternalIdPrefix = settings.ExternalIdPrefix,
                SyncBatchSize = settings.SyncBatchSize,
                MaxSyncAttempts = settings.MaxSyncAttempts,
                ChatEnabled = settings.ChatEnabled,
                ChatAppId = settings.ChatAppId,
                ChatInstallSnippet = settings.ChatInstallSnippet,
                ChatIdentifyCustomer = settings.ChatIdentifyCustomer,
                ChatHiddenPages = (settings.ChatHiddenPages ?? string.Empty).Replace(";", Environment.NewLine),
                ChatRequireCookieConsent = settings.ChatRequireCookieConsent,
                ChatSnippetPreview = GorgiasModelFactory.GetChatSnippet(settings),
                OrderQuestionEnabled = settings.OrderQuestionEnabled,
                OrderQuestionTags = settings.OrderQuestionTags,
                OrderQuestionSubjectTemplate = settings.OrderQuestionSubjectTemplate,
                OrderQuestionMinutesBetweenTickets = settings.OrderQuestionMinutesBetweenTickets,
                LogModeId = (int)settings.LogMode,
                LogRetentionDays = gorgiasSettings.LogRetentionDays,
                showDebugInfo = gorgiasSettings.showDebugInfo,
                SerialNumber = gorgiasSettings.SerialNumber,
                LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync(),
                StoreUrl = await _testDataPlugin.GetStoreUrlAsync(),
                TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd()
            };

            // settings.LogMode is passed only so GetSelectItemsAsync knows which enum to list;
            // none of the returned items is marked selected.
            model.AvailableLogModes = await GetSelectItemsAsync(settings.LogMode);
            // Endpoint rows depend on the scope, and the next three steps all read them, so they
            // must be prepared first.
            model.EndpointRows = await _modelFactory.PrepareEndpointRowsAsync(storeScope);
            // True as soon as any endpoint row is not HTTPS; an empty row list gives false.
            model.HttpsWarning = model.EndpointRows.Any(row => !row.IsHttps);
            // The curl example is built from the first endpoint row only. With no rows,
            // FirstOrDefault hands GetCurlExample a null.
            model.CurlExample = GorgiasModelFactory.GetCurlExample(model.EndpointRows.FirstOrDefault());
            // Action rows get the full settings plus the store URL of the first endpoint row. With
            // no rows the null-conditional passes null instead of throwing.
            model.ActionRows = await _modelFactory.PrepareActionRowsAsync(
                settings,
                model.EndpointRows.FirstOrDefault()?.StoreUrl);

            // At scope 0 every _OverrideForStore flag keeps the model's default, since there is no
            // single store whose value could override.
            if (storeScope > 0)
            {
                // Each call checks whether a store-specific value exists for that property at this
                // store. The result ticks the override checkbox, and SaveAsync later receives
                // these flags back to decide whether to keep or delete the store's value.
                model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope);
                model.Subdomain_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Subdomain, storeScope);
                model.ApiUsername_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ApiUsername, storeScope);
                model.ApiKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ApiKey, storeScope);
                model.SidebarEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SidebarEnabled, storeScope);
                model.SidebarToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SidebarToken, storeScope);
                model.SidebarOrdersCount_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SidebarOrdersCount, storeScope);
                model.SidebarIncludeItems_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SidebarIncludeItems, storeScope);
                model.SidebarIncludeShipments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SidebarIncludeShipments, storeScope);
                model.SidebarIncludeAddresses_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SidebarIncludeAddresses, storeScope);
                model.SidebarIncludeReturnRequests_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SidebarIncludeReturnRequests, storeScope);
                model.SidebarIncludeCustomerNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SidebarIncludeCustomerNotes, storeScope);
                model.SidebarSearchAllStores_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SidebarSearchAllStores, storeScope);
                model.SidebarCacheSeconds_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SidebarCacheSeconds, storeScope);
                model.GorgiasIntegrationId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.GorgiasIntegrationId, storeScope);
                model.GorgiasWidgetId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.GorgiasWidgetId, storeScope);
                model.ActionsEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ActionsEnabled, storeScope);
                model.ActionsToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ActionsToken, storeScope);
                model.AllowCancelOrder_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowCancelOrder, storeScope);
                model.AllowRefund_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowRefund, storeScope);
                model.AllowPartialRefund_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowPartialRefund, storeScope);
                model.AllowOfflineRefund_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowOfflineRefund, storeScope);
                model.AllowResendOrderConfirmation_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowResendOrderConfirmation, storeScope);
                model.AllowAddOrderNote_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowAddOrderNote, storeScope);
                model.ActionsNotifyCustomerOnCancel_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ActionsNotifyCustomerOnCancel, storeScope);
                model.ActionsPostInternalNote_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ActionsPostInternalNote, storeScope);
                model.CustomerSyncEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CustomerSyncEnabled, storeScope);
                model.SyncGuests_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SyncGuests, storeScope);
                model.SyncOnRegistration_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SyncOnRegistration, storeScope);
                model.SyncOnCustomerUpdate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SyncOnCustomerUpdate, storeScope);
                model.SyncOnOrderEvents_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SyncOnOrderEvents, storeScope);
                model.SyncCustomerData_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SyncCustomerData, storeScope);
                model.ExternalIdPrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExternalIdPrefix, storeScope);
                model.SyncBatchSize_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SyncBatchSize, storeScope);
                model.MaxSyncAttempts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaxSyncAttempts, storeScope);
                model.ChatEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ChatEnabled, storeScope);
                model.ChatAppId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ChatAppId, storeScope);
                model.ChatInstallSnippet_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ChatInstallSnippet, storeScope);
                model.ChatIdentifyCustomer_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ChatIdentifyCustomer, storeScope);
                model.ChatHiddenPages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ChatHiddenPages, storeScope);
                model.ChatRequireCookieConsent_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ChatRequireCookieConsent, storeScope);
                model.OrderQuestionEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderQuestionEnabled, storeScope);
                model.OrderQuestionTags_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderQuestionTags, storeScope);
                model.OrderQuestionSubjectTemplate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderQuestionSubjectTemplate, storeScope);
                model.OrderQuestionMinutesBetweenTickets_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderQuestionMinutesBetweenTickets, storeScope);
                // The model field is LogModeId, but the check is made on the LogMode setting
                // behind it. No flags are read for account name, domain, test time, retention,
                // debug flag or serial number.
                model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogMode, storeScope);
            }

            // Returned only after every awaited step, so settings values, licence data, rows and
            // any override flags are all filled in.
            return model;
        }
    }
}
