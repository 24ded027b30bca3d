// Stand-in for nopCommerce (Nop.Services.Security): permission checks. The stand-in keeps no permission records:
// a permission is granted to customers in the active "Administrators" role.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;

namespace Nop.Services.Security;

/// <summary>System names of the standard permissions</summary>
public static partial class StandardPermission
{
    public static partial class Configuration
    {
        public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
    }

    public static partial class Customers
    {
        public const string CUSTOMERS_VIEW = "Customers.View";
        public const string CUSTOMERS_CREATE_EDIT_DELETE = "Customers.CreateEditDelete";
    }

    public static partial class Orders
    {
        public const string ORDERS_VIEW = "Orders.View";
    }
}

public partial interface IPermissionService
{
    /// <summary>Whether the current customer has the permission</summary>
    Task<bool> AuthorizeAsync(string permissionSystemName);
}

public partial class PermissionService : IPermissionService
{
    private readonly ICustomerService _customerService;
    private readonly IWorkContext _workContext;

    public PermissionService(ICustomerService customerService, IWorkContext workContext)
    {
        _customerService = customerService;
        _workContext = workContext;
    }

    public virtual async Task<bool> AuthorizeAsync(string permissionSystemName)
        => await AuthorizeAsync(permissionSystemName, await _workContext.GetCurrentCustomerAsync());

    public virtual async Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer)
    {
        if (string.IsNullOrEmpty(permissionSystemName) || customer is null || customer.Deleted)
            return false;

        return await _customerService.IsAdminAsync(customer);
    }
}
