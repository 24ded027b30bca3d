using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasIntegration
{
    [JsonProperty("id")]
    public long Id { get; set; }
}
