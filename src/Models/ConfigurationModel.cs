/*
 * Carries every setting of the helpdesk integration between the admin configuration page and its
 * controller, grouped by feature: connection and credentials, order sidebar, macros, agent write
 * actions, customer sync, live chat, post-order questions, logging and licence details. Most
 * editable values have a matching boolean ending in _OverrideForStore. nopCommerce's multi-store
 * settings editor reads each of these flags together with ActiveStoreScopeConfiguration to decide
 * whether a value applies to one store or to all. Read-only status values, help-table rows and
 * dropdown options travel alongside them without override flags. Being a record, instances compare
 * member by member, with the list properties compared by reference.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Gorgias.Models;

/// <summary>
/// Represents the configuration model.
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    #region Ctor

    /// <summary>
    /// Starts every collection as an empty list, so a view can iterate EndpointRows, ActionRows and
    /// AvailableLogModes without null checks even when nothing is added to them.
    /// </summary>
    public ConfigurationModel()
    {
        EndpointRows = new List<EndpointRowModel>();
        ActionRows = new List<ActionButtonRowModel>();
        // A posted form sends back only the selected LogModeId, so after a post this list stays
        // empty unless it is filled again before the page is redisplayed.
        AvailableLogModes = new List<SelectListItem>();
    }

    #endregion

    #region Properties
    
    /// <summary>
    /// The store scope the page is being edited for. In nopCommerce, 0 means the shared all-stores
    /// values, and any other value is a store id for which the _OverrideForStore flags become
    /// meaningful.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    #region General connection

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.Enabled")]
    public bool Enabled { get; set; }
    /// <summary>
    /// Pairs with Enabled, and the same naming pattern repeats for every scoped setting below. A
    /// property without such a partner is not stored per store through this model.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.Subdomain")]
    public string Subdomain { get; set; }
    public bool Subdomain_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ApiUsername")]
    public string ApiUsername { get; set; }
    public bool ApiUsername_OverrideForStore { get; set; }

    /// <summary>
    /// DataType.Password makes the editor render a password input. NoTrim stops nopCommerce's model
    /// binder from trimming surrounding whitespace, so the key is posted exactly as typed.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ApiKey")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string ApiKey { get; set; }
    public bool ApiKey_OverrideForStore { get; set; }

    /// <summary>True if a key is currently stored.</summary>
    public bool HasApiKey { get; set; }
    /// <summary>
    /// Like the connection-status values below it, this flag has neither a display resource nor an
    /// override partner, unlike the editable fields above.
    /// </summary>
    public bool HasApiCredentials { get; set; }

    /// <summary>Result of the last connection test (read-only display).</summary>
    public bool IsConnected { get; set; }
    public string AccountName { get; set; }
    public string AccountDomain { get; set; }
    /// <summary>
    /// Nullable, so a model with no test time set (null) can be told apart from one carrying a real
    /// timestamp. The constructor leaves it null.
    /// </summary>
    public DateTime? ConnectionTestedOn { get; set; }
    public bool HttpsWarning { get; set; }

    #endregion

    #region Sidebar

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SidebarEnabled")]
    public bool SidebarEnabled { get; set; }
    public bool SidebarEnabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SidebarToken")]
    public string SidebarToken { get; set; }
    public bool SidebarToken_OverrideForStore { get; set; }

    /// <summary>
    /// A plain int with no validation attributes, so any integer, including zero or a negative
    /// number, binds unchanged. The same holds for SidebarCacheSeconds below.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SidebarOrdersCount")]
    public int SidebarOrdersCount { get; set; }
    public bool SidebarOrdersCount_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SidebarIncludeItems")]
    public bool SidebarIncludeItems { get; set; }
    public bool SidebarIncludeItems_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SidebarIncludeShipments")]
    public bool SidebarIncludeShipments { get; set; }
    public bool SidebarIncludeShipments_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SidebarIncludeAddresses")]
    public bool SidebarIncludeAddresses { get; set; }
    public bool SidebarIncludeAddresses_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SidebarIncludeReturnRequests")]
    public bool SidebarIncludeReturnRequests { get; set; }
    public bool SidebarIncludeReturnRequests_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SidebarIncludeCustomerNotes")]
    public bool SidebarIncludeCustomerNotes { get; set; }
    public bool SidebarIncludeCustomerNotes_OverrideForStore { get; set; }

    /// <summary>
    /// Each of these sidebar booleans is independent with its own override flag. The model places
    /// no dependency between them, so any combination can be posted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SidebarSearchAllStores")]
    public bool SidebarSearchAllStores { get; set; }
    public bool SidebarSearchAllStores_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SidebarCacheSeconds")]
    public int SidebarCacheSeconds { get; set; }
    public bool SidebarCacheSeconds_OverrideForStore { get; set; }

    #endregion

    #region Macro integration

    /// <summary>
    /// Integration and widget ids are non-nullable longs, so on a freshly constructed model they
    /// hold 0 rather than null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.GorgiasIntegrationId")]
    public long GorgiasIntegrationId { get; set; }
    public bool GorgiasIntegrationId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.GorgiasWidgetId")]
    public long GorgiasWidgetId { get; set; }
    public bool GorgiasWidgetId_OverrideForStore { get; set; }

    /// <summary>Endpoint reference rows for the macro help table.</summary>
    public IList<EndpointRowModel> EndpointRows { get; set; }

    /// <summary>Example commands to copy into a Gorgias macro.</summary>
    public string CurlExample { get; set; }
    /// <summary>
    /// A plain display string with no display resource or override flag, like CurlExample above it.
    /// </summary>
    public string MacroExamples { get; set; }

    #endregion

    #region Write actions

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ActionsEnabled")]
    public bool ActionsEnabled { get; set; }
    public bool ActionsEnabled_OverrideForStore { get; set; }

    /// <summary>
    /// Kept separate from SidebarToken, each with its own override flag, so the two values can
    /// differ per store scope.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ActionsToken")]
    public string ActionsToken { get; set; }
    public bool ActionsToken_OverrideForStore { get; set; }

    /// <summary>
    /// Each Allow* flag below is an independent boolean. Nothing in the model ties
    /// AllowPartialRefund or AllowOfflineRefund to AllowRefund, so any combination can be posted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.AllowCancelOrder")]
    public bool AllowCancelOrder { get; set; }
    public bool AllowCancelOrder_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.AllowRefund")]
    public bool AllowRefund { get; set; }
    public bool AllowRefund_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.AllowPartialRefund")]
    public bool AllowPartialRefund { get; set; }
    public bool AllowPartialRefund_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.AllowOfflineRefund")]
    public bool AllowOfflineRefund { get; set; }
    public bool AllowOfflineRefund_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.AllowResendOrderConfirmation")]
    public bool AllowResendOrderConfirmation { get; set; }
    public bool AllowResendOrderConfirmation_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.AllowAddOrderNote")]
    public bool AllowAddOrderNote { get; set; }
    public bool AllowAddOrderNote_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ActionsNotifyCustomerOnCancel")]
    public bool ActionsNotifyCustomerOnCancel { get; set; }
    public bool ActionsNotifyCustomerOnCancel_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ActionsPostInternalNote")]
    public bool ActionsPostInternalNote { get; set; }
    public bool ActionsPostInternalNote_OverrideForStore { get; set; }

    /// <summary>Action-button glossary rows for the help table.</summary>
    public IList<ActionButtonRowModel> ActionRows { get; set; }
    #endregion

    #region Customer sync

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.CustomerSyncEnabled")]
    public bool CustomerSyncEnabled { get; set; }
    public bool CustomerSyncEnabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SyncGuests")]
    public bool SyncGuests { get; set; }
    public bool SyncGuests_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SyncOnRegistration")]
    public bool SyncOnRegistration { get; set; }
    public bool SyncOnRegistration_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SyncOnCustomerUpdate")]
    public bool SyncOnCustomerUpdate { get; set; }
    public bool SyncOnCustomerUpdate_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SyncOnOrderEvents")]
    public bool SyncOnOrderEvents { get; set; }
    public bool SyncOnOrderEvents_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SyncCustomerData")]
    public bool SyncCustomerData { get; set; }
    public bool SyncCustomerData_OverrideForStore { get; set; }

    /// <summary>
    /// Unlike ApiKey and ChatInstallSnippet, this string carries no NoTrim, so nopCommerce's binder
    /// trims leading and trailing spaces from it on post.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ExternalIdPrefix")]
    public string ExternalIdPrefix { get; set; }
    public bool ExternalIdPrefix_OverrideForStore { get; set; }

    /// <summary>
    /// SyncBatchSize and MaxSyncAttempts are unconstrained ints, like the sidebar counts: zero or
    /// negative values bind as given.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SyncBatchSize")]
    public int SyncBatchSize { get; set; }
    public bool SyncBatchSize_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.MaxSyncAttempts")]
    public int MaxSyncAttempts { get; set; }
    public bool MaxSyncAttempts_OverrideForStore { get; set; }

    #endregion

    #region Native live chat

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ChatEnabled")]
    public bool ChatEnabled { get; set; }
    public bool ChatEnabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ChatAppId")]
    public string ChatAppId { get; set; }
    public bool ChatAppId_OverrideForStore { get; set; }

    /// <summary>Live Chat install snippet (HTML).</summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ChatInstallSnippet")]
    [NoTrim]
    public string ChatInstallSnippet { get; set; }
    /// <summary>
    /// The snippet above is marked NoTrim, so its HTML is kept with the whitespace exactly as
    /// entered. Its override flag works like the others.
    /// </summary>
    public bool ChatInstallSnippet_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ChatIdentifyCustomer")]
    public bool ChatIdentifyCustomer { get; set; }
    public bool ChatIdentifyCustomer_OverrideForStore { get; set; }

    /// <summary>
    /// A single string rather than a list, so it binds and is trimmed like any other text field.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ChatHiddenPages")]
    public string ChatHiddenPages { get; set; }
    public bool ChatHiddenPages_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.ChatRequireCookieConsent")]
    public bool ChatRequireCookieConsent { get; set; }
    public bool ChatRequireCookieConsent_OverrideForStore { get; set; }

    /// <summary>Preview of the snippet (read-only display).</summary>
    public string ChatSnippetPreview { get; set; }

    #endregion

    #region Post-order question

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.OrderQuestionEnabled")]
    public bool OrderQuestionEnabled { get; set; }
    public bool OrderQuestionEnabled_OverrideForStore { get; set; }

    /// <summary>
    /// Tags are held as one string rather than a list, and they are trimmed on binding.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.OrderQuestionTags")]
    public string OrderQuestionTags { get; set; }
    public bool OrderQuestionTags_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.OrderQuestionSubjectTemplate")]
    public string OrderQuestionSubjectTemplate { get; set; }
    public bool OrderQuestionSubjectTemplate_OverrideForStore { get; set; }

    /// <summary>
    /// Whole minutes held as an int with no range attribute. For example, a posted 0 or -5 binds
    /// unchanged.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.OrderQuestionMinutesBetweenTickets")]
    public int OrderQuestionMinutesBetweenTickets { get; set; }
    public bool OrderQuestionMinutesBetweenTickets_OverrideForStore { get; set; }

    #endregion

    #region Logging

    /// <summary>
    /// The selected option's Value from AvailableLogModes binds here as a number. The display
    /// resource is named LogMode while the property holds the id.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.LogMode")]
    public int LogModeId { get; set; }
    public bool LogModeId_OverrideForStore { get; set; }

    /// <summary>Log-mode options.</summary>
    public IList<SelectListItem> AvailableLogModes { get; set; }

    /// <summary>
    /// LogRetentionDays and showDebugInfo have no override partner, so through this model they hold
    /// one value whatever store scope is active.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    #endregion

    #region License (read-only display)

    /// <summary>
    /// None of the licence values has an override flag or a validation attribute.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Fields.StoreUrl")]
    public string StoreUrl { get; set; }

    /// <summary>
    /// LicenseStatus and TrialPeriodEnd have no display resource. TrialPeriodEnd is held as text
    /// rather than as a DateTime, so it is shown exactly as the string it is given.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }

    public string TrialPeriodEnd { get; set; }

    #endregion
    #endregion
}
