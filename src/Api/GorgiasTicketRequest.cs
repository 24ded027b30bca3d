using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasTicketRequest
{
    [JsonProperty("customer")]
    public GorgiasTicketCustomer Customer { get; set; }

    [JsonProperty("channel")]
    public string Channel { get; set; }

    [JsonProperty("via")]
    public string Via { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("priority")]
    public string Priority { get; set; }

    [JsonProperty("subject")]
    public string Subject { get; set; }

    [JsonProperty("external_id")]
    public string ExternalId { get; set; }

    [JsonProperty("tags")]
    public List<GorgiasTag> Tags { get; set; }

    [JsonProperty("meta")]
    public Dictionary<string, object> Meta { get; set; }

    [JsonProperty("messages")]
    public List<GorgiasTicketMessageRequest> Messages { get; set; }
}
