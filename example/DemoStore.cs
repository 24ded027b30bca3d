using MelveVo.Plugin.Misc.Gorgias;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace Example;

/// <summary>
/// Installs the plugin as nopCommerce does (its migrations, then InstallAsync) on a small seeded demo store
/// </summary>
public static class DemoStore
{
    public const string AdminEmail = "admin@example.com";
    public const string CustomerEmail = "jane.doe@example.com";
    public const string GuestEmail = "guest.buyer@example.com";

    public static async Task InstallAsync(IServiceProvider services, IConfiguration configuration)
    {
        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;
        async Task<T> Insert<T>(T entity) where T : BaseEntity
        {
            await provider.GetRequiredService<IRepository<T>>().InsertAsync(entity, false);
            return entity;
        }

        var now = DateTime.UtcNow;
        var store = await Insert(new Store { Name = "Demo store", Url = configuration["Urls"]?.Split(';')[0].TrimEnd('/') + "/" });
        var language = await Insert(new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true });
        var currency = await Insert(new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1, DisplayLocale = "en-US" });
        var emailAccount = await Insert(new EmailAccount { Email = "shop@example.com", DisplayName = store.Name });

        //the host's own texts that the plugin's pages use
        await provider.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Admin.Common.All"] = "All",
            ["Admin.System.Log.Deleted"] = "The log entry was deleted."
        });

        var settingService = provider.GetRequiredService<ISettingService>();
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currency.Id });
        await settingService.SaveSettingAsync(new EmailAccountSettings { DefaultEmailAccountId = emailAccount.Id });

        var administrators = await Insert(new CustomerRole { Name = "Administrators", SystemName = NopCustomerDefaults.AdministratorsRoleName, Active = true });
        var registered = await Insert(new CustomerRole { Name = "Registered", SystemName = NopCustomerDefaults.RegisteredRoleName, Active = true });
        var guests = await Insert(new CustomerRole { Name = "Guests", SystemName = NopCustomerDefaults.GuestsRoleName, Active = true });

        async Task<Customer> AddCustomer(string email, string firstName, string lastName, params CustomerRole[] roles)
        {
            var customer = await Insert(new Customer
            {
                Email = email, FirstName = firstName, LastName = lastName, Active = true, LanguageId = language.Id,
                RegisteredInStoreId = store.Id, CreatedOnUtc = now.AddDays(-30), LastActivityDateUtc = now
            });
            foreach (var role in roles)
                await Insert(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = role.Id });
            return customer;
        }

        Task<Address> AddAddress(string email, string firstName, string lastName, string address1, string city) => Insert(new Address
        {
            Email = email, FirstName = firstName, LastName = lastName, Address1 = address1, City = city,
            ZipPostalCode = "10001", PhoneNumber = "+1 212 555 0100", CreatedOnUtc = now
        });

        await AddCustomer(AdminEmail, "Alex", "Admin", administrators, registered);

        var jane = await AddCustomer(CustomerEmail, "Jane", "Doe", registered);
        jane.Phone = "+1 212 555 0101";
        jane.BillingAddressId = (await AddAddress(CustomerEmail, "Jane", "Doe", "1 Main Street", "New York")).Id;
        jane.ShippingAddressId = (await AddAddress(CustomerEmail, "Jane", "Doe", "5 Harbour Road", "Boston")).Id;
        await provider.GetRequiredService<IRepository<Customer>>().UpdateAsync(jane, false);

        var guest = await AddCustomer(null, null, null, guests);
        var guestAddress = await AddAddress(GuestEmail, "Sam", "Guest", "9 Side Lane", "Chicago");

        var mug = await Insert(new Product { Name = "Coffee mug", Sku = "MUG-01" });
        var shirt = await Insert(new Product { Name = "T-shirt", Sku = "TEE-01" });

        async Task<Order> AddOrder(Customer customer, int billingAddressId, int? shippingAddressId, string number,
            OrderStatus status, PaymentStatus payment, ShippingStatus shipping, Product product, int quantity, decimal price)
        {
            var total = quantity * price;
            var order = await Insert(new Order
            {
                CustomOrderNumber = number, StoreId = store.Id, CustomerId = customer.Id, BillingAddressId = billingAddressId,
                ShippingAddressId = shippingAddressId, OrderStatus = status, PaymentStatus = payment, ShippingStatus = shipping,
                PaymentMethodSystemName = "Payments.CheckMoneyOrder", CustomerCurrencyCode = currency.CurrencyCode, CurrencyRate = 1,
                CustomerLanguageId = language.Id, OrderSubtotalInclTax = total, OrderSubtotalExclTax = total, OrderTotal = total,
                PaidDateUtc = payment == PaymentStatus.Paid ? now.AddDays(-9) : null, ShippingMethod = "Ground",
                CreatedOnUtc = now.AddDays(-10 + int.Parse(number[^1..]))
            });
            await Insert(new OrderItem
            {
                OrderId = order.Id, ProductId = product.Id, Quantity = quantity, UnitPriceInclTax = price, UnitPriceExclTax = price,
                PriceInclTax = total, PriceExclTax = total
            });
            return order;
        }

        var paid = await AddOrder(jane, jane.BillingAddressId.Value, jane.ShippingAddressId, "1001",
            OrderStatus.Complete, PaymentStatus.Paid, ShippingStatus.Shipped, mug, 2, 12.50m);
        await Insert(new Shipment { OrderId = paid.Id, TrackingNumber = "1Z999AA10123456784", ShippedDateUtc = now.AddDays(-8), CreatedOnUtc = now.AddDays(-8) });
        var paidItem = (await provider.GetRequiredService<IRepository<OrderItem>>().Table.FirstOrDefaultAsync(item => item.OrderId == paid.Id));
        await Insert(new ReturnRequest { CustomNumber = "RR-1", StoreId = store.Id, OrderItemId = paidItem.Id, CustomerId = jane.Id, Quantity = 1, CreatedOnUtc = now.AddDays(-2) });

        await AddOrder(jane, jane.BillingAddressId.Value, jane.ShippingAddressId, "1002",
            OrderStatus.Pending, PaymentStatus.Pending, ShippingStatus.NotYetShipped, shirt, 1, 20m);
        await AddOrder(guest, guestAddress.Id, guestAddress.Id, "1003",
            OrderStatus.Processing, PaymentStatus.Paid, ShippingStatus.NotYetShipped, shirt, 3, 20m);

        //the plugin's install, as nopCommerce runs it: its migrations, then InstallAsync
        SqliteMigrator.MigrateUp(typeof(GorgiasPlugin).Assembly, configuration.GetConnectionString("Plugins"));
        await provider.GetRequiredService<GorgiasPlugin>().InstallAsync();
    }
}
