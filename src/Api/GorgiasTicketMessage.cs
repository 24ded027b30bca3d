using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasTicketMessage
{
    [JsonProperty("id")]
    public long Id { get; set; }
}
