using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasTicket
{
    [JsonProperty("id")]
    public long Id { get; set; }
}
