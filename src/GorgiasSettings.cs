using System;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.Gorgias
{
    public class GorgiasSettings : ISettings
    {
        // === Credentials ===

        public bool Enabled { get; set; }

        public string? Subdomain { get; set; }

        public string? ApiUsername { get; set; }

        public string? ApiKey { get; set; }

        /// <summary>
        /// Account name; informative only.
        /// </summary>
        public string? AccountName { get; set; }

        /// <summary>
        /// Account main email domain; informative only.
        /// </summary>
        public string? AccountDomain { get; set; }

        public DateTime? ConnectionTestedOnUtc { get; set; }

        // === Sidebar ===

        public bool SidebarEnabled { get; set; }

        public string? SidebarToken { get; set; }

        /// <summary>
        /// Number of orders shown in the sidebar.
        /// </summary>
        public int SidebarOrdersCount { get; set; }

        public bool SidebarIncludeItems { get; set; }

        public bool SidebarIncludeShipments { get; set; }

        public bool SidebarIncludeAddresses { get; set; }

        public bool SidebarIncludeReturnRequests { get; set; }

        /// <summary>
        /// Customer-level notes.
        /// </summary>
        public bool SidebarIncludeCustomerNotes { get; set; }

        /// <summary>
        /// Toggle multi-store search scope.
        /// </summary>
        public bool SidebarSearchAllStores { get; set; }

        /// <summary>
        /// Response cache TTL in seconds.
        /// </summary>
        public int SidebarCacheSeconds { get; set; }

        // === Order actions ===

        public long GorgiasIntegrationId { get; set; }

        public long GorgiasWidgetId { get; set; }

        /// <summary>
        /// Master kill-switch for the order-action endpoints. Default off.
        /// </summary>
        public bool ActionsEnabled { get; set; }

        /// <summary>
        /// Shared secret used in action URLs; generated on install.
        /// </summary>
        public string ActionsToken { get; set; } = null!;

        public bool AllowCancelOrder { get; set; }

        /// <summary>
        /// Allows refunding an order.
        /// </summary>
        public bool AllowRefund { get; set; }

        /// <summary>
        /// Allows refunding a partial amount.
        /// </summary>
        public bool AllowPartialRefund { get; set; }

        /// <summary>
        /// Allows marking an order as refunded without calling the payment plugin.
        /// </summary>
        public bool AllowOfflineRefund { get; set; }

        /// <summary>
        /// Allows resending the order confirmation.
        /// </summary>
        public bool AllowResendOrderConfirmation { get; set; }

        /// <summary>
        /// Allows adding an order note.
        /// </summary>
        public bool AllowAddOrderNote { get; set; }

        /// <summary>
        /// Notify the customer when an order is cancelled.
        /// </summary>
        public bool ActionsNotifyCustomerOnCancel { get; set; }

        public bool ActionsPostInternalNote { get; set; }

        // === Customer sync to Gorgias ===

        /// <summary>
        /// Master kill-switch for the customer/contact sync.
        /// </summary>
        public bool CustomerSyncEnabled { get; set; }

        /// <summary>
        /// Whether guest customers are synced.
        /// </summary>
        public bool SyncGuests { get; set; }

        public bool SyncOnRegistration { get; set; }

        /// <summary>
        /// Sync when a customer is updated.
        /// </summary>
        public bool SyncOnCustomerUpdate { get; set; }

        public bool SyncOnOrderEvents { get; set; }

        public bool SyncCustomerData { get; set; }

        /// <summary>
        /// Prefix stamped onto Gorgias external_id.
        /// </summary>
        public string ExternalIdPrefix { get; set; } = null!;

        /// <summary>
        /// Batch size processed per sync pass.
        /// </summary>
        public int SyncBatchSize { get; set; }

        /// <summary>
        /// Hard cap on retry attempts per row.
        /// </summary>
        public int MaxSyncAttempts { get; set; }

        // === Chat snippet embedding ===

        /// <summary>
        /// Enable the Gorgias chat widget on the storefront.
        /// </summary>
        public bool ChatEnabled { get; set; }

        /// <summary>
        /// Gorgias chat App ID.
        /// </summary>
        public string? ChatAppId { get; set; }

        /// <summary>
        /// Full install snippet from Gorgias.
        /// </summary>
        public string? ChatInstallSnippet { get; set; }

        public bool ChatIdentifyCustomer { get; set; }

        /// <summary>
        /// Pages where the chat widget is hidden.
        /// </summary>
        public string ChatHiddenPages { get; set; } = null!;

        public bool ChatRequireCookieConsent { get; set; }

        // === Ordering by question ===

        /// <summary>
        /// Master kill-switch for the "Ask about an order" prompts.
        /// </summary>
        public bool OrderQuestionEnabled { get; set; }

        /// <summary>
        /// Comma-separated tag list applied to inbound tickets.
        /// </summary>
        public string OrderQuestionTags { get; set; } = null!;

        /// <summary>
        /// Subject template for order questions.
        /// </summary>
        public string OrderQuestionSubjectTemplate { get; set; } = null!;

        /// <summary>
        /// Minimum minutes between order-question tickets.
        /// </summary>
        public int OrderQuestionMinutesBetweenTickets { get; set; }

        // === Telemetry / integration log ===

        /// <summary>
        /// Controls how much the integration log captures.
        /// </summary>
        public IntegrationLogMode LogMode { get; set; }

        /// <summary>
        /// Log entries older than this many days are cleaned up. 0 disables the cleanup.
        /// </summary>
        public int LogRetentionDays { get; set; }

        public bool showDebugInfo { get; set; }

        public string SerialNumber { get; set; } = null!;

        public int Version { get; set; }
    }
}
