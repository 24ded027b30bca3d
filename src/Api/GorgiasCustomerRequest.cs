using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasCustomerRequest
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("external_id")]
    public string ExternalId { get; set; }

    [JsonProperty("language")]
    public string Language { get; set; }

    [JsonProperty("timezone")]
    public string Timezone { get; set; }

    [JsonProperty("channels")]
    public List<GorgiasCustomerChannel> Channels { get; set; }

    [JsonProperty("data")]
    public Dictionary<string, object> Data { get; set; }
}
