using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasAccount
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("domain")]
    public string Domain { get; set; }
}
