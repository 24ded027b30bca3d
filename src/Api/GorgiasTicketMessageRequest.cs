using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class GorgiasTicketMessageRequest
{
    [JsonProperty("channel")]
    public string Channel { get; set; }

    [JsonProperty("via")]
    public string Via { get; set; }

    [JsonProperty("from_agent")]
    public bool FromAgent { get; set; }

    [JsonProperty("public")]
    public bool Public { get; set; }

    [JsonProperty("sender")]
    public GorgiasTicketCustomer Sender { get; set; }

    [JsonProperty("source")]
    public GorgiasMessageSource Source { get; set; }

    [JsonProperty("subject")]
    public string Subject { get; set; }

    [JsonProperty("body_text")]
    public string BodyText { get; set; }

    [JsonProperty("body_html")]
    public string BodyHtml { get; set; }
}
