/*
 * Builds the JSON payload for a Gorgias helpdesk sidebar from nopCommerce customer, order,
 * shipment and return data that match one email address. GetSidebarJsonAsync is the entry point.
 * It first checks a static cache entry keyed by store and email hash. On a miss or a forced
 * refresh it calls BuildAsync, serializes the result with the shared SerializerSettings, and
 * caches it only when records were found. BuildAsync resolves accounts and recent orders, fills
 * the customer section, then calls PrepareOrderAsync for each shown order, passing a shared
 * time-budget check and a payment-name cache. InvalidateAsync and InvalidateOrderAsync drop cached
 * entries in every store for the emails involved.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Tracking;
using Nop.Services.Stores;
using Newtonsoft.Json;
using Nop.Core.Domain.Tax;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

/// <summary>
/// All collaborators are injected and held in readonly fields; per-request data lives only in
/// locals of BuildAsync, which are passed down to PrepareOrderAsync.
/// </summary>
public class GorgiasSidebarService : IGorgiasSidebarService
{
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IGorgiasService _gorgiasService;
    private readonly IHtmlFormatter _htmlFormatter;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly INewsLetterSubscriptionService _newsLetterSubscriptionService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IProductService _productService;
    /// <summary>
    /// The three repositories are queried directly with LINQ so email matching and ordering run in
    /// the database rather than through the paged service APIs.
    /// </summary>
    private readonly IRepository<Address> _addressRepository;
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IReturnRequestService _returnRequestService;
    private readonly IRewardPointService _rewardPointService;
    private readonly IShipmentService _shipmentService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreService _storeService;
    /// <summary>
    /// Only Enabled is read, to decide whether a reward point balance is looked up.
    /// </summary>
    private readonly RewardPointsSettings _rewardPointsSettings;

    public GorgiasSidebarService(IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        IGorgiasService gorgiasService,
        IHtmlFormatter htmlFormatter,
        ILanguageService languageService,
        ILocalizationService localizationService,
        INewsLetterSubscriptionService newsLetterSubscriptionService,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IPaymentPluginManager paymentPluginManager,
        IPriceFormatter priceFormatter,
        IProductService productService,
        IRepository<Address> addressRepository,
        IRepository<Customer> customerRepository,
        IRepository<Order> orderRepository,
        IReturnRequestService returnRequestService,
        IRewardPointService rewardPointService,
        IShipmentService shipmentService,
        IStateProvinceService stateProvinceService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        RewardPointsSettings rewardPointsSettings)
    {
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _gorgiasService = gorgiasService;
        _htmlFormatter = htmlFormatter;
        _languageService = languageService;
        _localizationService = localizationService;
        _newsLetterSubscriptionService = newsLetterSubscriptionService;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _priceFormatter = priceFormatter;
        _productService = productService;
        _addressRepository = addressRepository;
        _customerRepository = customerRepository;
        _orderRepository = orderRepository;
        _returnRequestService = returnRequestService;
        _rewardPointService = rewardPointService;
        _shipmentService = shipmentService;
        _stateProvinceService = stateProvinceService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _rewardPointsSettings = rewardPointsSettings;
    }

    /// <summary>
    /// Null values are omitted, so optional sections such as addresses or VAT status disappear from
    /// the JSON instead of appearing as null. Invariant culture keeps decimals written with a dot
    /// whatever the server culture is.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture
    };

    /// <summary>
    /// Holds the serialized JSON together with its build time. The cache manager's own lifetime is
    /// in whole minutes, so GetSidebarJsonAsync checks GeneratedOnUtc against the exact seconds
    /// setting.
    /// </summary>
    public class SidebarCacheEntry
    {
		public string Json { get; set; }
        public DateTime GeneratedOnUtc { get; set; }
    }

	protected static string GetStoreUrl(Store store)
	{
		var storeUrl = store?.Url?.Trim() ?? string.Empty;
		return string.IsNullOrEmpty(storeUrl) || storeUrl.EndsWith('/')
			? storeUrl
			: storeUrl + "/";
	}

	/// <summary>
	/// Keys the cache by the first 32 characters of the hash of the normalized address, not the raw
	/// email. Lookup and invalidation both pass through here, so any two spellings that normalize
	/// to the same address share one key.
	/// </summary>
	protected static string GetEmailHash(string email)
		=> GorgiasHttpClient.GetHash(NormalizeEmail(email)).Substring(0, 32);
    public static string NormalizeEmail(string email)
    {
        var normalized = (email ?? string.Empty).Replace(" (Primary)", string.Empty).Trim().Trim('"', '\'', '<', '>').Trim();
        // Seven is the length of the "mailto:" prefix being cut off.
        if (normalized.StartsWith("mailto:", StringComparison.InvariantCultureIgnoreCase))
            normalized = normalized[7..];
        // Mail providers may convert an unescaped plus sign into a space in a webhook query string.
        if (normalized.Contains(' ') && !normalized.Contains('+'))
            normalized = normalized.Replace(' ', '+');
        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// Returns an empty string for null. Otherwise it shows the value in the store's default time
    /// zone as "yyyy-MM-dd HH:mm".
    /// </summary>
    protected string FormatDate(DateTime? utcDate)
    {
        if (!utcDate.HasValue)
            return string.Empty;

        // SpecifyKind forces the value to be read as UTC. ConvertTimeFromUtc rejects values whose
        // Kind is Local, and Unspecified values are treated as UTC either way.
        var localDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDate.Value, DateTimeKind.Utc), _dateTimeHelper.DefaultStoreTimeZone);
        return localDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null for a null address, so the serializer leaves the section out. Lookups run only
    /// for positive ids, because a null nullable id compares false with 0. Formatted keeps only
    /// non-blank parts. For example, name "A B", Address1 "1 Main St", zip "1000", city "Town", no
    /// company or state, and country "X" give "A B, 1 Main St, 1000 Town, X".
    /// </summary>
    protected virtual async Task<SidebarAddress> PrepareAddressAsync(Address address)
    {
        if (address is null)
            return null;

        var country = address.CountryId > 0 ? await _countryService.GetCountryByIdAsync(address.CountryId.Value) : null;
        var state = address.StateProvinceId > 0 ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value) : null;
        // Two null names concatenate to a single space, which Trim reduces to an empty string.
        var name = (address.FirstName + " " + address.LastName).Trim();
        return new SidebarAddress
        {
            Name = name,
            Company = address.Company ?? string.Empty,
            Address1 = address.Address1 ?? string.Empty,
            Address2 = address.Address2 ?? string.Empty,
            City = address.City ?? string.Empty,
            ZipPostalCode = address.ZipPostalCode ?? string.Empty,
            StateProvince = state?.Name ?? string.Empty,
            Country = country?.Name ?? string.Empty,
            Phone = address.PhoneNumber ?? string.Empty,
            Formatted = string.Join(", ", new[] { name, address.Company, address.Address1, address.Address2, (address.ZipPostalCode + " " + address.City).Trim(), state?.Name, country?.Name }.Where(part => !string.IsNullOrWhiteSpace(part)))
        };
    }

    /// <summary>
    /// Matches orders whose billing address email equals the given string exactly, or whose
    /// customer is one of the matched accounts. Because of the inner join, an order whose billing
    /// address row is missing is not returned. A storeId of zero or less searches every store.
    /// Newest orders come first, with Id breaking ties between equal timestamps.
    /// </summary>
    protected virtual async Task<IList<Order>> GetOrdersAsync(string email, int[] customerIds, int storeId)
    {
        var table = from order in _orderRepository.Table
                    join address in _addressRepository.Table on order.BillingAddressId equals address.Id
                    where !order.Deleted &&
                        (address.Email == email || customerIds.Contains(order.CustomerId)) &&
                        (storeId <= 0 || order.StoreId == storeId)
                    orderby order.CreatedOnUtc descending, order.Id descending
                    select order;

        // The cap also limits the order list that GetStatisticsAsync later summarizes.
        return await table.Take(GorgiasDefaults.SidebarMaxStatisticsOrders).ToListAsync();
    }

    /// <summary>
    /// Turns HTML attribute text into one line. For example, "Color: Red&lt;br /&gt;Size: L"
    /// becomes "Color: Red; Size: L", and stray leading or trailing semicolons are removed.
    /// </summary>
    protected virtual string GetAttributesText(string attributeDescription)
    {
        if (string.IsNullOrWhiteSpace(attributeDescription))
            return string.Empty;

        var value = attributeDescription.Replace("<br />", "; ").Replace("<br/>", "; ").Replace("<br>", "; ");
        return WebUtility.HtmlDecode(_htmlFormatter.StripTags(value)).Trim().Trim(';').Trim();
    }
    /// <summary>
    /// Returns either a not-found response or a full one. Optional parts that would run past
    /// GorgiasDefaults.SidebarTimeBudget are skipped, and Truncated is set.
    /// </summary>
    public virtual async Task<SidebarResponse> BuildAsync(Store store, GorgiasSettings settings, string email)
    {
        var overallWatch = Stopwatch.StartNew();
        // The stopwatch starts once for the whole build. The closure is passed into every
        // PrepareOrderAsync call, so the budget covers all orders together, not each one
        // separately.
        bool OverBudget() => overallWatch.Elapsed > GorgiasDefaults.SidebarTimeBudget;

        // The store section is filled before any lookup, so even the not-found reply identifies
        // which store was searched.
        var response = new SidebarResponse
        {
            GeneratedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            PluginVersion = 1m.ToString("0.0.0.0", CultureInfo.InvariantCulture),
            Store = new SidebarStore { Id = store.Id, Name = store.Name ?? string.Empty, Url = GetStoreUrl(store) }
        };

        var storeUrl = GetStoreUrl(store);
        // Zero tells GetOrdersAsync and the return request search not to filter by store.
        var orderStoreId = settings.SidebarSearchAllStores ? 0 : store.Id;

        // Non-deleted accounts with exactly this email, lowest Id first, capped at
        // SidebarMaxCustomers.
        var accountsWithMatchingEmail = await _customerRepository.Table
            .Where(account => !account.Deleted && account.Email == email)
            .OrderBy(account => account.Id)
            .Take(GorgiasDefaults.SidebarMaxCustomers)
            .ToListAsync();

        var registeredAccounts = new List<Customer>();
        foreach (var accountCandidate in accountsWithMatchingEmail)
            if (await _customerService.IsRegisteredAsync(accountCandidate, true))
                registeredAccounts.Add(accountCandidate);

        // The first registered account, which is the lowest Id because of the query order, takes
        // precedence. If none is registered, the most recently created matching account is used.
        var account = registeredAccounts.FirstOrDefault() ?? accountsWithMatchingEmail.OrderByDescending(candidate => candidate.CreatedOnUtc).FirstOrDefault();
        if (registeredAccounts.Count > 1)
            response.Notice = $"{registeredAccounts.Count} Nop.com accounts use this email address. The account with the highest ID is shown.";

        // Ids of every matched account, guests included, are passed so orders placed under those
        // customer records count even when their billing email differs.
        var orders = await GetOrdersAsync(email, accountsWithMatchingEmail.Select(customerAccount => customerAccount.Id).ToArray(), orderStoreId);
        // The not-found response is returned early. GetSidebarJsonAsync does not cache it because
        // Found stays false.
        if (account is null && !orders.Any())
        {
            response.Found = false;
            response.Status = "No records";
            response.Message = $"No customer or order matching the current customer email address was found in {store.Name}.";
            return response;
        }

        // With no matching account, the customer record of the newest order is used. That lookup
        // can still yield null.
        account ??= await _customerService.GetCustomerByIdAsync(orders.First().CustomerId);
        // A resolved account counts as a guest when it is not registered, so a guest customer
        // record still reports IsGuest true.
        var guestCheckout = account is null || !await _customerService.IsRegisteredAsync(account, true);
        // The newest order's billing address supplies names, company and phone when the account
        // lacks them.
        var orderLatestAddress = orders.Any() ? await _addressService.GetAddressByIdAsync(orders.First().BillingAddressId) : null;
        var statistics = await _gorgiasService.GetStatisticsAsync(orders);

        // For guests, name fields prefer the latest billing address and fall back to the account.
        // For registered accounts the account is read directly, which is non-null because
        // guestCheckout is false. The same non-null reasoning covers RegisteredOn and AdminUrl.
        var customer = new SidebarCustomer
        {
            Id = account?.Id ?? 0,
            IsGuest = guestCheckout,
            Active = account?.Active ?? false,
            Email = email,
            FirstName = (guestCheckout ? orderLatestAddress?.FirstName : account.FirstName) ?? account?.FirstName ?? string.Empty,
            LastName = (guestCheckout ? orderLatestAddress?.LastName : account.LastName) ?? account?.LastName ?? string.Empty,
            Company = !string.IsNullOrWhiteSpace(account?.Company) ? account.Company : orderLatestAddress?.Company ?? string.Empty,
            Phone = !string.IsNullOrWhiteSpace(account?.Phone) ? account.Phone : orderLatestAddress?.PhoneNumber ?? string.Empty,
            RegisteredOn = !guestCheckout ? FormatDate(account.CreatedOnUtc) : string.Empty,
            LastActivity = account is not null ? FormatDate(account.LastActivityDateUtc) : string.Empty,
            IsTaxExempt = account?.IsTaxExempt ?? false,
            VatNumber = account?.VatNumber ?? string.Empty,
            OrdersCount = statistics.OrdersCount,
            TotalSpent = statistics.TotalSpent,
            TotalSpentValue = statistics.TotalSpentValue,
            Currency = statistics.CurrencyCode,
            AverageOrder = statistics.AverageOrder,
            FirstOrderDate = FormatDate(statistics.FirstOrder?.CreatedOnUtc),
            LastOrderDate = FormatDate(statistics.LastOrder?.CreatedOnUtc),
            LastOrderNumber = statistics.LastOrder?.CustomOrderNumber ?? string.Empty,
            AdminUrl = guestCheckout ? string.Empty : $"{storeUrl}Admin/Customer/Edit/{account.Id}"
        };

        // Registered accounts use the service's full-name logic. Guests get the first and last
        // name chosen above, joined and trimmed.
        customer.FullName = !guestCheckout ? (await _customerService.GetCustomerFullNameAsync(account))?.Trim() ?? string.Empty : $"{customer.FirstName} {customer.LastName}".Trim();
        if (account is not null)
        {
            var roles = await _customerService.GetCustomerRolesAsync(account, false);
            customer.Roles = string.Join(", ", roles.Select(role => role.Name));
            if (account.LanguageId.HasValue)
            {
                customer.Language = (await _languageService.GetLanguageByIdAsync(account.LanguageId.Value))?.Name ?? string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(account.VatNumber))
            {
                customer.VatNumberStatus = await _localizationService.GetLocalizedEnumAsync(account.VatNumberStatus);
            }

            // Reward points apply to registered accounts only.
            if (!guestCheckout && _rewardPointsSettings.Enabled)
            {
                // The balance is for the current store even when order search spans all stores.
                customer.RewardPoints = await _rewardPointService.GetRewardPointsBalanceAsync(account.Id, store.Id);
            }
        }

        var newsletterSubscriptions = await _newsLetterSubscriptionService.GetNewsLetterSubscriptionsByEmailAsync(email, store.Id);
        // Any active subscription for this email in this store counts as subscribed.
        customer.Newsletter = newsletterSubscriptions.Any(subscription => subscription.Active) ? "Subscribed" : "Not subscribed";

        if (settings.SidebarIncludeAddresses)
        {
            // Guests have no saved addresses, so both come from the newest order. Registered
            // accounts show their default billing and shipping addresses instead.
            if (guestCheckout)
            {
                customer.BillingAddress = await PrepareAddressAsync(orderLatestAddress);

                var latestOrder = orders.FirstOrDefault();
                var latestShippingAddressId = latestOrder?.ShippingAddressId;
                if (latestShippingAddressId.HasValue)
                {
                    customer.ShippingAddress = await PrepareAddressAsync(await _addressService.GetAddressByIdAsync(latestShippingAddressId.Value));
                }
            }
            else
            {
                customer.BillingAddress = await PrepareAddressAsync(await _customerService.GetCustomerBillingAddressAsync(account));
                customer.ShippingAddress = await PrepareAddressAsync(await _customerService.GetCustomerShippingAddressAsync(account));
            }
        }
        response.Customer = customer;

        // Shared across all orders in this build, so each payment plugin is resolved at most once.
        // Lookups ignore case differences in system names.
        var paymentMethodNames = new Dictionary<string, string?>(StringComparer.InvariantCultureIgnoreCase);
        // The setting is kept within range. For example, 0 becomes 1, and anything above
        // SidebarMaxOrdersCount becomes that maximum.
        var orderTake = Math.Clamp(settings.SidebarOrdersCount, 1, GorgiasDefaults.SidebarMaxOrdersCount);
        foreach (var order in orders.Take(orderTake))
        {
            response.Orders.Add(await PrepareOrderAsync(order, settings, storeUrl, OverBudget, paymentMethodNames));
        }

        // Return requests
        if (settings.SidebarIncludeReturnRequests && !guestCheckout)
        {
            // When the budget is already spent, the whole return request section is skipped rather
            // than filled partly.
            if (OverBudget())
            {
                response.Truncated = true;
            }
            else
            {
                // The search is by account id, so it only runs for registered accounts. It is
                // limited to SidebarReturnRequestsCount results and filtered by the same store
                // scope as orders.
                var returnRequests = await _returnRequestService.SearchReturnRequestsAsync(storeId: orderStoreId, customerId: account.Id, pageSize: GorgiasDefaults.SidebarReturnRequestsCount);
                foreach (var returnRequest in returnRequests)
                {
                    // If the order item no longer exists, the order number and product name are
                    // left empty.
                    var item = await _orderService.GetOrderItemByIdAsync(returnRequest.OrderItemId);
                    var relatedOrder = item is not null ? await _orderService.GetOrderByIdAsync(item.OrderId) : null;
                    var relatedProduct = item is not null ? await _productService.GetProductByIdAsync(item.ProductId) : null;
                    response.ReturnRequests.Add(new SidebarReturnRequest
                    {
                        Id = returnRequest.Id,
                        Number = !string.IsNullOrWhiteSpace(returnRequest.CustomNumber) ? returnRequest.CustomNumber : returnRequest.Id.ToString(),
                        OrderNumber = relatedOrder?.CustomOrderNumber ?? string.Empty,
                        Product = relatedProduct is not null ? await _localizationService.GetLocalizedAsync(relatedProduct, product => product.Name, null, true, true) : string.Empty,
                        Quantity = returnRequest.Quantity,
                        Status = await _localizationService.GetLocalizedEnumAsync(returnRequest.ReturnRequestStatus),
                        Date = FormatDate(returnRequest.CreatedOnUtc),
                        AdminUrl = $"{storeUrl}Admin/ReturnRequest/Edit/{returnRequest.Id}"
                    });
                }
            }
        }

        // The flag depends on the elapsed time at this point, since PrepareOrderAsync may have
        // skipped notes or tracking URLs once the budget ran out.
        if (OverBudget() && (settings.SidebarIncludeCustomerNotes || settings.SidebarIncludeShipments))
            response.Truncated = true;

        response.Found = true;
        response.Status = "Records found";
        return response;
    }

    /// <summary>
    /// Maps one order for the sidebar. Money is shown in the customer's currency, and refund
    /// abilities are checked. Items, shipments, shipping address and notes are added according to
    /// the settings. Budget-sensitive lookups consult overBudget each time they are reached.
    /// </summary>
    protected virtual async Task<SidebarOrder> PrepareOrderAsync(Order order, GorgiasSettings settings, string storeUrl, Func<bool> overBudget, IDictionary<string, string> paymentMethodNames)
    {
        // Order amounts are stored in the primary currency. They are converted with the rate saved
        // on the order, then formatted in the customer's currency code and language.
        async Task<string> FormatMoneyAsync(decimal primaryAmount)
            => await _priceFormatter.FormatPriceAsync(_currencyService.ConvertCurrency(primaryAmount, order.CurrencyRate), true, order.CustomerCurrencyCode, false, order.CustomerLanguageId);

        // The numeric twin of FormatMoneyAsync. It rounds with the decimal.Round default, so 10 at
        // rate 1.2345 gives 12.345 and then 12.34.
        decimal ConvertAmount(decimal primaryAmount)
            => decimal.Round(_currencyService.ConvertCurrency(primaryAmount, order.CurrencyRate), 2);

        // Subtotal, shipping, discount and item prices follow the tax display the customer saw.
        // Tax and the order total are the same either way.
        var taxInclusive = order.CustomerTaxDisplayType == TaxDisplayType.IncludingTax;
        // For example, a total of 100 with 30 refunded leaves 70. Over-refunded orders give 0
        // rather than a negative amount.
        var remainingRefundable = Math.Max(0, order.OrderTotal - order.RefundedAmount);
        var item = new SidebarOrder
        {
            Id = order.Id,
            Number = order.CustomOrderNumber ?? order.Id.ToString(),
            Date = FormatDate(order.CreatedOnUtc),
            Status = await _localizationService.GetLocalizedEnumAsync(order.OrderStatus),
            PaymentStatus = await _localizationService.GetLocalizedEnumAsync(order.PaymentStatus),
            ShippingStatus = await _localizationService.GetLocalizedEnumAsync(order.ShippingStatus),
            Currency = order.CustomerCurrencyCode ?? string.Empty,
            Total = await FormatMoneyAsync(order.OrderTotal),
            TotalValue = ConvertAmount(order.OrderTotal),
            Subtotal = await FormatMoneyAsync(taxInclusive ? order.OrderSubtotalInclTax : order.OrderSubtotalExclTax),
            Shipping = await FormatMoneyAsync(taxInclusive ? order.OrderShippingInclTax : order.OrderShippingExclTax),
            Tax = await FormatMoneyAsync(order.OrderTax),
            Discount = await FormatMoneyAsync(order.OrderDiscount + (taxInclusive ? order.OrderSubTotalDiscountInclTax : order.OrderSubTotalDiscountExclTax)),
            Refunded = await FormatMoneyAsync(order.RefundedAmount),
            RefundedValue = ConvertAmount(order.RefundedAmount),
            RemainingRefundable = await FormatMoneyAsync(remainingRefundable),
            RemainingRefundableValue = ConvertAmount(remainingRefundable),
            PaidOn = FormatDate(order.PaidDateUtc),
            ShippingMethod = order.ShippingMethod ?? string.Empty,
            AdminUrl = $"{storeUrl}Admin/Order/Edit/{order.Id}",
            CustomerUrl = $"{storeUrl}orderdetails/{order.Id}"
        };

        var paymentMethodSystemName = order.PaymentMethodSystemName ?? string.Empty;
        // A missing system name is stored under the empty key and shown as empty. Any failure
        // falls back to the system name, and that fallback is cached too, so a failing plugin is
        // not retried for later orders.
        if (!paymentMethodNames.TryGetValue(paymentMethodSystemName, out var paymentMethod))
        {
            paymentMethod = paymentMethodSystemName;
            try
            {
                var loadedPaymentMethod = string.IsNullOrEmpty(paymentMethodSystemName) ? null : await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName);
                if (loadedPaymentMethod is not null)
                    paymentMethod = await _localizationService.GetLocalizedFriendlyNameAsync(loadedPaymentMethod, order.CustomerLanguageId) ?? paymentMethodSystemName;
            }
            catch
            {
                // Missing or obsolete payment methods are displayed by their stored system name.
            }

            paymentMethodNames[paymentMethodSystemName] = paymentMethod;
        }

        item.PaymentMethod = paymentMethod;

        // If one check throws, the remaining flags keep whatever values they had before the
        // exception.
        try
        {
            item.CanCancel = _orderProcessingService.CanCancelOrder(order);
            item.CanRefund = await _orderProcessingService.CanRefundAsync(order) || (settings.AllowOfflineRefund && _orderProcessingService.CanRefundOffline(order));
            // Partial refund is considered only while something is left to refund. Online ability
            // is checked first, then offline when settings allow it.
            item.CanPartiallyRefund = remainingRefundable > 0 && (await _orderProcessingService.CanPartiallyRefundAsync(order, remainingRefundable) || (settings.AllowOfflineRefund && _orderProcessingService.CanPartiallyRefundOffline(order, remainingRefundable)));
        }
        catch
        {
            // Some actions depend on third-party plugins and can throw for unsupported orders; keep the sidebar usable.
        }

        // Products are loaded in one batch by distinct id. Items whose product is gone are shown
        // as "Product #id" with no SKU.
        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        var productIds = orderItems.Select(orderItem => orderItem.ProductId).Distinct().ToArray();
        var products = (await _productService.GetProductsByIdsAsync(productIds)).ToDictionary(product => product.Id);
        var itemSummaries = new List<string>();
        foreach (var orderItem in orderItems)
        {
            products.TryGetValue(orderItem.ProductId, out var product);
            var productName = product is not null ? await _localizationService.GetLocalizedAsync(product, localized => localized.Name, order.CustomerLanguageId) : $"Product #{orderItem.ProductId}";
            var sku = product is not null ? await _productService.FormatSkuAsync(product, orderItem.AttributesXml) : string.Empty;
            // ItemsCount sums quantities, so two lines of 3 and 1 give 4.
            item.ItemsCount += orderItem.Quantity;
            // Each line reads like "2 x Mug (SKU1)". The parenthesized part is dropped when the
            // SKU is blank.
            itemSummaries.Add($"{orderItem.Quantity} x {productName}{(string.IsNullOrWhiteSpace(sku) ? string.Empty : $" ({sku})")}");
            // The summary is always built. Full item rows are added only when SidebarIncludeItems
            // is set.
            if (settings.SidebarIncludeItems)
            {
                item.Items.Add(new SidebarOrderItem
                {
                    ProductId = orderItem.ProductId,
                    Name = productName ?? string.Empty,
                    Sku = sku ?? string.Empty,
                    Attributes = GetAttributesText(orderItem.AttributeDescription),
                    Quantity = orderItem.Quantity,
                    UnitPrice = await FormatMoneyAsync(taxInclusive ? orderItem.UnitPriceInclTax : orderItem.UnitPriceExclTax),
                    Total = await FormatMoneyAsync(taxInclusive ? orderItem.PriceInclTax : orderItem.PriceExclTax),
                    AdminUrl = $"{storeUrl}Admin/Product/ProductDetails/{orderItem.ProductId}"
                });
            }
        }

        item.ItemsSummary = string.Join("; ", itemSummaries);

        if (settings.SidebarIncludeShipments)
        {
            var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
            foreach (var shipment in shipments)
            {
                // Precedence is delivered, then shipped, then ready for pickup, then not yet
                // shipped. The pickup label is a fixed English string, not a localized enum.
                string status;
                if (shipment.DeliveryDateUtc.HasValue)
                    status = await _localizationService.GetLocalizedEnumAsync(ShippingStatus.Delivered);
                else if (shipment.ShippedDateUtc.HasValue)
                    status = await _localizationService.GetLocalizedEnumAsync(ShippingStatus.Shipped);
                else
                    status = shipment.ReadyForPickupDateUtc.HasValue ? "Ready for pickup" : await _localizationService.GetLocalizedEnumAsync(ShippingStatus.NotYetShipped);

                string trackingUrl = null;
                // A tracker lookup is attempted only when a tracking number exists and budget
                // remains. Errors leave the URL empty.
                if (!string.IsNullOrWhiteSpace(shipment.TrackingNumber) && !overBudget())
                {
                    try
                    {
                        var tracker = await _shipmentService.GetShipmentTrackerAsync(shipment);
                        trackingUrl = tracker is not null ? await tracker.GetUrlAsync(shipment.TrackingNumber, shipment) : null;
                    }
                    catch
                    {
                        // Tracking URLs are helpful but optional, so they must not break the sidebar.
                    }
                }

                item.Shipments.Add(new SidebarShipment
                {
                    Id = shipment.Id,
                    TrackingNumber = shipment.TrackingNumber ?? string.Empty,
                    TrackingUrl = trackingUrl ?? string.Empty,
                    Status = status,
                    ShippedOn = FormatDate(shipment.ShippedDateUtc),
                    DeliveredOn = FormatDate(shipment.DeliveryDateUtc),
                    ReadyForPickupOn = FormatDate(shipment.ReadyForPickupDateUtc)
                });
            }
        }

        // Shipping address
        if (settings.SidebarIncludeAddresses && order.ShippingAddressId.HasValue)
        {
            // This is the address saved on this order, separate from the customer-level shipping
            // address set in BuildAsync.
            item.ShippingAddress = await PrepareAddressAsync(await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value));
        }

        // Notes are skipped once the budget is spent. The true argument limits them to notes
        // flagged for display to the customer.
        if (settings.SidebarIncludeCustomerNotes && !overBudget())
        {
            var notes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id, true);
            // Only the ten newest notes are kept.
            foreach (var note in notes.OrderByDescending(note => note.CreatedOnUtc).Take(10))
            {
                // The formatted note text has its tags stripped and entities decoded, giving plain
                // text.
                item.Notes.Add(new SidebarOrderNote { Date = FormatDate(note.CreatedOnUtc), Note = WebUtility.HtmlDecode(_htmlFormatter.StripTags(_orderService.FormatOrderNoteText(note) ?? string.Empty)).Trim() });
            }
        }

        return item;
    }

    /// <summary>
    /// Returns the JSON, whether it came from cache, and the built response. The response is null
    /// on a cache hit, so callers needing response fields must handle that.
    /// </summary>
    public virtual async Task<(string Json, bool Cached, SidebarResponse Response)> GetSidebarJsonAsync(Store store, GorgiasSettings settings, string email, bool refresh)
    {
        // The setting is kept within 0 to 3600 seconds. A value of 0 disables both reading and
        // writing the cache.
        var cacheSeconds = Math.Clamp(settings.SidebarCacheSeconds, 0, 3600);
        var cacheKey = _staticCacheManager.PrepareKey(GorgiasCacheKeys.SidebarCacheKey, store.Id, GetEmailHash(email));
        // The cache manager counts time in minutes. For example, 90 seconds rounds up to 2, and 0
        // still gets 1, so an entry can outlive the seconds window.
        cacheKey.CacheTime = Math.Max(1, (int)Math.Ceiling(cacheSeconds / 60d));

        // Refresh skips the read but still writes a fresh entry below.
        if (cacheSeconds > 0 && !refresh)
        {
            var cached = await _staticCacheManager.GetAsync<SidebarCacheEntry>(cacheKey);
            // An entry older than cacheSeconds is ignored even if the cache manager still holds
            // it.
            if (!string.IsNullOrEmpty(cached?.Json) && cached.GeneratedOnUtc.AddSeconds(cacheSeconds) > DateTime.UtcNow)
                return (cached.Json, true, null);
        }

        var response = await BuildAsync(store, settings, email);
        var json = Serialize(response);
        // Only found responses are cached, so a customer or order created after a miss appears on
        // the next request.
        if (cacheSeconds > 0 && response.Found)
            await _staticCacheManager.SetAsync(cacheKey, new SidebarCacheEntry { Json = json, GeneratedOnUtc = DateTime.UtcNow });

        return (json, false, response);
    }

    public virtual async Task InvalidateAsync(params string[] emails)
    {
        // A null array is treated as empty. Emails are normalized, blanks are dropped, and
        // duplicates are removed before hashing, so each distinct address is hashed once.
        var hashes = (emails ?? Array.Empty<string>()).Select(NormalizeEmail).Where(email => !string.IsNullOrEmpty(email)).Distinct().Select(GetEmailHash).ToList();
        if (!hashes.Any()) return;

        // Keys include the store id, so each hash is removed for every store.
        foreach (var store in await _storeService.GetAllStoresAsync())
            foreach (var emailHash in hashes)
                await _staticCacheManager.RemoveAsync(GorgiasCacheKeys.SidebarCacheKey, store.Id, emailHash);
    }

    /// <summary>
    /// Cached and freshly built payloads go through the same settings, so both use the same format.
    /// </summary>
    public static string Serialize(object response) => JsonConvert.SerializeObject(response, SerializerSettings);
    /// <summary>
    /// The entry is cleared for both the billing address email and the account email, since a
    /// sidebar may have been cached under either one. A missing address or customer yields null,
    /// which InvalidateAsync drops.
    /// </summary>
    public virtual async Task InvalidateOrderAsync(Order order)
    {
        if (order is null) return;
        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
        await InvalidateAsync(billingAddress?.Email, customer?.Email);
    }
}
