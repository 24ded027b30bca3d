using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasIntegrationRequest
{
    [JsonProperty("type")]
    public string Type { get; set; } = "http";

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("http")]
    public GorgiasHttpIntegration Http { get; set; }
}
