using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Logger;
using MelveVo.Plugin.Misc.Gorgias.Models;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

/// <summary>
/// Implements the plugin logic for Gorgias synchronization, diagnostics and order notes.
/// </summary>
/// <remarks>
/// Creates the service with the plugin's Nop services and settings.
/// </remarks>
public partial class GorgiasService(CurrencySettings currencySettings,
    DateTimeSettings dateTimeSettings,
    EmailAccountSettings emailAccountSettings,
    ZENDATRALogger zendatraLogger,
    GorgiasHttpClient gorgiasHttpClient,
    ICurrencyService currencyService,
    ICustomerService customerService,
    IDateTimeHelper dateTimeHelper,
    IEmailAccountService emailAccountService,
    IGorgiasCustomerSyncService customerSyncService,
    IGorgiasLogService logService,
    ILanguageService languageService,
    ILocalizationService localizationService,
    ILogger logger,
    INewsLetterSubscriptionService newsLetterSubscriptionService,
    IOrderService orderService,
    IPriceFormatter priceFormatter,
    IRewardPointService rewardPointService,
    ISettingService settingService,
    IStaticCacheManager staticCacheManager,
    IStoreService storeService,
    RewardPointsSettings rewardPointsSettings,
    TestDataPlugin vsn) : IGorgiasService
{
    #region Fields

    private bool? debugEnabled;
    private readonly CurrencySettings _currencySettings = currencySettings;
    private readonly DateTimeSettings _dateTimeSettings = dateTimeSettings;
    private readonly EmailAccountSettings _emailAccountSettings = emailAccountSettings;
    private readonly ZENDATRALogger _zendatraLogger = zendatraLogger;
    private readonly GorgiasHttpClient _gorgiasHttpClient = gorgiasHttpClient;
    private readonly ICurrencyService _currencyService = currencyService;
    private readonly ICustomerService _customerService = customerService;
    private readonly IDateTimeHelper _dateTimeHelper = dateTimeHelper;
    private readonly IEmailAccountService _emailAccountService = emailAccountService;
    private readonly IGorgiasCustomerSyncService _customerSyncService = customerSyncService;
    private readonly IGorgiasLogService _logService = logService;
    private readonly ILanguageService _languageService = languageService;
    private readonly ILocalizationService _localizationService = localizationService;
    private readonly ILogger _logger = logger;
    private readonly INewsLetterSubscriptionService _newsLetterSubscriptionService = newsLetterSubscriptionService;
    private readonly IOrderService _orderService = orderService;
    private readonly IPriceFormatter _priceFormatter = priceFormatter;
    private readonly IRewardPointService _rewardPointService = rewardPointService;
    private readonly ISettingService _settingService = settingService;
    private readonly IStaticCacheManager _staticCacheManager = staticCacheManager;
    private readonly IStoreService _storeService = storeService;
    private readonly RewardPointsSettings _rewardPointsSettings = rewardPointsSettings;
    private readonly TestDataPlugin _vsn = vsn;
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> StoreLocks = new();

    #endregion

    #region Utilities

    /// <summary>
    /// Writes a message to the plugin log when the debug log is enabled.
    /// </summary>
    /// <param name="message">The message to log.</param>
    protected async Task LogMessageAsync(string message)
    {
        debugEnabled ??= (await _settingService.LoadSettingAsync<GorgiasSettings>()).showDebugInfo;

        if (debugEnabled.Value)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Gets a store-isolated lock used to serialize queue mutations for one store.
    /// </summary>
    /// <param name="storeId">The store identifier.</param>
    /// <returns>The semaphore for the requested store.</returns>
    protected static SemaphoreSlim GetStoreLock(int storeId)
    {
        return StoreLocks.GetOrAdd(storeId, static _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// Formats an optional UTC date for user-facing messages in the active store time zone.
    /// </summary>
    /// <param name="utcDate">The UTC date to format.</param>
    /// <returns>The formatted date, or an empty string when the date is missing.</returns>
    protected string FormatDate(DateTime? utcDate)
    {
        if (!utcDate.HasValue)
            return string.Empty;

        var utcDateValue = DateTime.SpecifyKind(utcDate.Value, DateTimeKind.Utc);
        var localDate = TimeZoneInfo.ConvertTimeFromUtc(utcDateValue, _dateTimeHelper.DefaultStoreTimeZone);

        return localDate.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture);
    }
    protected async Task<int> GetSettingStoreAsync<TPropType>(GorgiasSettings settings, Expression<Func<GorgiasSettings, TPropType>> keySelector, int storeId)
        {
            var useStore = storeId > 0 && await _settingService.SettingExistsAsync(settings, keySelector, storeId);

            return useStore ? storeId : 0;
        }
        protected static string GetStoreUrl(Store store)
        {
            var url = store?.Url?.Trim() ?? string.Empty;

            return string.IsNullOrEmpty(url) || url.EndsWith('/') ? url : $"{url}/";
        }

        #endregion

        #region Gorgias integration

        /// <inheritdoc />
        public virtual bool HasApiCredentials(GorgiasSettings settings)
        {
            return settings != null &&
                   !string.IsNullOrWhiteSpace(GorgiasDefaults.NormalizeSubdomain(settings.Subdomain)) &&
                   !string.IsNullOrWhiteSpace(settings.ApiUsername) &&
                   !string.IsNullOrWhiteSpace(settings.ApiKey);
        }

        /// <inheritdoc />
        public virtual GorgiasConnection CreateConnection(GorgiasSettings settings, int storeId)
        {
            return new GorgiasConnection
            {
                StoreId = storeId,
                Subdomain = GorgiasDefaults.NormalizeSubdomain(settings.Subdomain),
                Username = settings.ApiUsername?.Trim(),
                ApiKey = settings.ApiKey?.Trim()
            };
        }

        /// <inheritdoc />
        public virtual async Task<(GorgiasAccount Account, string Error)> TestConnectionAsync(int storeScope)
        {
            var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(storeScope);

            if (!HasApiCredentials(settings))
                return (null, await _localizationService.GetResourceAsync("Plugins.Misc.Gorgias.Connection.MissingCredentials"));

            try
            {
                var connection = CreateConnection(settings, storeScope);
                var account = await _gorgiasHttpClient.GetAccountAsync(connection);
                var verification = await _gorgiasHttpClient.VerifyMinimumScopesAsync(connection);

                settings.ApiUsername = connection.Username;
                settings.ApiKey = connection.ApiKey;
                settings.WebhookSigningSecret = connection.WebhookSigningSecret;

                await _settingService.SaveSettingAsync(settings, storeScope);
                await _logService.AddVerificationLogsAsync(storeScope, verification);

                return (account, null);
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"Gorgias connection test failed: {exception.Message}");

                return (null, exception.Message);
            }
        }

        /// <inheritdoc />
        public virtual async Task<(bool Success, string Error)> DisconnectAsync(int storeScope)
        {
            try
            {
                var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(storeScope);

                await _gorgiasHttpClient.DeleteWebhooksAsync(CreateConnection(settings, storeScope));

                settings.ApiUsername = null;
                settings.ApiKey = null;
                settings.WebhookSigningSecret = null;
                settings.WebhookAuthenticationVerifiedOnUtc = null;

                await _settingService.SaveSettingAsync(settings, storeScope);
                await _logService.AddLogAsync(new GorgiasSyncLog
                {
                    StoreId = storeScope,
                    LogType = GorgiasLogType.VerifyScopes,
                    LogLevel = GorgiasLogLevel.Information,
                    Title = "store deactivated",
                    Description = string.Empty,
                    CreatedOnUtc = DateTime.UtcNow
                });

                return (true, null);
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"Deactivating Gorgias store failed: {exception.Message}");

                return (false, exception.Message);
            }
        }

        /// <summary>
        /// Returns the plugin license error message when the trial or production license is not valid.
        /// </summary>
        public virtual async Task<string> CheckLicenseAsync()
        {
            var status = await _vsn.GetLicenseStatusAsync();

            if (status is LicenseStatus.Expired or LicenseStatus.TrialExpired)
            {
                var message = await _vsn.GetMessageAboutLicenceAsync();
                return string.IsNullOrWhiteSpace(message) ? "License not found or expired" : message;
            }

            return null;
        }

        /// <inheritdoc />
        public virtual async Task<int> AddOrderNoteAsync(int orderId, string note, bool displayToCustomer = false)
        {
            try
            {
                var orderNote = new OrderNote
                {
                    OrderId = orderId,
                    Note = displayToCustomer ? note : $"[Gorgias action] {note}",
                    DisplayToCustomer = displayToCustomer,
                    CreatedOnUtc = DateTime.UtcNow
                };

                await _orderService.InsertOrderNoteAsync(orderNote);

                return orderNote.Id;
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"Adding Gorgias note to order #{orderId} failed: {exception.Message}");

                return 0;
            }
        }

        /// <inheritdoc />
        public virtual async Task<GorgiasOrderStatistics> GetStatisticsAsync(IList<Order> orders)
        {
            var statistics = GorgiasOrderStatistics.Compute(orders);
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

            statistics.CurrencyCode = primaryCurrency?.CurrencyCode ?? string.Empty;
            statistics.TotalSpent = primaryCurrency != null
                ? await _priceFormatter.FormatPriceAsync(statistics.TotalSpentValue, true, primaryCurrency)
                : statistics.TotalSpentValue.ToString("0.00", CultureInfo.InvariantCulture);
            statistics.AverageOrder = primaryCurrency != null
                ? await _priceFormatter.FormatPriceAsync(statistics.AverageOrderValue, true, primaryCurrency)
                : statistics.AverageOrderValue.ToString("0.00", CultureInfo.InvariantCulture);

            return statistics;
        }

        /// <inheritdoc />
        public virtual string GetEndpointUrl(Store store, string path)
        {
            return GetStoreUrl(store) + path;
        }

        #endregion

        #region Customer synchronization

        /// <summary>
        /// Records one failed Gorgias API attempt and updates the retry time.
        /// </summary>
        /// <returns>True when no retry is scheduled because the failure is not retryable or the attempt limit was reached.</returns>
        protected static bool RegisterFailedAttempt(GorgiasCustomerSync record, GorgiasSettings settings, string error, bool retryable)
        {
            var maxAttempts = Math.Max(1, settings.MaxSyncAttempts);
            record.Attempts++;
            record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

            if (!retryable || record.Attempts >= maxAttempts)
            {
                record.NextAttemptOnUtc = null;
                return true;
            }

            var index = Math.Min(record.Attempts, GorgiasDefaults.RetryDelays.Length) - 1;
            record.NextAttemptOnUtc = DateTime.UtcNow.Add(GorgiasDefaults.RetryDelays[index]);
            return false;
        }

        /// <summary>
        /// Compares two e-mail addresses ignoring case and surrounding whitespace.
        /// </summary>
        protected static bool IsSameEmail(string first, string second)
        {
            return !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) &&
                   string.Equals(first.Trim(), second.Trim(), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Checks that a phone value contains enough digits to be considered a valid contact detail.
        /// </summary>
        protected static bool IsPhoneNumber(string phone)
        {
            return !string.IsNullOrWhiteSpace(phone) && phone.Count(char.IsDigit) >= 6;
        }

        /// <summary>
        /// Returns a hash of the customer fields that are sent to Gorgias.
        /// </summary>
        protected static string GetCustomerFingerprint(Customer customer)
        {
            var values = new[]
            {
                customer.Email, customer.FirstName, customer.LastName, customer.Phone, customer.Company,
                customer.VatNumber, customer.LanguageId.ToString(), customer.TimeZoneId,
                customer.Active.ToString(), customer.Deleted.ToString()
            };

            return GorgiasHttpClient.GetHash(string.Join("|", values));
        }

        /// <summary>
        /// Builds the payload sent to the Gorgias Customers API for a customer sync.
        /// </summary>
        /// <param name="customer">The customer to export.</param>
        /// <param name="isRegistered">Whether the customer has a registered account.</param>
        /// <param name="settings">The current plugin settings.</param>
        /// <param name="store">The store being synchronized.</param>
        protected virtual async Task<(GorgiasCustomerRequest Request, Dictionary<string, object> Payload)> BuildPayloadAsync(Customer customer,
            bool isRegistered, GorgiasSettings settings, Store store)
        {
            var addresses = await _customerService.GetCustomerAddressesAsync(customer);
            var firstAddress = addresses?.FirstOrDefault();
            var firstName = (customer.FirstName ?? string.Empty).Trim();
            var lastName = (customer.LastName ?? string.Empty).Trim();
            var tags = new List<string>();
            var newsLetterSubscriptions = (await _newsLetterSubscriptionService
                .GetNewsLetterSubscriptionsByEmailAsync(customer.Email, store.Id))
                .ToList();
            var isSubscribed = newsLetterSubscriptions.Any(subscription => subscription.Active);

            if (settings.SyncOwner && store.Id > 0 && _settingService.GetSettingByKey($"storeinformationsettings.storeowner-{store.Id}", string.Empty) is string owner &&
                !string.IsNullOrEmpty(owner) &&
                store.Name.Contains(owner, StringComparison.InvariantCultureIgnoreCase))
                tags.Add(settings.OwnerTag.Trim());

            if (isSubscribed)
                tags.Add(settings.ZENDATRANewsLetterNoteGorgiasTag.Trim());

            var channels = new List<GorgiasCustomerChannel>();
            var externalId = isRegistered ? customer.Id.ToString() : $"guest-{customer.Id}";

            if (!string.IsNullOrWhiteSpace(customer.Email))
            {
                channels.Add(new GorgiasCustomerChannel
                {
                    PreferredChannel = true,
                    Type = GorgiasChannelType.Email,
                    Address = customer.Email.Trim(),
                    ExternalId = externalId
                });
            }

            var phone = !string.IsNullOrWhiteSpace(customer.Phone) ? customer.Phone : firstAddress?.PhoneNumber;

            if (IsPhoneNumber(phone))
            {
                channels.Add(new GorgiasCustomerChannel
                {
                    PreferredChannel = string.IsNullOrWhiteSpace(customer.Email),
                    Type = GorgiasChannelType.Phone,
                    Address = phone.Trim(),
                    ExternalId = externalId
                });
            }

            var note = (await _logService.GetCustomerNoteAsync(settings, store.Id, customer.Id, CancellationToken.None))?.NoteMarkdown;

            if (string.IsNullOrWhiteSpace(note))
            {
                var externalOrders = await _logService.GetExternalOrderDigestsAsync(
                    settings,
                    store.Id,
                    customer.Id,
                    CancellationToken.None);

                var orderStats = await GetStatisticsAsync(externalOrders);

                note = $"Nop Commerce: <br>" +
                    $"Number of orders: {orderStats.Count}<br>" +
                    $"AVG: {orderStats.AverageOrder}<br>" +
                    $"Total: {orderStats.TotalSpent}<br>";
            }

            var request = new GorgiasCustomerRequest
            {
                Name = string.IsNullOrWhiteSpace(lastName) ? firstName : $"{firstName} {lastName}".Trim(),
                Firstname = firstName,
                Lastname = lastName,
                Email = customer.Email,
                Language = settings.UseLanguage ? (await _languageService.GetLanguageByIdAsync(customer.LanguageId))?.UniqueSeoCode : null,
                Timezone = settings.SyncTimeZone ? customer.TimeZoneId : null,
                Channels = channels,
                Note = note,
                Data = new Dictionary<string, object>
                {
                    { "nopcommerce_customer_number", customer.Id },
                    { "nopcommerce_is_subscribed", isSubscribed },
                    { "nopcommerce_account_type", isRegistered ? "registered" : "guest" },
                    { "nopcommerce_is_newsletter_subscribed", isSubscribed },
                    { "nopcommerce_store", store.Name },
                    { "nopcommerce_company", customer.Company },
                    { "nopcommerce_tax_number", customer.VatNumber },
                    { "nopcommerce_reward_point", await _rewardPointService.GetRewardPointsBalanceAsync(customer.Id, store.Id) }
                },
                Tags = tags.ToArray()
            };

            var payload = new Dictionary<string, object>(request.Data)
            {
                { "firstname", customer.FirstName },
                { "lastname", customer.LastName },
                { "name", customer.FirstName }
            };

            return (request, payload);
        }

        /// <summary>
        /// Marks a queue record as intentionally skipped and writes a log entry.
        /// </summary>
        protected virtual async Task<GorgiasSyncResult> SkipSyncAsync(GorgiasCustomerSync record, GorgiasSettings settings, string reason)
        {
            record.Status = GorgiasSyncStatus.Skipped;
            record.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
            record.NextAttemptOnUtc = null;

            await _customerSyncService.UpdateAsync(record);
            await _logService.LogAsync(settings, record.StoreId, GorgiasLogType.CustomerExport, GorgiasLogLevel.Information,
                $"Customer #{record.CustomerId} was skipped: {reason}", null, customerId: record.CustomerId);

            return new GorgiasSyncResult { Skipped = true, Error = reason, GorgiasCustomerId = record.GorgiasCustomerId };
        }

        /// <summary>
        /// Postpones a queue record because Gorgias or the network is temporarily unavailable.
        /// </summary>
        protected virtual async Task<GorgiasSyncResult> PostponeSyncAsync(GorgiasCustomerSync record, GorgiasSettings settings,
            string error, DateTime? retryAtUtc, string details)
        {
            record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            record.NextAttemptOnUtc = retryAtUtc.HasValue && retryAtUtc.Value > DateTime.UtcNow ? retryAtUtc.Value.AddMinutes(1) : DateTime.UtcNow.Add(GorgiasDefaults.ConnectionProblemDelay);

            await _customerSyncService.UpdateAsync(record);
            await _logService.LogAsync(settings, record.StoreId, GorgiasLogType.ConnectionProblem, GorgiasLogLevel.Warning,
                $"Gorgias export was postponed: {error}. Customer #{record.CustomerId} will be retried at {record.NextAttemptOnUtc:O} (UTC).",
                details, customerId: record.CustomerId);

            return new GorgiasSyncResult { Error = error, IsConnectionProblem = true, GorgiasCustomerId = record.GorgiasCustomerId };
        }

        /// <summary>
        /// Registers a failed sync attempt and either schedules a retry or marks the record as error.
        /// </summary>
        protected virtual async Task<GorgiasSyncResult> FailSyncAsync(GorgiasCustomerSync record, GorgiasSettings settings,
            string error, string details, bool retryable)
        {
            if (string.IsNullOrWhiteSpace(error))
                error = "The customer was not created in Gorgias.";

            var maxAttempts = Math.Max(1, settings.MaxSyncAttempts);
            var abandoned = RegisterFailedAttempt(record, settings, error, retryable);
            record.Status = abandoned ? GorgiasSyncStatus.Abandoned : GorgiasSyncStatus.Error;

            await _customerSyncService.UpdateAsync(record);
            await _logService.LogAsync(settings, record.StoreId, GorgiasLogType.CustomerExport, GorgiasLogLevel.Warning,
                $"Customer #{record.CustomerId} was not created in Gorgias (attempt {record.Attempts}/{maxAttempts}): {error}" +
                (abandoned ? ". Attempts exhausted." : $". Next retry at {record.NextAttemptOnUtc:O} (UTC)."), details,
                customerId: record.CustomerId);

            return new GorgiasSyncResult { Error = error, GorgiasCustomerId = record.GorgiasCustomerId };
        }

        #endregion
}
