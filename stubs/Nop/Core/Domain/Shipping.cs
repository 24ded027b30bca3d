// Stand-in for nopCommerce (Nop.Core.Domain.Shipping): shipments, shipping states and shipment events.
namespace Nop.Core.Domain.Shipping;

public partial class Shipment : BaseEntity
{
    /// <summary>
    /// Has no total weight or admin comment, both of which nopCommerce's Shipment carries.
    /// </summary>
    public int OrderId { get; set; }
    public string TrackingNumber { get; set; }
    public DateTime? ShippedDateUtc { get; set; }
    public DateTime? DeliveryDateUtc { get; set; }
    public DateTime? ReadyForPickupDateUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public enum ShippingStatus
{
    ShippingNotRequired = 10,
    NotYetShipped = 20,
    PartiallyShipped = 25,
    Shipped = 30,
    Delivered = 40
}

public partial class ShipmentSentEvent
{
    public ShipmentSentEvent(Shipment shipment) => Shipment = shipment;

    public Shipment Shipment { get; }
}

public partial class ShipmentDeliveredEvent
{
    public ShipmentDeliveredEvent(Shipment shipment) => Shipment = shipment;

    public Shipment Shipment { get; }
}

public partial class ShipmentTrackingNumberSetEvent
{
    public ShipmentTrackingNumberSetEvent(Shipment shipment) => Shipment = shipment;

    public Shipment Shipment { get; }
}
