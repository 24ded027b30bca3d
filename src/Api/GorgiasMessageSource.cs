using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasMessageSource
{
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("from")]
    public GorgiasMessageAddress From { get; set; }

    [JsonProperty("to")]
    public List<GorgiasMessageAddress> To { get; set; }
}
