/*
 * Holds the plugin's constants: its system name, task identity, Gorgias URL formats and REST
 * paths, HTTP timing and retry limits, public routes, storage lengths and install defaults.
 * NormalizeSubdomain reduces whatever an admin typed, whether a bare subdomain or a full URL, to a
 * single domain label. GetApiBaseUrl and the three app-link builders all pass their subdomain
 * through it before filling the positional {0} formats. GenerateToken produces random URL-safe
 * tokens, and GetViewPath maps a view name to the plugin's Razor view folder.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;

namespace MelveVo.Plugin.Misc.Gorgias
{
    public static class GorgiasDefaults
    {
        #region Plugin

        /// <summary>
        /// The same text appears as the folder name in GetViewPath, which does not use this
        /// constant, so changing one leaves the other as it was.
        /// </summary>
        public const string SystemName = "MelveVo.Misc.Gorgias";

        // Admin page of the plugin settings.
        public const string ConfigurationPath = "Admin/GorgiasSettings/Configure";

        public static class ViewPaths
        {
            public const string Configure = "Configure";
        }

        #endregion

        #region Task

        /// <summary>
        /// This is a plain string, so renaming the type it spells out is not caught by the
        /// compiler.
        /// </summary>
        public const string TaskType = "MelveVo.Plugin.Misc.Gorgias.GorgiasTask";
        public const string TaskName = "Gorgias Helpdesk (sync customers)";

        #endregion

        #region Urls and identifiers

        // API base: https://{subdomain}.gorgias.com/api/
        public const string ApiBaseUrlFormat = "https://{0}.gorgias.com/api/";

        // App (UI) base: https://{subdomain}.gorgias.com/app/
        public const string AppBaseUrlFormat = "https://{0}.gorgias.com/app/";

        // Chat loader: https://config.gorgias.chat/bundle-loader/{subdomain}
        public const string ChatBundleLoaderUrlFormat = "https://config.gorgias.chat/bundle-loader/{0}";

        // DOM id of the injected script tag.
        public const string ChatScriptElementId = "gorgias-chat-widget-install-v3";

        // Identifies the source in Gorgias API logs.
        public const string UserAgent = "MelveVo-nopCommerce-Gorgias/1.00";

        // Gorgias REST API: paths relative to the API base, request details and limits.
        public const string Scheme = "Basic";
        /// <summary>
        /// JsonMediaType and JsonContentType hold the same value but are separate constants, so
        /// editing one does not change the other.
        /// </summary>
        public const string JsonMediaType = "application/json";
        public const string JsonContentType = "application/json";
        public const string AccountPath = "account";
        public const string CustomersPath = "customers";
        public const string TicketsPath = "tickets";
        /// <summary>
        /// Unlike the other paths, this one starts with a slash.
        /// </summary>
        public const string MessagesPath = "/messages";
        public const string HttpIntegrationsPath = "integrations";
        public const string WidgetsPath = "widgets";
        /// <summary>
        /// Uses named placeholders rather than the positional {0} of the formats above, so
        /// string.Format alone does not fill it.
        /// </summary>
        public const string IntegrationApiUrl = "https://{subdomain}.gorgias.com/api/integrations/{integration_id}";
        public const int ProbeLimit = 1;
        public const int DefaultLimit = 30;
        public const string InternalNoteChannel = "internal-note";
        public const string InternalNoteVia = "api";

        // The widget's header link: the store's admin order list.
        public const string AdminOrderListPath = "Admin/Order/List";

        #endregion

        #region HTTP and rate limiting

        public const int RequestTimeoutSeconds = 30;

        // Total attempts per request: 1 try plus up to 3 retries.
        public const int MaxAttemptsPerRequest = 4;

        // 550 ms between requests gives ~109 requests per 60 s.
        public static TimeSpan MinRequestInterval => TimeSpan.FromMilliseconds(550);

        public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(30);

        public const string CallLimitHeaderName = "X-Gorgias-Account-Api-Call-Limit";
        public const string TokenHeaderName = "X-Gorgias-Token";

        // The HTTP integration sends the sidebar token in the header the endpoints read.
        public const string SidebarTokenHeader = TokenHeaderName;

        public const string SecretMask = "****";

        // Hints appended to API errors.
        public const string CredentialsHint = " Check the API username and key (Gorgias: Settings > REST API).";
        public const string AgentScopeHint = " The Gorgias user of the API key is not allowed to do this.";
        public const string RateLimitHint = " The Gorgias rate limit was reached; the request is retried later.";
        /// <summary>
        /// Unlike the hints above, this has no leading space and is a complete message on its own.
        /// </summary>
        public const string NoCredentialsError = "Gorgias API credentials are not configured.";

        // Endpoint statuses answered to Gorgias.
        public const string Unauthorized = "unauthorized";
        public const string IntegrationDisabled = "disabled";
        public const string InvalidLicense = "invalid-license";

        public const int HttpIntegrationTimeoutSeconds = 5;

        // History feeding the statistics.
        public const int SidebarMaxStatisticsOrders = 500;

        // Every order shown in detail, for the newest window.
        public const int SidebarMaxOrdersCount = 20;

        // Return requests resolved against the cached order detail.
        public const int SidebarReturnRequestsCount = 10;

        // Maximum customer accounts with the same email that the sidebar looks at.
        public const int SidebarMaxCustomers = 20;

        public const int MaxLoggedSidebarLength = 20000;

        // Minimum gap between repeated "unauthorized" log entries for the same site.
        public const int UnauthorizedLogIntervalSeconds = 60;

        public static TimeSpan SidebarTimeBudget => TimeSpan.FromSeconds(3);

        // Maximum length of a note sent to Gorgias.
        public const int MaxNoteLength = 4000;

        // Cryptographically random, Base64-url encoded (43 chars).
        public static string GenerateToken()
        {
            // 32 random bytes are 256 bits. Plain Base64 of 32 bytes is 44 characters ending in
            // one '=', and the URL encoder drops that padding to give 43. It also uses '-' and
            // '_', so the token can go in a query string or header without escaping.
            return WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        }

        #endregion

        #region Routes

        // Public route Gorgias calls while testing the connection: GET https://{site}/{PingPath}
        public const string PingRouteName = "MelveVo.Gorgias.Ping";
        /// <summary>
        /// Route paths have no leading slash and are relative to the site root.
        /// </summary>
        public const string PingPath = "gorgias/ping";

        // Sidebar route: GET https://{site}/{SidebarPath}?customer_id={user_id}
        public const string SidebarRouteName = "MelveVo.Gorgias.Sidebar";
        public const string SidebarPath = "gorgias/sidebar";

        // Action routes: POST https://{site}/{route}?token=...
        //   body: { "customer_id": "<user_id>", "order_id": <number>, ... }
        public const string CancelOrderRouteName = "MelveVo.Gorgias.Action.Cancel";
        public const string CancelOrderPath = "gorgias/actions/cancel-order";

        public const string RefundOrderRouteName = "MelveVo.Gorgias.Action.Refund";
        public const string RefundOrderPath = "gorgias/actions/refund-order";

        public const string PartialRefundRouteName = "MelveVo.Gorgias.Action.PartialRefund";
        public const string PartialRefundPath = "gorgias/actions/partial-refund-order";

        public const string ResendConfirmationRouteName = "MelveVo.Gorgias.Action.ResendConfirmation";
        public const string ResendConfirmationPath = "gorgias/actions/resend-order-confirmation";

        public const string AddNoteRouteName = "MelveVo.Gorgias.Action.AddNote";
        public const string AddNotePath = "gorgias/actions/add-order-note";

        public const string AskAboutOrderRouteName = "MelveVo.Gorgias.AskAboutOrder";
        public const string AskAboutOrderPath = "gorgias/ask-about-order";

        #endregion

        #region Sync

        public const int MaxSyncBatchSize = 500;
        public const int QueueAllPageSize = 500;

        #endregion

        #region Storage lengths

        public const int MaxEmailLength = 255;
        public const int MaxExternalIdLength = 100;
        public const int HashLength = 64;
        public const int MaxLoggedDetailsLength = 100000;

        // Probing an unreachable base URL is wasteful; retry it at this cadence instead.
        public static TimeSpan ConnectionProblemDelay => TimeSpan.FromMinutes(30);

        public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

        /// <summary>
        /// Nine steps in ascending order, from 5 minutes to 24 hours, adding up to 51 hours 50
        /// minutes. The property returns the same array instance to every caller, so entries are
        /// meant to be read, not assigned.
        /// </summary>
        public static TimeSpan[] RetryDelays { get; } = new[]
        {
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(15),
            TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1),
            TimeSpan.FromHours(2),
            TimeSpan.FromHours(4),
            TimeSpan.FromHours(8),
            TimeSpan.FromHours(12),
            TimeSpan.FromHours(24)
        };

        #endregion

        #region Asking Gorgias about an order

        /// <summary>
        /// The question length allows 10 to 4000 characters, and the upper bound equals
        /// MaxNoteLength.
        /// </summary>
        public const int MinQuestionLength = 10;
        public const int MaxQuestionLength = 4000;
        public const int MaxSubjectLength = 255;

        /// <summary>
        /// Each variable includes its braces. DefaultOrderQuestionSubjectTemplate below uses the
        /// OrderNumber and StoreName variables.
        /// </summary>
        public const string OrderQuestionSubjectVariableOrderNumber = "{OrderNumber}";
        public const string OrderQuestionSubjectVariableStoreName = "{StoreName}";
        public const string OrderQuestionSubjectVariableCustomerName = "{CustomerName}";

        #endregion

        #region Install defaults

        public const string DefaultExternalIdPrefix = "nop-";
        /// <summary>
        /// Two paths separated by CRLF, one per line.
        /// </summary>
        public const string DefaultChatHiddenPages = "/checkout\r\n/onepagecheckout";
        public const string DefaultOrderQuestionTags = "order-question";
        public const string DefaultOrderQuestionSubjectTemplate = "Question about order #{OrderNumber} ({StoreName})";

        #endregion

        #region Order notes

        // The prefix marks notes this plugin wrote and owns.
        public const string OrderNotePrefix = "Gorgias.";

        #endregion

        #region Admin page visibility

        public const string HideCustomerBlockAttribute = "ZENDATRAGorgiasPage.HideCustomerBlock";
        public const string HideOrderBlockAttribute = "ZENDATRAGorgiasPage.HideOrderBlock";
        public const string HideSyncSearchBlockAttribute = "ZENDATRAGorgiasPage.HideSyncSearchBlock";
        public const string HideLogSearchBlockAttribute = "ZENDATRAGorgiasPage.HideLogSearchBlock";

        // Every visibility setting above starts with this prefix.
        public const string AdminPageAttributePrefix = "ZENDATRAGorgiasPage";

        public static string GetViewPath(string viewName)
        {
            // For example, "Configure" gives
            // "~/Plugins/MelveVo.Misc.Gorgias/Views/Configure.cshtml".
            return "~/Plugins/MelveVo.Misc.Gorgias/Views/" + viewName + ".cshtml";
        }

        #endregion

        #region URL construction and normalization (admin links, API base)

        // Mirrors Gorgias web-integration normalization:
        // strip "gorgias.com", "http://", "https://", "/", "-staging",
        // then keep only a-z, 0-9 and hyphen (domain label).
        public static string NormalizeSubdomain(string subdomain)
        {
            // Null or blank input becomes an empty string, which the rest of the method keeps
            // empty.
            var source = (subdomain ?? string.Empty).Trim().ToLowerInvariant();
            source = source.Replace("https://", string.Empty)
                .Replace("http://", string.Empty);

            // Everything from the first slash on is cut, so "acme.gorgias.com/app/tickets" becomes
            // "acme.gorgias.com".
            var slash = source.IndexOf('/');
            if (slash >= 0)
                source = source[..slash];

            // Removing the suffix leaves a trailing dot, as in "acme.", which the character filter
            // below drops.
            if (source.EndsWith("gorgias.com", StringComparison.InvariantCulture))
                source = source[..^"gorgias.com".Length];

            // "-staging" is removed wherever it occurs, not only at the end, so "my-staging-shop"
            // becomes "my-shop".
            source = source.Replace("/", string.Empty)
                .Replace("-staging", string.Empty);

            var filtered = new System.Text.StringBuilder();
            foreach (var c in source)
            {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')
                    filtered.Append(c);
            }

            // The result can be empty when nothing in the input passes the filter.
            return filtered.ToString();
        }

        public static string GetApiBaseUrl(string subdomain)
        {
            return string.Format(ApiBaseUrlFormat, NormalizeSubdomain(subdomain));
        }

        public static string GetCustomerUrl(string subdomain, long? gorgiasCustomerId)
        {
            // A blank subdomain, a missing id, or an id of zero or less gives null instead of a
            // link.
            if (string.IsNullOrWhiteSpace(subdomain) || !gorgiasCustomerId.HasValue || gorgiasCustomerId.Value <= 0)
                return null;

            return $"{string.Format(AppBaseUrlFormat, NormalizeSubdomain(subdomain))}customer/{gorgiasCustomerId.Value}";
        }

        public static string GetTicketUrl(string subdomain, long? ticketId)
        {
            if (string.IsNullOrWhiteSpace(subdomain) || !ticketId.HasValue || ticketId.Value <= 0)
                return null;

            return $"{string.Format(AppBaseUrlFormat, NormalizeSubdomain(subdomain))}ticket/{ticketId.Value}";
        }

        public static string GetSearchUrl(string subdomain, string text)
        {
            // A blank subdomain or blank search text gives null.
            if (string.IsNullOrWhiteSpace(subdomain) || string.IsNullOrWhiteSpace(text))
                return null;

            return string.Format(AppBaseUrlFormat, NormalizeSubdomain(subdomain)) +
                   "search?q=" + Uri.EscapeDataString(text.Trim());
        }

        #endregion
    }
}
