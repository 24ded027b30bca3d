/*
 * Turns a nopCommerce customer into the Gorgias customer payload, and optionally into a dictionary
 * of store data about that customer. The payload always carries the email channel and falls back
 * to the email as the display name. Language, time zone and phone are added only when they can be
 * derived. When SyncCustomerData is on, the method also collects order statistics, roles,
 * newsletter status, reward points and admin links for the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Html;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

/// <summary>
/// Represents the Gorgias service implementation
/// </summary>
public partial class GorgiasService : IGorgiasService
{
    /// <summary>
    /// Gets customer request
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <param name="settings">Gorgias settings</param>
    /// <param name="store">Store</param>
    /// <param name="isRegistered">Whether the customer is registered</param>
    /// <returns>A task that represents the asynchronous operation; the task result contains the customer request and the custom data</returns>
    public async Task<(GorgiasCustomerRequest customerRequest, Dictionary<string, object> customData)> GetCustomerRequestAsync(
        Customer customer,
        GorgiasSettings settings,
        Store store,
        bool isRegistered)
    {
        // customer.Email must not be null here, because Trim would throw. The event handlers that
        // queue customers reject empty emails before they get this far.
        var email = customer.Email.Trim();
        var fullName = (await _customerService.GetCustomerFullNameAsync(customer))?.Trim();

        string languageCode = null;
        if (customer.LanguageId is not null)
        {
            var language = await _languageService.GetLanguageByIdAsync(customer.LanguageId.Value);
            var rawLanguageCode = language?.LanguageCulture ?? string.Empty;
            // Uses the first two letters of the culture, so "en-US" becomes "en". A missing
            // language, or a culture shorter than two characters, leaves the language null.
            if (rawLanguageCode.Length >= 2)
                languageCode = rawLanguageCode[..2].ToLowerInvariant();
        }

        string timezone = null;
        if (_customerSettings.AllowCustomersToSetTimeZone && !string.IsNullOrWhiteSpace(customer.TimeZoneId))
        {
            // A Windows time zone id is converted to its IANA form. A value that fails conversion
            // but contains '/' is passed through as an IANA id. Any other value is dropped.
            timezone = TimeZoneInfo.TryConvertWindowsIdToIanaId(customer.TimeZoneId, out var ianaTimeZoneId)
                ? ianaTimeZoneId
                : customer.TimeZoneId.Contains('/')
                    ? customer.TimeZoneId
                    : null;
        }

        // The email channel is always present and is the preferred one.
        var channels = new List<GorgiasCustomerChannel>
        {
            new()
            {
                Type = "email",
                Address = email,
                Preferred = true
            }
        };

        // A phone channel is added only when IsPhoneNumber accepts the value, and it is never
        // marked preferred.
        if (IsPhoneNumber(customer.Phone))
        {
            channels.Add(new GorgiasCustomerChannel
            {
                Type = "phone",
                Address = customer.Phone.Trim(),
                Preferred = false
            });
        }

        // ExternalId is the trimmed prefix followed by the customer id, cut to
        // MaxExternalIdLength. For example, prefix "nop-" and id 42 give "nop-42". A null prefix
        // gives just "42".
        var customerRequest = new GorgiasCustomerRequest
        {
            Email = email,
            Name = string.IsNullOrWhiteSpace(fullName) ? email : fullName,
            ExternalId = CommonHelper.EnsureMaximumLength($"{settings.ExternalIdPrefix?.Trim()}{customer.Id}", GorgiasDefaults.MaxExternalIdLength),
            Language = languageCode,
            Timezone = timezone,
            Channels = channels
        };

        // When SyncCustomerData is off, the method returns with null custom data and skips all of
        // the queries below.
        if (!settings.SyncCustomerData)
            return (customerRequest, null);

        // A store id of 0 searches orders in every store. Only the first page of up to 500 orders
        // is read, so the statistics cover at most 500 orders.
        var orders = await _orderService.SearchOrdersAsync(
            settings.SidebarSearchAllStores ? 0 : store.Id,
            customerId: customer.Id,
            pageSize: 500);
        var statistics = await GetStatisticsAsync(orders);
        var roles = await _customerService.GetCustomerRolesAsync(customer);
        var customerRoles = string.Join(", ", roles.Select(role => role.Name));
        // The newsletter status is true if any subscription for this email in this store is
        // active. Reward points are also read for this store only.
        var isSubscribedToNewsletter = (await _newsLetterSubscriptionService
                .GetNewsLetterSubscriptionsByEmailAsync(email, store.Id))
            .Any(subscription => subscription.Active);
        // Reward points are reported as 0 when the reward points program is disabled.
        var rewardPointsBalance = _rewardPointsSettings.Enabled
            ? await _rewardPointService.GetRewardPointsBalanceAsync(customer.Id, store.Id)
            : 0;
        var storeUrl = GetStoreUrl(store);
        var lastOrder = statistics.LastOrder;
        // The admin links are built by appending "admin/..." directly to the store URL. When the
        // customer has no orders, the last order fields hold empty strings.
        var nopCustomData = new Dictionary<string, object>
        {
            ["source"] = "nopCommerce",
            ["store_name"] = store.Name ?? string.Empty,
            ["store_url"] = storeUrl,
            ["customer_id"] = customer.Id,
            ["admin_url"] = $"{storeUrl}admin/customer/edit/{customer.Id}",
            ["is_guest"] = !isRegistered,
            ["created_on"] = FormatDate(customer.CreatedOnUtc),
            ["customer_roles"] = customerRoles,
            ["company"] = customer.Company ?? string.Empty,
            ["vat_number"] = customer.VatNumber ?? string.Empty,
            ["subscribed_to_newsletter"] = isSubscribedToNewsletter
                ? "Yes"
                : "No",
            ["reward_points_balance"] = rewardPointsBalance,
            ["orders_count"] = statistics.OrdersCount,
            ["total_spent"] = statistics.TotalSpent,
            ["total_spent_value"] = statistics.TotalSpentValue,
            ["currency_code"] = statistics.CurrencyCode,
            ["average_order"] = statistics.AverageOrder,
            ["first_order_on"] = FormatDate(statistics.FirstOrder?.CreatedOnUtc),
            ["last_order_on"] = FormatDate(lastOrder?.CreatedOnUtc),
            ["last_order_number"] = lastOrder?.CustomOrderNumber ?? string.Empty,
            ["last_order_status"] = lastOrder?.OrderStatus.ToString() ?? string.Empty,
            ["last_order_admin_url"] = lastOrder is null ? string.Empty : $"{storeUrl}admin/order/edit/{lastOrder.Id}"
        };

        return (customerRequest, nopCustomData);
    }
}
