/*
 * Models an order inside GorgiasActionResponse.Order, mapping each property to a camelCase JSON
 * key. Text fields default to empty strings rather than null, and a missing Id reads as 0.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasActionOrder
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("number")]
    public string Number { get; set; } = string.Empty;

    [JsonProperty("status")]
    public string Status { get; set; } = string.Empty;

    [JsonProperty("paymentStatus")]
    public string PaymentStatus { get; set; } = string.Empty;

    [JsonProperty("shippingStatus")]
    public string ShippingStatus { get; set; } = string.Empty;

    [JsonProperty("refunded")]
    public string Refunded { get; set; } = string.Empty;
}
