// Stand-in for nopCommerce (Nop.Web.Framework): the current store and customer of a request.
// Store: the store whose Url host is the request's host, else the first store. Store scope for settings: 0 with
// fewer than 2 stores, else the current customer's generic attribute AdminAreaStoreScopeConfiguration.
// Customer: under /Admin the first customer in the Administrators role, elsewhere the first registered customer
// who is not an administrator (the stand-in has no sign-in).
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Stores;

namespace Nop.Web.Framework;

/// <summary>Names of the MVC areas</summary>
public static partial class AreaNames
{
    public const string ADMIN = "Admin";
}

public partial class WebStoreContext : IStoreContext
{
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;

    private Store _cachedStore;

    public WebStoreContext(IGenericAttributeService genericAttributeService,
        IHttpContextAccessor httpContextAccessor,
        IStoreService storeService,
        IWorkContext workContext)
    {
        _genericAttributeService = genericAttributeService;
        _httpContextAccessor = httpContextAccessor;
        _storeService = storeService;
        _workContext = workContext;
    }

    protected static string GetHost(string url)
        => Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out var uri) ? uri.Host : null;

    public virtual async Task<Store> GetCurrentStoreAsync()
    {
        if (_cachedStore is not null)
            return _cachedStore;

        var stores = await _storeService.GetAllStoresAsync();
        var host = _httpContextAccessor.HttpContext?.Request.Host.Host;
        _cachedStore = stores.FirstOrDefault(store => !string.IsNullOrEmpty(host) && string.Equals(GetHost(store.Url), host, StringComparison.InvariantCultureIgnoreCase))
            ?? stores.FirstOrDefault();

        return _cachedStore;
    }

    public virtual async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        var stores = await _storeService.GetAllStoresAsync();
        if (stores.Count < 2)
            return 0;

        var customer = await _workContext.GetCurrentCustomerAsync();
        var storeId = await _genericAttributeService.GetAttributeAsync<int>(customer, NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute);

        return stores.Any(store => store.Id == storeId) ? storeId : 0;
    }
}

public partial class WebWorkContext : IWorkContext
{
    private readonly ICustomerService _customerService;
    private readonly IHttpContextAccessor _httpContextAccessor;

    private Customer _cachedCustomer;

    public WebWorkContext(ICustomerService customerService, IHttpContextAccessor httpContextAccessor)
    {
        _customerService = customerService;
        _httpContextAccessor = httpContextAccessor;
    }

    public virtual async Task<Customer> GetCurrentCustomerAsync()
    {
        if (_cachedCustomer is not null)
            return _cachedCustomer;

        var isAdminArea = _httpContextAccessor.HttpContext?.Request.Path.StartsWithSegments("/Admin", StringComparison.InvariantCultureIgnoreCase) == true;
        var customers = (await _customerService.GetAllCustomersAsync()).OrderBy(customer => customer.Id);

        foreach (var customer in customers)
        {
            var isAdmin = await _customerService.IsAdminAsync(customer);
            if (isAdminArea ? isAdmin : !isAdmin && await _customerService.IsRegisteredAsync(customer))
                return _cachedCustomer = customer;
        }

        //no matching customer (yet): an unsaved guest, not remembered
        return new Customer { Active = true, CreatedOnUtc = DateTime.UtcNow };
    }
}
