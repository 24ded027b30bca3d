using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasApiError
{
    [JsonProperty("error")]
    public JToken Error { get; set; }

    [JsonProperty("errors")]
    public JToken Errors { get; set; }

    [JsonProperty("msg")]
    public string Msg { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }
}
