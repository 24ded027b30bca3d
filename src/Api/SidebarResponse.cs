using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class SidebarResponse
{
    [JsonProperty("found")]
    public bool Found { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("notice")]
    public string Notice { get; set; }

    [JsonProperty("truncated")]
    public bool Truncated { get; set; }

    [JsonProperty("generated_at_utc")]
    public string GeneratedAtUtc { get; set; }

    [JsonProperty("plugin_version")]
    public string PluginVersion { get; set; }

    [JsonProperty("store")]
    public SidebarStore Store { get; set; }

    [JsonProperty("customer")]
    public SidebarCustomer Customer { get; set; }

    [JsonProperty("customer_orders")]
    public List<SidebarOrder> Orders { get; set; } = new();

    [JsonProperty("return_requests")]
    public List<SidebarReturnRequest> ReturnRequests { get; set; } = new();
}
