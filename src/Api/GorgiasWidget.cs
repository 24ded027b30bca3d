using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasWidget
{
    [JsonProperty("id")]
    public long Id { get; set; }
}
