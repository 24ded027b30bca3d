// Stand-in for nopCommerce (Nop.Core): the current store and customer of a request (implemented in Nop.Services).
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;

namespace Nop.Core;

public partial interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();

    /// <summary>Store chosen in the admin area for store-scoped settings; 0 for all stores</summary>
    Task<int> GetActiveStoreScopeConfigurationAsync();
}

public partial interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
}
