// Stand-in for nopCommerce (Nop.Services.Shipping): shipments in memory; tracking URLs come from registered
// IShipmentTracker implementations (the stand-in has none).
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Shipping.Tracking;

namespace Nop.Services.Shipping.Tracking
{
    public partial interface IShipmentTracker
    {
        /// <summary>URL of the page that tracks the shipment</summary>
        Task<string> GetUrlAsync(string trackNumber, Shipment shipment = null);
    }
}

namespace Nop.Services.Shipping
{
    public partial interface IShipmentService
    {
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null);
        Task InsertShipmentAsync(Shipment shipment);
        Task UpdateShipmentAsync(Shipment shipment);
        /// <summary>Tracker for the shipment; null when no tracker is registered</summary>
        Task<IShipmentTracker> GetShipmentTrackerAsync(Shipment shipment);
    }

    public partial class ShipmentService : IShipmentService
    {
        private readonly IRepository<Shipment> _shipmentRepository;
        private readonly IEnumerable<IShipmentTracker> _shipmentTrackers;

        public ShipmentService(IRepository<Shipment> shipmentRepository, IEnumerable<IShipmentTracker> shipmentTrackers)
        {
            _shipmentRepository = shipmentRepository;
            _shipmentTrackers = shipmentTrackers;
        }

        public virtual Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null)
        {
            IList<Shipment> shipments = _shipmentRepository.Table
                .Where(shipment => shipment.OrderId == orderId && (!shipped.HasValue || shipment.ShippedDateUtc.HasValue == shipped.Value))
                .OrderBy(shipment => shipment.CreatedOnUtc).ThenBy(shipment => shipment.Id).ToList();
            return Task.FromResult(shipments);
        }

        public virtual async Task InsertShipmentAsync(Shipment shipment) => await _shipmentRepository.InsertAsync(shipment);

        public virtual async Task UpdateShipmentAsync(Shipment shipment) => await _shipmentRepository.UpdateAsync(shipment);

        public virtual Task<IShipmentTracker> GetShipmentTrackerAsync(Shipment shipment)
        {
            ArgumentNullException.ThrowIfNull(shipment);
            // Gives the first registered tracker whatever the shipment, or null when none is
            // registered. nopCommerce instead asks the shipping or pickup point plugin named on
            // the shipment's order for its tracker.
            return Task.FromResult(_shipmentTrackers.FirstOrDefault());
        }
    }
}
