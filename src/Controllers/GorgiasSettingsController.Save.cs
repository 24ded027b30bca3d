/*
 * Writes the admin form back into the stored Gorgias settings for one scope and reports whether
 * the API credentials were replaced by a usable set. It loads the settings for the scope and
 * copies each field in memory, trimming text, clamping numbers and filling blanks. Only then does
 * it persist them. Three fields are saved only at the all-stores level; the rest follow the
 * per-store override rule. Cached account details are reset when the credentials change. Every
 * write skips cache clearing, and the caches are cleared once at the end.
 */
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Factories;
using MelveVo.Plugin.Misc.Gorgias.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.Gorgias.Controllers;

public partial class GorgiasSettingsController : BaseAdminController
{
    /// <summary>
    /// Not routable by MVC. The result is true only when the subdomain, username or key changed and
    /// the saved settings still pass HasApiCredentials.
    /// </summary>
    [NonAction]
    public async Task<bool> SaveAsync(int storeScope, ConfigurationModel model)
    {
        // Loaded for the scope, so fields that are not overridden carry inherited values. The old
        // subdomain, username and key on this object are compared below before they are
        // overwritten.
        var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(storeScope);

        settings.Enabled = model.Enabled;

        // Both the new and the old subdomain pass through NormalizeSubdomain before the
        // comparison, so inputs it maps to the same value count as unchanged.
        var normalizedSubdomain = GorgiasDefaults.NormalizeSubdomain(model.Subdomain);
        // A null username becomes empty, so neither the comparison nor the stored value sees null.
        var apiUsername = model.ApiUsername?.Trim() ?? string.Empty;

        // The form never receives the stored key, so a blank field means keep the current key and
        // never counts as a change. Example: with "abc" stored, the field " abc " trims to "abc"
        // and is unchanged, while "xyz" is a change. This comparison is case-sensitive.
        var apiKeyChanged = !string.IsNullOrWhiteSpace(model.ApiKey) &&
            !string.Equals(model.ApiKey.Trim(), settings.ApiKey?.Trim(), StringComparison.Ordinal);
        // Subdomain and key are compared ordinally and the username ignoring case, so changing
        // only the case of the username does not count as a credentials change.
        var credentialsChanged = apiKeyChanged ||
            !string.Equals(normalizedSubdomain, GorgiasDefaults.NormalizeSubdomain(settings.Subdomain), StringComparison.Ordinal) ||
            !string.Equals(apiUsername, settings.ApiUsername?.Trim() ?? string.Empty, StringComparison.InvariantCultureIgnoreCase);

        // Assigned only after the comparisons above, which need the old values still on the
        // object.
        settings.Subdomain = normalizedSubdomain;
        settings.ApiUsername = apiUsername;

        // Only a non-blank key replaces the stored one; a blank field leaves the existing key in
        // place.
        if (!string.IsNullOrWhiteSpace(model.ApiKey))
            settings.ApiKey = model.ApiKey.Trim();

        settings.SidebarEnabled = model.SidebarEnabled;
        // Kept between 1 and GorgiasDefaults.SidebarMaxOrdersCount, so 0 becomes 1.
        settings.SidebarOrdersCount = Math.Clamp(model.SidebarOrdersCount, 1, GorgiasDefaults.SidebarMaxOrdersCount);
        settings.SidebarIncludeItems = model.SidebarIncludeItems;
        settings.SidebarIncludeShipments = model.SidebarIncludeShipments;
        settings.SidebarIncludeAddresses = model.SidebarIncludeAddresses;
        settings.SidebarIncludeReturnRequests = model.SidebarIncludeReturnRequests;
        settings.SidebarIncludeCustomerNotes = model.SidebarIncludeCustomerNotes;
        settings.SidebarSearchAllStores = model.SidebarSearchAllStores;
        // Kept between 0 and 3600 seconds: 5000 becomes 3600 and -10 becomes 0.
        settings.SidebarCacheSeconds = Math.Clamp(model.SidebarCacheSeconds, 0, 3600);
        // Negative integration and widget ids both become 0.
        settings.GorgiasIntegrationId = Math.Max(0L, model.GorgiasIntegrationId);
        settings.GorgiasWidgetId = Math.Max(0L, model.GorgiasWidgetId);
        // Tokens are generated only when missing, so saving the form keeps existing tokens;
        // RegenerateTokenAsync is the path that replaces one.
        if (string.IsNullOrWhiteSpace(settings.SidebarToken))
            settings.SidebarToken = GorgiasDefaults.GenerateToken();
        if (string.IsNullOrWhiteSpace(settings.ActionsToken))
            settings.ActionsToken = GorgiasDefaults.GenerateToken();
        settings.ActionsEnabled = model.ActionsEnabled;
        settings.AllowCancelOrder = model.AllowCancelOrder;
        settings.AllowRefund = model.AllowRefund;
        settings.AllowPartialRefund = model.AllowPartialRefund;
        settings.AllowOfflineRefund = model.AllowOfflineRefund;
        settings.AllowResendOrderConfirmation = model.AllowResendOrderConfirmation;
        settings.AllowAddOrderNote = model.AllowAddOrderNote;
        settings.ActionsNotifyCustomerOnCancel = model.ActionsNotifyCustomerOnCancel;
        settings.ActionsPostInternalNote = model.ActionsPostInternalNote;
        settings.CustomerSyncEnabled = model.CustomerSyncEnabled;
        settings.SyncGuests = model.SyncGuests;
        settings.SyncOnRegistration = model.SyncOnRegistration;
        settings.SyncOnCustomerUpdate = model.SyncOnCustomerUpdate;
        settings.SyncOnOrderEvents = model.SyncOnOrderEvents;
        settings.SyncCustomerData = model.SyncCustomerData;
        // Trimmed, with null turned into empty, then cut to at most 50 characters by
        // EnsureMaximumLength.
        settings.ExternalIdPrefix = CommonHelper.EnsureMaximumLength(model.ExternalIdPrefix?.Trim() ?? string.Empty, 50);
        // Batch size is kept between 1 and GorgiasDefaults.MaxSyncBatchSize, and sync attempts
        // between 1 and 100 on the next line.
        settings.SyncBatchSize = Math.Clamp(model.SyncBatchSize, 1, GorgiasDefaults.MaxSyncBatchSize);
        settings.MaxSyncAttempts = Math.Clamp(model.MaxSyncAttempts, 1, 100);
        settings.ChatEnabled = model.ChatEnabled;
        settings.ChatAppId = GorgiasModelFactory.NormalizeChatAppId(model.ChatAppId);
        settings.ChatInstallSnippet = model.ChatInstallSnippet?.Trim() ?? string.Empty;
        settings.ChatIdentifyCustomer = model.ChatIdentifyCustomer;
        // PrepareConfigurationModelAsync shows the stored hidden pages one per line by turning
        // semicolons into newlines; the edited text goes through NormalizeHiddenPages before it is
        // stored.
        settings.ChatHiddenPages = NormalizeHiddenPages(model.ChatHiddenPages);
        settings.ChatRequireCookieConsent = model.ChatRequireCookieConsent;
        settings.OrderQuestionEnabled = model.OrderQuestionEnabled;
        settings.OrderQuestionTags = model.OrderQuestionTags?.Trim() ?? string.Empty;
        // A blank template falls back to GorgiasDefaults.DefaultOrderQuestionSubjectTemplate
        // instead of being stored empty.
        settings.OrderQuestionSubjectTemplate = string.IsNullOrWhiteSpace(model.OrderQuestionSubjectTemplate)
            ? GorgiasDefaults.DefaultOrderQuestionSubjectTemplate
            : model.OrderQuestionSubjectTemplate.Trim();
        // Kept between 0 and 1440 minutes, with 0 allowed.
        settings.OrderQuestionMinutesBetweenTickets = Math.Clamp(model.OrderQuestionMinutesBetweenTickets, 0, 1440);
        // LogModeId arrives from the drop-down as an int, and IntegrationLogMode.All is passed to
        // ParseEnum as the fallback.
        settings.LogMode = ParseEnum<IntegrationLogMode>(model.LogModeId, IntegrationLogMode.All);
        // Negative retention days become 0; there is no upper bound.
        settings.LogRetentionDays = Math.Max(0, model.LogRetentionDays);
        settings.showDebugInfo = model.showDebugInfo;
        settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;

        // These three are saved without a store id, so they exist only at the all-stores level
        // whatever scope is edited. That is why PrepareConfigurationModelAsync reads them from
        // store 0 and why they have no override flags.
        await _settingService.SaveSettingAsync(settings, x => x.LogRetentionDays, clearCache: false);
        await _settingService.SaveSettingAsync(settings, x => x.showDebugInfo, clearCache: false);
        await _settingService.SaveSettingAsync(settings, x => x.SerialNumber, clearCache: false);

        // SaveSettingOverridablePerStoreAsync writes the value for the scope when the override
        // flag is set or the scope is 0. Otherwise it deletes the store's own value so the store
        // inherits again. Passing false defers cache clearing to the end.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Subdomain, model.Subdomain_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiUsername, model.ApiUsername_OverrideForStore, storeScope, false);
        // In a store scope a newly typed key is stored for that store even if its override box was
        // left unchecked, so the override rule does not delete the new key.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiKey, model.ApiKey_OverrideForStore || (storeScope > 0 && apiKeyChanged), storeScope, false);

        // Account name, domain and test time describe the previous connection, so they are blanked
        // when the credentials change, and IsConnected reads false until a new test.
        if (credentialsChanged)
        {
            settings.AccountName = string.Empty;
            settings.AccountDomain = string.Empty;
            settings.ConnectionTestedOnUtc = null;

            // In any store scope the reset is written as that store's value. At scope 0 the flag
            // does not matter, because scope 0 always writes the all-stores value.
            var overrideCredentials = model.ApiKey_OverrideForStore || storeScope > 0;
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AccountName, overrideCredentials, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AccountDomain, overrideCredentials, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ConnectionTestedOnUtc, overrideCredentials, storeScope, false);
        }

