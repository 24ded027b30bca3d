using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasHttpIntegration
{
    [JsonProperty("url")]
    public string Url { get; set; }

    [JsonProperty("method")]
    public string Method { get; set; }

    [JsonProperty("headers")]
    public Dictionary<string, string> Headers { get; set; }

    [JsonProperty("triggers")]
    public Dictionary<string, bool> Triggers { get; set; }

    [JsonProperty("request_content_type")]
    public string RequestContentType { get; set; }

    [JsonProperty("response_content_type")]
    public string ResponseContentType { get; set; }
}
