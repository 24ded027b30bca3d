using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasCustomerChannel
{
    [JsonProperty("id")]
    public long? Id { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("address")]
    public string Address { get; set; }

    [JsonProperty("preferred")]
    public bool? Preferred { get; set; }
}
