// Stand-in for nopCommerce (Nop.Core.Domain.Customers): customers, roles, their settings, events and defaults.
using Nop.Core.Configuration;
using Nop.Core.Domain.Tax;

namespace Nop.Core.Domain.Customers;

public partial class Customer : BaseEntity
{
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Company { get; set; }
    public string Phone { get; set; }
    public string VatNumber { get; set; }
    public int VatNumberStatusId { get; set; }
    public string TimeZoneId { get; set; }
    public bool IsTaxExempt { get; set; }
    public int? LanguageId { get; set; }
    public int? BillingAddressId { get; set; }
    public int? ShippingAddressId { get; set; }
    public bool Active { get; set; }
    public bool Deleted { get; set; }
    public bool IsSystemAccount { get; set; }
    public int RegisteredInStoreId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime LastActivityDateUtc { get; set; }

    public VatNumberStatus VatNumberStatus
    {
        get => (VatNumberStatus)VatNumberStatusId;
        set => VatNumberStatusId = (int)value;
    }
}

public partial class CustomerRole : BaseEntity
{
    public string Name { get; set; }
    public string SystemName { get; set; }
    public bool Active { get; set; }
}

public partial class CustomerCustomerRoleMapping : BaseEntity
{
    public int CustomerId { get; set; }
    public int CustomerRoleId { get; set; }
}

public partial class CustomerSettings : ISettings
{
    public bool AllowCustomersToSetTimeZone { get; set; }
}

public partial class DateTimeSettings : ISettings
{
    /// <summary>Time zone id of the store (empty: the machine's local zone)</summary>
    public string DefaultStoreTimeZoneId { get; set; }
    public bool AllowCustomersToSetTimeZone { get; set; }
}

/// <summary>Published when a customer has registered</summary>
public partial class CustomerRegisteredEvent
{
    public CustomerRegisteredEvent(Customer customer) => Customer = customer;

    public Customer Customer { get; }
}

public static partial class NopCustomerDefaults
{
    public const string RegisteredRoleName = "Registered";
    public const string GuestsRoleName = "Guests";
    public const string AdministratorsRoleName = "Administrators";

    /// <summary>Generic attribute: the customer accepted the cookie notice</summary>
    public const string EuCookieLawAcceptedAttribute = "EuCookieLaw.Accepted";

    /// <summary>Generic attribute: the customer is treated as an administrator by the widgets</summary>
    public const string IsAdminAttribute = "IsAdmin";

    /// <summary>Generic attribute: store chosen in the admin area for store-scoped settings</summary>
    public const string AdminAreaStoreScopeConfigurationAttribute = "AdminAreaStoreScopeConfiguration";
}
