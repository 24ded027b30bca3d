using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class SidebarReturnRequest
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("number")]
    public string Number { get; set; }

    [JsonProperty("order_number")]
    public string OrderNumber { get; set; }

    [JsonProperty("product")]
    public string Product { get; set; }

    [JsonProperty("quantity")]
    public int Quantity { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("date")]
    public string Date { get; set; }

    [JsonProperty("admin_url")]
    public string AdminUrl { get; set; }
}
