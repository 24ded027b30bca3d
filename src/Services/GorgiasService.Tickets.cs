/*
 * Creates order-question tickets in Gorgias and adds private notes to existing tickets.
 * CreateOrderQuestionTicketAsync checks settings and license, throttles per order through the
 * static cache, builds the customer, order summary and bodies, and sends one ticket request. On
 * success it caches the ticket id for throttling, adds an order note and logs; on failure it logs
 * and returns the error. CreateInternalNoteAsync posts a note and returns null or the error text.
 */
using System.Collections.Concurrent;
using System.Net;
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Infrastructure;
using MelveVo.Plugin.Misc.Gorgias.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.Gorgias.Services
{
    /// <summary>
    /// Represents the Gorgias service
    /// </summary>
    public partial class GorgiasService : IGorgiasService
    {
        #region Fields

        /// <summary>
        /// Static, so a single dictionary is shared by every instance of the service;
        /// ConcurrentDictionary allows access from several threads.
        /// </summary>
        protected static readonly ConcurrentDictionary<int, SemaphoreSlim> _tryRetryCustomerLocks = new();

        #endregion

        #region Methods

        /// <summary>
        /// Creates a Gorgias ticket for an order question.
        /// </summary>
        /// <param name="order">Order</param>
        /// <param name="customer">Customer</param>
        /// <param name="subject">Subject</param>
        /// <param name="message">Message</param>
        /// <param name="store">Store</param>
        /// <returns>A task containing the Gorgias ticket identifier, error message and throttled flag</returns>
        public virtual async Task<(long? TicketId, string Error, bool Throttled)> CreateOrderQuestionTicketAsync(Order order, Customer customer, string subject, string message, Store store)
        {
            // Order and customer must be non-null; store may be null, in which case its name
            // becomes empty in the metadata.
            ArgumentNullException.ThrowIfNull(order);
            ArgumentNullException.ThrowIfNull(customer);

            var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(order.StoreId);
            if (!settings.Enabled || !settings.OrderQuestionEnabled || !HasApiCredentials(settings))
                return (null, "Gorgias order question integration is not enabled.", false);

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (null, licenseError, false);

            // The throttle key is per order id, and its lifetime is at least 1. With 15 minutes
            // set, a second question for the same order within that window is throttled. With 0,
            // the key still gets 1, but the check below is skipped, so there is no throttling.
            var throttleKey = _staticCacheManager
                .PrepareKey(GorgiasCacheKeys.OrderQuestionCacheKey, order.Id);
            throttleKey.CacheTime = Math.Max(1, settings.OrderQuestionMinutesBetweenTickets);

            // A throttled call returns no id and no error, only the throttled flag.
            if (settings.OrderQuestionMinutesBetweenTickets > 0 && !string.IsNullOrEmpty(await _staticCacheManager.GetAsync<string>(throttleKey, null)))
                return (null, null, true);

            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            // The account email is preferred; the trimmed billing address email is used only when
            // the account email is blank.
            var email = !string.IsNullOrWhiteSpace(customer.Email)
                ? customer.Email.Trim()
                : billingAddress?.Email?.Trim();

            if (string.IsNullOrWhiteSpace(email))
                return (null, "Customer email address is not available.", false);

            // A blank full name falls back to the email, so the ticket always has a sender name.
            var customerName = (await _customerService.GetCustomerFullNameAsync(customer))?.Trim();
            if (string.IsNullOrWhiteSpace(customerName))
                customerName = email;

            // The default email account's address becomes the recipient. When it is missing or
            // blank, the message has no To list.
            var storeEmail = (await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId))?.Email;

            var storeUrl = GetStoreUrl(store);
            // The admin path is appended directly to the store URL.
            var adminUrl = $"{storeUrl}Admin/Order/Edit/{order.Id}";
            // The stored total is converted with the order's own currency rate and formatted in
            // the customer's currency and language, matching what the customer saw.
            var total = await _priceFormatter.FormatPriceAsync(
                _currencyService.ConvertCurrency(order.OrderTotal, order.CurrencyRate),
                true,
                order.CustomerCurrencyCode,
                false,
                order.CustomerLanguageId);

            var status = await _localizationService.GetLocalizedEnumAsync(order.OrderStatus);
            var details = $"Order #{order.CustomOrderNumber}, {total}, {status}, placed {FormatDate(order.CreatedOnUtc)}{Environment.NewLine}{adminUrl}";
            var bodyText = $"{message.Trim()}{Environment.NewLine}{Environment.NewLine}---{Environment.NewLine}{details}";
            // The message is HTML-encoded, CRLF is first folded to LF and then each LF becomes a
            // line break. The details part uses Environment.NewLine because it was built with it.
            var bodyHtml = $"<p>{WebUtility.HtmlEncode(message.Trim()).Replace("\r\n", "\n").Replace("\n", "<br />")}</p><hr /><p>{WebUtility.HtmlEncode(details).Replace(Environment.NewLine, "<br />")}</p>";

            // Tags are split on commas, trimmed, with empty entries dropped and duplicates removed
            // ignoring case. For example, "vip, Order,order" gives vip and Order. With no tags,
            // the field is sent as null.
            var tags = (settings.OrderQuestionTags ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .Select(tag => new GorgiasTag { Name = tag })
                .ToList();

            // The external id adds Unix seconds to the order id, so repeated questions for one
            // order get distinct ids. The subject is cut to the maximum length for both ticket and
            // message.
            var request = new GorgiasTicketRequest
            {
                Customer = new GorgiasTicketCustomer
                {
                    Email = email,
                    Name = customerName
                },
                Channel = "email",
                Via = "email",
                Status = "open",
                Priority = "normal",
                Subject = CommonHelper.EnsureMaximumLength(subject, GorgiasDefaults.MaxSubjectLength),
                ExternalId = $"nopcommerce-order-{order.Id}-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",
                Tags = tags.Any() ? tags : null,
                Meta = new Dictionary<string, object>
                {
                    ["source"] = "customer-question",
                    ["store_name"] = store?.Name ?? string.Empty,
                    ["order_id"] = order.Id,
                    ["order_number"] = order.CustomOrderNumber,
                    ["order_url"] = adminUrl,
                    ["nop_customer_id"] = customer.Id
                },
                Messages =
                [
                    new GorgiasTicketMessageRequest
                    {
                        // The single message is a public, customer-sent email whose sender and
                        // From are the customer, addressed to the store account.
                        Channel = "email",
                        Via = "email",
                        FromAgent = false,
                        Public = true,
                        Sender = new GorgiasTicketCustomer
                        {
                            Email = email,
                            Name = customerName
                        },
                        Source = new GorgiasMessageSource
                        {
                            Type = "email",
                            From = new GorgiasMessageAddress
                            {
                                Address = email,
                                Name = customerName
                            },
                            To = string.IsNullOrWhiteSpace(storeEmail)
                                ? null
                                : [new GorgiasMessageAddress { Address = storeEmail.Trim(), Name = store?.Name }]
                        },
                        Subject = CommonHelper.EnsureMaximumLength(subject, GorgiasDefaults.MaxSubjectLength),
                        BodyText = bodyText,
                        BodyHtml = bodyHtml
                    }
                ]
            };

            var connection = CreateConnection(settings, order.StoreId);
            var response = await _gorgiasHttpClient.CreateTicketAsync(connection, request);

            // A success without a positive ticket id also counts as a failure and gets its own
            // error text.
            if (!response.IsSuccess || !(response.Data?.Id > 0))
            {
                var error = response.IsSuccess ? "Gorgias did not return a ticket identifier." : response.Error;
                await _logService.LogAsync(
                    settings,
                    order.StoreId,
                    GorgiasLogType.Ticket,
                    GorgiasLogLevel.Error,
                    $"Gorgias order question ticket failed for order #{order.CustomOrderNumber}. {error}",
                    response.FormatDetails(),
                    customer.Id,
                    order.Id);

                return (null, error, false);
            }

            // The throttle marker is set only after success, so failed attempts do not block a
            // retry.
            await _staticCacheManager.SetAsync(throttleKey, response.Data.Id.ToString());
            await AddOrderNoteAsync(order.Id, $"Gorgias ticket #{response.Data.Id} has been submitted for this order question.", false);
            await _logService.LogAsync(
                settings,
                order.StoreId,
                GorgiasLogType.Ticket,
                GorgiasLogLevel.Success,
                $"Gorgias ticket #{response.Data.Id} has been submitted for order #{order.CustomOrderNumber}",
                response.FormatDetails(),
                customer.Id,
                order.Id);

            return (response.Data.Id, null, false);
        }

        /// <summary>
        /// Adds a private note to a Gorgias ticket.
        /// </summary>
        /// <param name="settings">Gorgias settings</param>
        /// <param name="storeId">Store identifier</param>
        /// <param name="ticketId">Ticket identifier</param>
        /// <param name="text">Note text</param>
        /// <returns>A task containing the error message, or null if the request succeeded</returns>
        public virtual async Task<string> CreateInternalNoteAsync(GorgiasSettings settings, int storeId, long ticketId, string text)
        {
            // Returns an error string instead of calling the API when credentials are incomplete.
            if (!HasApiCredentials(settings))
                return "Gorgias API credentials are not configured.";

            // A null return means success; any failure is logged as a warning and its error text
            // is returned to the caller.
            var response = await _gorgiasHttpClient.CreateInternalNoteAsync(CreateConnection(settings, storeId), ticketId, text);
            if (response.IsSuccess)
                return null;

            await _logService.LogAsync(
                settings,
                storeId,
                GorgiasLogType.Ticket,
                GorgiasLogLevel.Warning,
                $"Gorgias internal note failed for ticket #{ticketId}. {response.Error}",
                response.FormatDetails());

            return response.Error;
        }

        #endregion
    }
}
