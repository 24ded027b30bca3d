using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class SidebarAddress
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("company")]
    public string Company { get; set; }

    [JsonProperty("address1")]
    public string Address1 { get; set; }

    [JsonProperty("address2")]
    public string Address2 { get; set; }

    [JsonProperty("city")]
    public string City { get; set; }

    [JsonProperty("zip_postal_code")]
    public string ZipPostalCode { get; set; }

    [JsonProperty("state_province")]
    public string StateProvince { get; set; }

    [JsonProperty("country")]
    public string Country { get; set; }

    [JsonProperty("phone")]
    public string Phone { get; set; }

    [JsonProperty("formatted")]
    public string Formatted { get; set; }
}
