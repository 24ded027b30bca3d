/*
 * Forwards nopCommerce customer, order and shipment events to the Gorgias services. Customer
 * events go straight to IGorgiasService, either as a sync with a source tag or as a deletion.
 * Order events first clear the order's cached sidebar data through IGorgiasSidebarService and then
 * call HandleOrderEventAsync. Shipment events load the shipment's order and go through that same
 * order path. The consumer keeps no state of its own beyond its three injected services.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Gdpr;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Services.Events;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.Gorgias
{
    public class EventConsumer : IConsumer<CustomerRegisteredEvent>, IConsumer<EntityUpdatedEvent<Customer>>, IConsumer<EntityDeletedEvent<Customer>>, IConsumer<CustomerPermanentlyDeleted>, IConsumer<OrderPlacedEvent>, IConsumer<OrderPaidEvent>, IConsumer<OrderRefundedEvent>, IConsumer<OrderStatusChangedEvent>, IConsumer<ShipmentSentEvent>, IConsumer<ShipmentDeliveredEvent>, IConsumer<ShipmentTrackingNumberSetEvent>
    {
        #region Fields

        private readonly IGorgiasService _gorgiasService;
        private readonly IGorgiasSidebarService _sidebarService;
        private readonly IOrderService _orderService;

        #endregion

        #region Ctor

        public EventConsumer(IGorgiasService gorgiasService, IGorgiasSidebarService sidebarService, IOrderService orderService)
        {
            _gorgiasService = gorgiasService;
            _sidebarService = sidebarService;
            _orderService = orderService;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// A null order is ignored. Only the cache invalidation is guarded, so an exception from
        /// HandleOrderEventAsync still reaches whoever published the order event.
        /// </summary>
        protected virtual async Task HandleOrderChangedAsync(Order order)
        {
            if (order == null)
                return;

            try
            {
                await _sidebarService.InvalidateOrderAsync(order);
            }
            catch
            {
                // cache invalidation must never affect the save that triggered it
            }

            await _gorgiasService.HandleOrderEventAsync(order);
        }

        /// <summary>
        /// The try covers the order lookup and the whole order path, so nothing thrown here reaches
        /// the shipment publisher. If the lookup returns null, the call ends at the null check in
        /// HandleOrderChangedAsync.
        /// </summary>
        protected virtual async Task HandleShipmentChangedAsync(Shipment shipment)
        {
            if (shipment == null)
                return;

            try
            {
                var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
                await HandleOrderChangedAsync(order);
            }
            catch
            {
                // best-effort: never break shipment processing from here
            }
        }

        #endregion

        #region Methods

        public async Task HandleEventAsync(CustomerRegisteredEvent eventMessage)
        {
            // The customer is passed without a null check, tagged with the Registration source.
            await _gorgiasService.HandleCustomerEventAsync(eventMessage.Customer, GorgiasSyncSource.Registration);
        }

        public async Task HandleEventAsync(EntityUpdatedEvent<Customer> eventMessage)
        {
            var customer = eventMessage.Entity;
            // An update event without an entity does nothing.
            if (customer == null)
                return;

            // A customer marked as deleted is handled as a deletion.
            if (customer.Deleted)
            {
                await _gorgiasService.HandleCustomerDeletedAsync(customer);
                return;
            }

            await _gorgiasService.HandleCustomerEventAsync(customer, GorgiasSyncSource.CustomerUpdated);
        }

        public async Task HandleEventAsync(EntityDeletedEvent<Customer> eventMessage)
        {
            // Unlike the update handler, this passes the entity on without checking it for null.
            await _gorgiasService.HandleCustomerDeletedAsync(eventMessage.Entity);
        }

        public async Task HandleEventAsync(CustomerPermanentlyDeleted eventMessage)
        {
            // Passes only the id and email carried by the event, not a Customer entity.
            await _gorgiasService.HandleCustomerPermanentlyDeletedAsync(eventMessage.CustomerId, eventMessage.Email);
        }

        // Order and shipment changes clear the cached sidebar data for the order
        // and are passed on to the service.

        public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
        {
            await HandleOrderChangedAsync(eventMessage.Order);
        }

        public async Task HandleEventAsync(OrderPaidEvent eventMessage)
        {
            await HandleOrderChangedAsync(eventMessage.Order);
        }

        public async Task HandleEventAsync(OrderRefundedEvent eventMessage)
        {
            await HandleOrderChangedAsync(eventMessage.Order);
        }

        public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
        {
            var order = eventMessage.Order;
            // The order is skipped when the status did not actually change (for example Pending to
            // Pending), so only real transitions clear the cache and reach the service.
            if (order == null || order.OrderStatus == eventMessage.PreviousOrderStatus)
                return;

            await HandleOrderChangedAsync(order);
        }

        public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
        {
            // The sent, delivered and tracking-number events all share HandleShipmentChangedAsync
            // and are treated the same way.
            await HandleShipmentChangedAsync(eventMessage.Shipment);
        }

        public async Task HandleEventAsync(ShipmentDeliveredEvent eventMessage)
        {
            await HandleShipmentChangedAsync(eventMessage.Shipment);
        }

        public async Task HandleEventAsync(ShipmentTrackingNumberSetEvent eventMessage)
        {
            await HandleShipmentChangedAsync(eventMessage.Shipment);
        }

        #endregion
    }
}
