using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasTag
{
    [JsonProperty("name")]
    public string Name { get; set; }
}
