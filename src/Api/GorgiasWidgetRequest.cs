using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasWidgetRequest
{
    [JsonProperty("type")]
    public string Type { get; set; } = "http";

    [JsonProperty("context")]
    public string Context { get; set; } = "ticket";

    [JsonProperty("integration_id")]
    public long IntegrationId { get; set; }

    [JsonProperty("template")]
    public JObject Template { get; set; }
}
