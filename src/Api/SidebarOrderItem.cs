using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class SidebarOrderItem
{
    [JsonProperty("product_id")]
    public int ProductId { get; set; }

    [JsonProperty("product_title")]
    public string Name { get; set; }

    [JsonProperty("product_sku")]
    public string Sku { get; set; }

    [JsonProperty("attributes")]
    public string Attributes { get; set; }

    [JsonProperty("quantity")]
    public int Quantity { get; set; }

    [JsonProperty("price")]
    public string UnitPrice { get; set; }

    [JsonProperty("subtotal")]
    public string Total { get; set; }

    [JsonProperty("url")]
    public string AdminUrl { get; set; }
}
