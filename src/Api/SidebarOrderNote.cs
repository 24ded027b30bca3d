using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class SidebarOrderNote
{
    [JsonProperty("date")]
    public string Date { get; set; }

    [JsonProperty("note")]
    public string Note { get; set; }
}
