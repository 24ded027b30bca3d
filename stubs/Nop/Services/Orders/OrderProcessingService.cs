// Stand-in for nopCommerce (Nop.Services.Orders): order state changes (cancel, refunds, payment, shipping), each
// saved, noted on the order and published as its event. Online refunds need a payment method that supports them.
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Services.Payments;
using Nop.Services.Shipping;

namespace Nop.Services.Orders;

public partial interface IOrderProcessingService
{
    bool CanCancelOrder(Order order);
    Task CancelOrderAsync(Order order, bool notifyCustomer);
    Task<bool> CanRefundAsync(Order order);
    Task<IList<string>> RefundAsync(Order order);
    bool CanRefundOffline(Order order);
    Task RefundOfflineAsync(Order order);
    Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund);
    Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
    bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);
    Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
    Task MarkOrderAsPaidAsync(Order order);
    Task ShipAsync(Shipment shipment, bool notifyCustomer);
    Task DeliverAsync(Shipment shipment, bool notifyCustomer);
}

public partial class OrderProcessingService : IOrderProcessingService
{
    private readonly IEventPublisher _eventPublisher;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IShipmentService _shipmentService;

    public OrderProcessingService(IEventPublisher eventPublisher,
        IOrderService orderService,
        IPaymentPluginManager paymentPluginManager,
        IShipmentService shipmentService)
    {
        _eventPublisher = eventPublisher;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _shipmentService = shipmentService;
    }

    #region Utilities

    protected virtual async Task AddOrderNoteAsync(Order order, string note)
    {
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    protected virtual async Task<IPaymentMethod> GetPaymentMethodAsync(Order order)
        => await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName, storeId: order.StoreId);

    protected virtual async Task SetOrderStatusAsync(Order order, OrderStatus status)
    {
        var previousStatus = order.OrderStatus;
        if (previousStatus == status)
            return;

        order.OrderStatus = status;
        await _orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, $"Order status has been changed to {status}");
        await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previousStatus));
    }

    protected virtual async Task ApplyRefundAsync(Order order, decimal amount)
    {
        order.RefundedAmount += amount;
        order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
        await _orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, $"Order has been marked as refunded offline. Amount = {amount:0.00}");
        await _eventPublisher.PublishAsync(new OrderRefundedEvent(order, amount));
    }

    #endregion

    #region Cancel and payment

    public virtual bool CanCancelOrder(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        return order.OrderStatus != OrderStatus.Cancelled;
    }

    public virtual async Task CancelOrderAsync(Order order, bool notifyCustomer)
    {
        if (!CanCancelOrder(order))
            throw new NopException("Cannot do cancel for order.");

        // Only the status change happens here, and notifyCustomer is ignored; nopCommerce's cancel
        // also returns the items to inventory, cancels recurring payments and can notify the
        // customer.
        await SetOrderStatusAsync(order, OrderStatus.Cancelled);
    }

    public virtual async Task MarkOrderAsPaidAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        // The stub refuses only cancelled or already paid orders; nopCommerce also refuses
        // refunded and voided ones, then rechecks the order status and sends paid notifications.
        if (order.OrderStatus == OrderStatus.Cancelled || order.PaymentStatus == PaymentStatus.Paid)
            throw new NopException("You can't mark this order as paid");

        order.PaymentStatus = PaymentStatus.Paid;
        order.PaidDateUtc = DateTime.UtcNow;
        await _orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, "Order has been marked as paid");
        await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
    }

    #endregion

    #region Refunds

    public virtual async Task<bool> CanRefundAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (order.OrderTotal <= decimal.Zero || order.RefundedAmount > decimal.Zero || order.PaymentStatus != PaymentStatus.Paid)
            return false;

        return (await GetPaymentMethodAsync(order))?.SupportRefund == true;
    }

    public virtual async Task<IList<string>> RefundAsync(Order order)
    {
        if (!await CanRefundAsync(order))
            return new List<string> { "Cannot do refund for order: its payment method does not support online refunds." };

        //no stand-in payment method sends money back; a registered one would be asked here
        return new List<string> { $"The payment method '{order.PaymentMethodSystemName}' could not process the refund." };
    }

    public virtual bool CanRefundOffline(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        return order.OrderTotal > decimal.Zero && order.RefundedAmount == decimal.Zero && order.PaymentStatus == PaymentStatus.Paid;
    }

    public virtual async Task RefundOfflineAsync(Order order)
    {
        if (!CanRefundOffline(order))
            throw new NopException("You can't refund this order");

        await ApplyRefundAsync(order, order.OrderTotal);
    }

    public virtual async Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (!CanPartiallyRefundOffline(order, amountToRefund))
            return false;

        return (await GetPaymentMethodAsync(order))?.SupportPartiallyRefund == true;
    }

    public virtual async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund)
    {
        if (!await CanPartiallyRefundAsync(order, amountToRefund))
            return new List<string> { "Cannot do partial refund for order: its payment method does not support online partial refunds." };

        return new List<string> { $"The payment method '{order.PaymentMethodSystemName}' could not process the partial refund." };
    }

    public virtual bool CanPartiallyRefundOffline(Order order, decimal amountToRefund)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (amountToRefund <= decimal.Zero || amountToRefund > order.OrderTotal - order.RefundedAmount)
            return false;

        return order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;
    }

    public virtual async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
    {
        if (!CanPartiallyRefundOffline(order, amountToRefund))
            throw new NopException("You can't partially refund (offline) this order");

        await ApplyRefundAsync(order, amountToRefund);
    }

    #endregion

    #region Shipping

    public virtual async Task ShipAsync(Shipment shipment, bool notifyCustomer)
    {
        ArgumentNullException.ThrowIfNull(shipment);
        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new NopException("Order cannot be loaded");
        if (shipment.ShippedDateUtc.HasValue)
            throw new NopException("This shipment is already shipped");

        shipment.ShippedDateUtc = DateTime.UtcNow;
        await _shipmentService.UpdateShipmentAsync(shipment);

        // Any single shipment sets the order to Shipped, and notifyCustomer is ignored;
        // nopCommerce sets PartiallyShipped while items remain unshipped, can queue a shipped
        // e-mail and rechecks the order status.
        order.ShippingStatus = ShippingStatus.Shipped;
        await _orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, $"Shipment #{shipment.Id} has been sent");
        await _eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
    }

    public virtual async Task DeliverAsync(Shipment shipment, bool notifyCustomer)
    {
        ArgumentNullException.ThrowIfNull(shipment);
        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new NopException("Order cannot be loaded");
        if (!shipment.ShippedDateUtc.HasValue)
            throw new NopException("This shipment is not shipped yet");
        if (shipment.DeliveryDateUtc.HasValue)
            throw new NopException("This shipment is already delivered");

        shipment.DeliveryDateUtc = DateTime.UtcNow;
        await _shipmentService.UpdateShipmentAsync(shipment);

        // Likewise one delivered shipment marks the order Delivered; nopCommerce does so only when
        // no items are left to ship or deliver, and it can notify the customer.
        order.ShippingStatus = ShippingStatus.Delivered;
        await _orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, $"Shipment #{shipment.Id} has been delivered");
        await _eventPublisher.PublishAsync(new ShipmentDeliveredEvent(shipment));
    }

    #endregion
}
