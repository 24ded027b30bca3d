// Stand-in for nopCommerce (Nop.Services.Payments): payment method plugins. The stand-in has none; a host may
// register IPaymentMethod implementations.
using Nop.Core.Domain.Customers;
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

public partial interface IPaymentMethod : IPlugin
{
    bool SupportRefund { get; }
    bool SupportPartiallyRefund { get; }
}

public partial interface IPaymentPluginManager
{
    /// <summary>Registered payment method with the system name; null when there is none</summary>
    Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
}

public partial class PaymentPluginManager : IPaymentPluginManager
{
    private readonly IEnumerable<IPaymentMethod> _paymentMethods;

    public PaymentPluginManager(IEnumerable<IPaymentMethod> paymentMethods)
    {
        _paymentMethods = paymentMethods;
    }

    public virtual Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
        => Task.FromResult(string.IsNullOrEmpty(systemName) ? null
            : _paymentMethods.FirstOrDefault(method => string.Equals(method.PluginDescriptor?.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase)));
}
