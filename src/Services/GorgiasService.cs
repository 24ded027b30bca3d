/*
 * Implements the Gorgias plugin service: it checks API credentials and builds connections, reads
 * the license status, adds order notes, formats order statistics in the primary store currency and
 * builds store endpoint URLs. It also decides what happens to a customer sync queue record after a
 * Gorgias call fails. Each failure handler changes the record, saves it through the customer sync
 * service, writes a plugin log entry and returns a GorgiasSyncResult. The generic FailSyncAsync
 * routes by response: a connection problem postpones the record without counting an attempt, and
 * any other failure is counted through RegisterFailedAttempt. StoreLocks is shared by all
 * instances, while the debug flag is cached per instance.
 */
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
    CustomerSettings customerSettings,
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

    /// <summary>
    /// Null until the first LogMessageAsync call loads it from settings; after that the cached
    /// value is used for the rest of this instance's life, so later changes to showDebugInfo are
    /// not seen here.
    /// </summary>
    private bool? debugEnabled;
    private readonly CurrencySettings _currencySettings = currencySettings;
    private readonly CustomerSettings _customerSettings = customerSettings;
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
    /// <summary>
    /// Static, so every service instance shares one semaphore per store id; GetStoreLock creates it
    /// on first request.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> StoreLocks = new();

    #endregion

    #region Utilities

    /// <summary>
    /// Writes a message to the plugin log when the debug log is enabled.
    /// </summary>
    /// <param name="message">The message to log.</param>
    protected async Task LogMessageAsync(string message)
    {
        // Settings are read only on the first call, with no store id passed, and the result is
        // stored in debugEnabled.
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
        // If two threads race, GetOrAdd may run the factory twice but stores only one semaphore,
        // so both callers get the same instance. A count of one makes it a mutex; a caller that
        // awaits WaitAsync must call Release afterwards.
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

        // Forcing the kind to Utc lets values read with an unspecified kind be converted;
        // ConvertTimeFromUtc throws for a value whose kind is Local.
        var utcDateValue = DateTime.SpecifyKind(utcDate.Value, DateTimeKind.Utc);
        var localDate = TimeZoneInfo.ConvertTimeFromUtc(utcDateValue, _dateTimeHelper.DefaultStoreTimeZone);

        // The invariant culture keeps month abbreviations in English whatever the request culture,
        // with a 24-hour clock.
        return localDate.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Returns storeId only when that store has its own value for the selected setting; otherwise
    /// returns 0, the all-stores scope. A storeId of 0 or less returns 0 without a lookup because
    /// of the short-circuit.
    /// </summary>
    protected async Task<int> GetSettingStoreAsync<TPropType>(GorgiasSettings settings, Expression<Func<GorgiasSettings, TPropType>> keySelector, int storeId)
        {
            var useStore = storeId > 0 && await _settingService.SettingExistsAsync(settings, keySelector, storeId);

            return useStore ? storeId : 0;
        }
        protected static string GetStoreUrl(Store store)
        {
            // A null store or null Url gives an empty string.
            var url = store?.Url?.Trim() ?? string.Empty;

            // Adds one trailing slash so that GetEndpointUrl can append a path directly; a Url "x"
            // becomes "x/", "x/" is kept, and an empty value stays empty, so the endpoint is then
            // just the path.
            return string.IsNullOrEmpty(url) || url.EndsWith('/') ? url : $"{url}/";
        }

        #endregion

        #region Gorgias integration

        /// <inheritdoc />
        public virtual bool HasApiCredentials(GorgiasSettings settings)
        {
            // The subdomain is checked after normalization, so a value that normalizes to blank
            // counts as missing; null settings give false.
            return settings != null &&
                   !string.IsNullOrWhiteSpace(GorgiasDefaults.NormalizeSubdomain(settings.Subdomain)) &&
                   !string.IsNullOrWhiteSpace(settings.ApiUsername) &&
                   !string.IsNullOrWhiteSpace(settings.ApiKey);
        }

        /// <inheritdoc />
        public virtual GorgiasConnection CreateConnection(GorgiasSettings settings, int storeId)
        {
            // Dereferences settings directly, so a null argument throws here, unlike
            // HasApiCredentials. Username and key are trimmed, and null stays null.
            return new GorgiasConnection
            {
                StoreId = storeId,
                Subdomain = GorgiasDefaults.NormalizeSubdomain(settings.Subdomain),
                Username = settings.ApiUsername?.Trim(),
                ApiKey = settings.ApiKey?.Trim()
            };
        }

        /// <summary>
        /// Returns the plugin license error message when the trial or production license is not valid.
        /// </summary>
        public virtual async Task<string> CheckLicenseAsync()
        {
            var status = await _vsn.GetLicenseStatusAsync();

            // Only these two statuses produce a message; any other status returns null.
            if (status is LicenseStatus.Expired or LicenseStatus.TrialExpired)
            {
                var message = await _vsn.GetMessageAboutLicenceAsync();
                // Falls back to fixed text when the license component returns a blank message.
                return string.IsNullOrWhiteSpace(message) ? "License not found or expired" : message;
            }

            return null;
        }

        /// <inheritdoc />
        public virtual async Task<int> AddOrderNoteAsync(int orderId, string note, bool displayToCustomer = false)
        {
            try
            {
                // Notes hidden from the customer get a "[Gorgias action]" prefix; customer-visible
                // notes are stored exactly as given.
                var orderNote = new OrderNote
                {
                    OrderId = orderId,
                    Note = displayToCustomer ? note : $"[Gorgias action] {note}",
                    DisplayToCustomer = displayToCustomer,
                    CreatedOnUtc = DateTime.UtcNow
                };

                await _orderService.InsertOrderNoteAsync(orderNote);

                // The insert fills in the Id. A return of 0 marks failure, because the exception
                // is swallowed and only logged when debug logging is on.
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
            // Compute produces the numeric values; this method adds only the currency code and the
            // display strings.
            var statistics = GorgiasOrderStatistics.Compute(orders);
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

            statistics.CurrencyCode = primaryCurrency?.CurrencyCode ?? string.Empty;
            // Without a primary currency, values fall back to two invariant decimals, e.g. 1234.5
            // becomes "1234.50", and CurrencyCode stays empty.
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
            // Clamps a zero or negative MaxSyncAttempts to one attempt.
            var maxAttempts = Math.Max(1, settings.MaxSyncAttempts);
            // The attempt is counted before the limit check, so with MaxSyncAttempts 3 the third
            // failure abandons the record.
            record.Attempts++;
            record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

            if (!retryable || record.Attempts >= maxAttempts)
            {
                record.NextAttemptOnUtc = null;
                return true;
            }

            // Attempt n uses RetryDelays[n-1]; once attempts pass the table length the last delay
            // repeats, e.g. with four delays attempt 6 gives index min(6,4)-1 = 3. Attempts are at
            // least 1 here, so the index is never negative for a non-empty table.
            var index = Math.Min(record.Attempts, GorgiasDefaults.RetryDelays.Length) - 1;
            record.NextAttemptOnUtc = DateTime.UtcNow.Add(GorgiasDefaults.RetryDelays[index]);
            return false;
        }

        /// <summary>
        /// Compares two e-mail addresses ignoring case and surrounding whitespace.
        /// </summary>
        protected static bool IsSameEmail(string first, string second)
        {
            // A blank value on either side gives false, so two blank addresses are not considered
            // the same.
            return !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) &&
                   string.Equals(first.Trim(), second.Trim(), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Checks that a phone value contains enough digits to be considered a valid contact detail.
        /// </summary>
        protected static bool IsPhoneNumber(string phone)
        {
            // Counts digits anywhere in the string, so spaces, dashes and a leading plus are
            // ignored; "12-34-5" has five digits and fails.
            return !string.IsNullOrWhiteSpace(phone) && phone.Count(char.IsDigit) >= 6;
        }

        /// <summary>
        /// Returns a hash of the customer fields that are sent to Gorgias.
        /// </summary>
        protected static string GetCustomerFingerprint(Customer customer)
        {
            // The field order and the "|" separator are part of the hash input, so adding,
            // removing or reordering a field changes the fingerprint of every customer. Null
            // fields join as empty text, and bools render as "True" or "False".
            var values = new[]
            {
                customer.Email, customer.FirstName, customer.LastName, customer.Phone, customer.Company,
                customer.VatNumber, customer.LanguageId.ToString(), customer.TimeZoneId,
                customer.Active.ToString(), customer.Deleted.ToString()
            };

            return GorgiasHttpClient.GetHash(string.Join("|", values));
        }

        /// <summary>
        /// Marks a queue record as intentionally skipped and writes a log entry.
        /// </summary>
        protected virtual async Task<GorgiasSyncResult> SkipSyncAsync(GorgiasCustomerSync record, GorgiasSettings settings, string reason)
        {
            // The reason is passed as a resource key and replaced by its localized text before it
            // is stored and logged.
            reason = await _localizationService.GetResourceAsync(reason);
            record.Status = GorgiasSyncStatus.Skipped;
            record.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
            record.NextAttemptOnUtc = null;

            await _customerSyncService.UpdateAsync(record);
            // Logged at Success level because a skip is a deliberate outcome rather than an error.
            await _logService.LogAsync(settings, record.StoreId, GorgiasLogType.CustomerSync, GorgiasLogLevel.Success,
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
            // Uses the retry time from the response plus one minute when it lies in the future;
            // otherwise waits the fixed connection-problem delay. Attempts and Status are left
            // unchanged, so postponements do not use up the retry limit.
            record.NextAttemptOnUtc = retryAtUtc.HasValue && retryAtUtc.Value > DateTime.UtcNow ? retryAtUtc.Value.AddMinutes(1) : DateTime.UtcNow.Add(GorgiasDefaults.ConnectionProblemDelay);

            await _customerSyncService.UpdateAsync(record);
            await _logService.LogAsync(settings, record.StoreId, GorgiasLogType.Connection, GorgiasLogLevel.Warning,
                $"Gorgias export was postponed: {error}. Customer #{record.CustomerId} will be retried at {record.NextAttemptOnUtc:O} (UTC).",
                details, customerId: record.CustomerId);

            // IsConnectionProblem lets callers tell an outage from a real failure for this
            // customer.
            return new GorgiasSyncResult { Error = error, IsConnectionProblem = true, GorgiasCustomerId = record.GorgiasCustomerId };
        }

        /// <summary>
        /// Registers a failed sync attempt and either schedules a retry or marks the record as error.
        /// </summary>
        protected virtual async Task<GorgiasSyncResult> FailSyncAsync(GorgiasCustomerSync record, GorgiasSettings settings,
            string error, string details, bool retryable)
        {
            // A blank error is replaced by default text before localization, so the stored
            // LastError is never empty.
            if (string.IsNullOrWhiteSpace(error))
                error = "The customer was not created in Gorgias.";
            error = await _localizationService.GetResourceAsync(error);

            // Recomputed only for the log text, with the same clamp RegisterFailedAttempt applies.
            var maxAttempts = Math.Max(1, settings.MaxSyncAttempts);
            var abandoned = RegisterFailedAttempt(record, settings, error, retryable);
            // Abandoned means no retry is scheduled; Failed means NextAttemptOnUtc holds the next
            // retry time.
            record.Status = abandoned ? GorgiasSyncStatus.Abandoned : GorgiasSyncStatus.Failed;

            await _customerSyncService.UpdateAsync(record);
            await _logService.LogAsync(settings, record.StoreId, GorgiasLogType.CustomerSync, GorgiasLogLevel.Warning,
                $"Customer #{record.CustomerId} was not created in Gorgias (attempt {record.Attempts}/{maxAttempts}): {error}" +
                (abandoned ? ". Attempts exhausted." : $". Next retry at {record.NextAttemptOnUtc:O} (UTC)."), details,
                customerId: record.CustomerId);

            return new GorgiasSyncResult { Error = error, GorgiasCustomerId = record.GorgiasCustomerId };
        }

        /// <summary>
        /// Handles a failed Gorgias API response: a connection problem postpones the record, any other failure is registered as a failed attempt.
        /// </summary>
        protected virtual Task<GorgiasSyncResult> FailSyncAsync<TResult>(GorgiasCustomerSync record, GorgiasSettings settings,
            string error, string details, GorgiasResponse<TResult> response)
        {
            // Postponing uses response.Error rather than the caller's error. For other failures, a
            // client error is passed as not retryable, so the record is abandoned after that
            // single attempt whatever the attempt limit.
            return response.IsConnectionProblem
                ? PostponeSyncAsync(record, settings, response.Error, response.RetryAtUtc, details)
                : FailSyncAsync(record, settings, error, details, !response.IsClientError);
        }

        #endregion
}