        // The remaining fields follow the same rule, each with its own override checkbox from the
        // model.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SidebarEnabled, model.SidebarEnabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SidebarToken, model.SidebarToken_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SidebarOrdersCount, model.SidebarOrdersCount_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SidebarIncludeItems, model.SidebarIncludeItems_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SidebarIncludeShipments, model.SidebarIncludeShipments_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SidebarIncludeAddresses, model.SidebarIncludeAddresses_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SidebarIncludeReturnRequests, model.SidebarIncludeReturnRequests_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SidebarIncludeCustomerNotes, model.SidebarIncludeCustomerNotes_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SidebarSearchAllStores, model.SidebarSearchAllStores_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SidebarCacheSeconds, model.SidebarCacheSeconds_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.GorgiasIntegrationId, model.GorgiasIntegrationId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.GorgiasWidgetId, model.GorgiasWidgetId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ActionsEnabled, model.ActionsEnabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ActionsToken, model.ActionsToken_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AllowCancelOrder, model.AllowCancelOrder_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AllowRefund, model.AllowRefund_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AllowPartialRefund, model.AllowPartialRefund_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AllowOfflineRefund, model.AllowOfflineRefund_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AllowResendOrderConfirmation, model.AllowResendOrderConfirmation_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AllowAddOrderNote, model.AllowAddOrderNote_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ActionsNotifyCustomerOnCancel, model.ActionsNotifyCustomerOnCancel_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ActionsPostInternalNote, model.ActionsPostInternalNote_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CustomerSyncEnabled, model.CustomerSyncEnabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SyncGuests, model.SyncGuests_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SyncOnRegistration, model.SyncOnRegistration_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SyncOnCustomerUpdate, model.SyncOnCustomerUpdate_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SyncOnOrderEvents, model.SyncOnOrderEvents_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SyncCustomerData, model.SyncCustomerData_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExternalIdPrefix, model.ExternalIdPrefix_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SyncBatchSize, model.SyncBatchSize_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MaxSyncAttempts, model.MaxSyncAttempts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ChatEnabled, model.ChatEnabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ChatAppId, model.ChatAppId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ChatInstallSnippet, model.ChatInstallSnippet_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ChatIdentifyCustomer, model.ChatIdentifyCustomer_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ChatHiddenPages, model.ChatHiddenPages_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ChatRequireCookieConsent, model.ChatRequireCookieConsent_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrderQuestionEnabled, model.OrderQuestionEnabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrderQuestionTags, model.OrderQuestionTags_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrderQuestionSubjectTemplate, model.OrderQuestionSubjectTemplate_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrderQuestionMinutesBetweenTickets, model.OrderQuestionMinutesBetweenTickets_OverrideForStore, storeScope, false);
        // The log mode uses LogModeId_OverrideForStore, named after the model's int field.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LogMode, model.LogModeId_OverrideForStore, storeScope, false);

        // Because every write above skipped cache clearing, the setting cache is cleared once
        // here. The static entries for all settings and per-store settings are also removed, so
        // later reads see the new values.
        await _settingService.ClearCacheAsync();
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        await _staticCacheManager.RemoveByPrefixAsync(NopSettingsDefaults.SettingsByStore);

        // Evaluated on the updated object, so HasApiCredentials checks the new subdomain, username
        // and key.
        return credentialsChanged && _gorgiasService.HasApiCredentials(settings);
    }
}
