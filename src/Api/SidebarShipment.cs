/*
 * Holds one shipment for the sidebar JSON. Newtonsoft.Json maps each property to the snake_case
 * key in its attribute, and the three date fields stay plain strings.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class SidebarShipment
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("tracking_number")]
    public string TrackingNumber { get; set; }

    [JsonProperty("url")]
    public string TrackingUrl { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("shipped_at")]
    public string ShippedOn { get; set; }

    [JsonProperty("delivered_on")]
    public string DeliveredOn { get; set; }

    [JsonProperty("ready_for_pickup_on")]
    public string ReadyForPickupOn { get; set; }
}
