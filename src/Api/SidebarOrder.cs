using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class SidebarOrder
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("order_number")]
    public string Number { get; set; }

    [JsonProperty("order_completed_at")]
    public string Date { get; set; }

    [JsonProperty("order_status")]
    public string Status { get; set; }

    [JsonProperty("payment_status")]
    public string PaymentStatus { get; set; }

    [JsonProperty("shipping_status")]
    public string ShippingStatus { get; set; }

    [JsonProperty("payment_method")]
    public string PaymentMethod { get; set; }

    [JsonProperty("shipping_method")]
    public string ShippingMethod { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("order_total")]
    public string Total { get; set; }

    [JsonProperty("total_value")]
    public decimal TotalValue { get; set; }

    [JsonProperty("subtotal")]
    public string Subtotal { get; set; }

    [JsonProperty("shipping")]
    public string Shipping { get; set; }

    [JsonProperty("tax")]
    public string Tax { get; set; }

    [JsonProperty("discount")]
    public string Discount { get; set; }

    [JsonProperty("refunded")]
    public string Refunded { get; set; }

    [JsonProperty("refunded_value")]
    public decimal RefundedValue { get; set; }

    [JsonProperty("remaining_refundable")]
    public string RemainingRefundable { get; set; }

    [JsonProperty("remaining_refundable_value")]
    public decimal RemainingRefundableValue { get; set; }

    [JsonProperty("paid_on")]
    public string PaidOn { get; set; }

    [JsonProperty("can_cancel")]
    public bool CanCancel { get; set; }

    [JsonProperty("can_refund")]
    public bool CanRefund { get; set; }

    [JsonProperty("can_partially_refund")]
    public bool CanPartiallyRefund { get; set; }

    [JsonProperty("items_count")]
    public int ItemsCount { get; set; }

    [JsonProperty("items_summary")]
    public string ItemsSummary { get; set; }

    [JsonProperty("order_url")]
    public string AdminUrl { get; set; }

    [JsonProperty("customer_url")]
    public string CustomerUrl { get; set; }

    [JsonProperty("shipping_address")]
    public SidebarAddress ShippingAddress { get; set; }

    [JsonProperty("order_lines")]
    public List<SidebarOrderItem> Items { get; set; } = new();

    [JsonProperty("shipments")]
    public List<SidebarShipment> Shipments { get; set; } = new();

    [JsonProperty("notes")]
    public List<SidebarOrderNote> Notes { get; set; } = new();
}
