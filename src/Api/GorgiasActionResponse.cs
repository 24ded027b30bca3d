using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasActionResponse
{
    [JsonProperty("success")]
    public bool Success { get; set; }

    [JsonProperty("order")]
    public GorgiasActionOrder? Order { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Used to set the HTTP status code when returning the response (not part of the JSON payload).
    /// </summary>
    [JsonIgnore]
    public int StatusCode { get; set; } = 200;
}
