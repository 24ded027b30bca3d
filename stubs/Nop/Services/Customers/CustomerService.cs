// Stand-in for nopCommerce (Nop.Services.Customers): customers, their roles and their billing and shipping addresses, in memory.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public partial interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);
    Task<IList<Customer>> GetCustomersByIdsAsync(int[] customerIds);
    /// <summary>Customers not deleted, newest first</summary>
    Task<IPagedList<Customer>> GetAllCustomersAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int[] customerRoleIds = null, string email = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false);
    Task<string> GetCustomerFullNameAsync(Customer customer);
    /// <summary>Whether the customer has the "Registered" role (an active one when <paramref name="onlyActiveCustomerRoles"/>)</summary>
    Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true);
    Task<bool> IsAdminAsync(Customer customer, bool onlyActiveCustomerRoles = true);
    /// <summary>Roles of the customer; inactive ones only when <paramref name="showHidden"/></summary>
    Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false);
    Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
    Task<Address> GetCustomerBillingAddressAsync(Customer customer);
    Task<Address> GetCustomerShippingAddressAsync(Customer customer);
    Task InsertCustomerAsync(Customer customer);
    Task UpdateCustomerAsync(Customer customer);
    /// <summary>Marks the customer deleted and updates it (so EntityUpdatedEvent is published)</summary>
    Task DeleteCustomerAsync(Customer customer);
    Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);
}

public partial class CustomerService : ICustomerService
{
    private readonly IRepository<Address> _addressRepository;
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
    private readonly IRepository<CustomerRole> _customerRoleRepository;

    public CustomerService(IRepository<Address> addressRepository,
        IRepository<Customer> customerRepository,
        IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository,
        IRepository<CustomerRole> customerRoleRepository)
    {
        _addressRepository = addressRepository;
        _customerRepository = customerRepository;
        _customerRoleMappingRepository = customerRoleMappingRepository;
        _customerRoleRepository = customerRoleRepository;
    }

    #region Customers

    public virtual Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

    public virtual Task<IList<Customer>> GetCustomersByIdsAsync(int[] customerIds) => _customerRepository.GetByIdsAsync(customerIds ?? []);

    public virtual async Task<IPagedList<Customer>> GetAllCustomersAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int[] customerRoleIds = null, string email = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false)
    {
        var query = _customerRepository.Table.Where(customer => !customer.Deleted);
        if (createdFromUtc.HasValue)
            query = query.Where(customer => createdFromUtc.Value <= customer.CreatedOnUtc);
        if (createdToUtc.HasValue)
            query = query.Where(customer => createdToUtc.Value >= customer.CreatedOnUtc);
        if (!string.IsNullOrWhiteSpace(email))
            query = query.Where(customer => customer.Email != null && customer.Email.Contains(email.Trim(), StringComparison.InvariantCultureIgnoreCase));
        if (customerRoleIds?.Length > 0)
        {
            var customerIds = _customerRoleMappingRepository.Table.Where(mapping => customerRoleIds.Contains(mapping.CustomerRoleId))
                .Select(mapping => mapping.CustomerId).ToHashSet();
            query = query.Where(customer => customerIds.Contains(customer.Id));
        }

        return await query.OrderByDescending(customer => customer.CreatedOnUtc).ThenByDescending(customer => customer.Id)
            .ToPagedListAsync(pageIndex, pageSize, getOnlyTotalCount);
    }

    public virtual Task<string> GetCustomerFullNameAsync(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        return Task.FromResult($"{customer.FirstName} {customer.LastName}".Trim());
    }

    public virtual async Task InsertCustomerAsync(Customer customer) => await _customerRepository.InsertAsync(customer);

    public virtual async Task UpdateCustomerAsync(Customer customer) => await _customerRepository.UpdateAsync(customer);

    public virtual async Task DeleteCustomerAsync(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        if (customer.IsSystemAccount)
            throw new NopException($"System customer account ({customer.Email}) could not be deleted");

        // Unlike nopCommerce, this stub does not add the "-DELETED" suffix to the email and
        // username when CustomerSettings.SuffixDeletedCustomers is on.
        customer.Deleted = true;
        await _customerRepository.UpdateAsync(customer);
    }

    #endregion

    #region Roles

    public virtual async Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true)
        => await IsInCustomerRoleAsync(customer, NopCustomerDefaults.RegisteredRoleName, onlyActiveCustomerRoles);

    public virtual async Task<bool> IsAdminAsync(Customer customer, bool onlyActiveCustomerRoles = true)
        => await IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName, onlyActiveCustomerRoles);

    public virtual async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true)
    {
        ArgumentNullException.ThrowIfNull(customer);
        var roles = await GetCustomerRolesAsync(customer, !onlyActiveCustomerRoles);
        return roles.Any(role => string.Equals(role.SystemName, customerRoleSystemName, StringComparison.InvariantCultureIgnoreCase));
    }

    public virtual Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false)
    {
        ArgumentNullException.ThrowIfNull(customer);
        var roleIds = _customerRoleMappingRepository.Table.Where(mapping => mapping.CustomerId == customer.Id)
            .Select(mapping => mapping.CustomerRoleId).ToHashSet();
        IList<CustomerRole> roles = _customerRoleRepository.Table.Where(role => roleIds.Contains(role.Id) && (showHidden || role.Active)).ToList();

        return Task.FromResult(roles);
    }

    public virtual Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName)
        => Task.FromResult(string.IsNullOrWhiteSpace(systemName) ? null
            : _customerRoleRepository.Table.FirstOrDefault(role => string.Equals(role.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase)));

    public virtual async Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping)
        => await _customerRoleMappingRepository.InsertAsync(roleMapping);

    #endregion

    #region Addresses

    /// <summary>
    /// This stub passes a null customer on as a null id and returns any address with that id;
    /// nopCommerce throws ArgumentNullException on a null customer and returns the address only
    /// when it is mapped to that customer, and the shipping lookup below differs the same way.
    /// </summary>
    public virtual Task<Address> GetCustomerBillingAddressAsync(Customer customer)
        => _addressRepository.GetByIdAsync(customer?.BillingAddressId);

    public virtual Task<Address> GetCustomerShippingAddressAsync(Customer customer)
        => _addressRepository.GetByIdAsync(customer?.ShippingAddressId);

    #endregion
}
