using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.Gorgias.Api;

public class SidebarCustomer
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("is_guest")]
    public bool IsGuest { get; set; }

    [JsonProperty("active")]
    public bool Active { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("first_name")]
    public string FirstName { get; set; }

    [JsonProperty("last_name")]
    public string LastName { get; set; }

    [JsonProperty("full_name")]
    public string FullName { get; set; }

    [JsonProperty("company")]
    public string Company { get; set; }

    [JsonProperty("phone")]
    public string Phone { get; set; }

    [JsonProperty("language")]
    public string Language { get; set; }

    [JsonProperty("roles")]
    public string Roles { get; set; }

    [JsonProperty("registered_on")]
    public string RegisteredOn { get; set; }

    [JsonProperty("last_activity")]
    public string LastActivity { get; set; }

    [JsonProperty("is_tax_exempt")]
    public bool IsTaxExempt { get; set; }

    [JsonProperty("vat_number")]
    public string VatNumber { get; set; }

    [JsonProperty("vat_number_status")]
    public string VatNumberStatus { get; set; }

    [JsonProperty("reward_points")]
    public int RewardPoints { get; set; }

    [JsonProperty("newsletter")]
    public string Newsletter { get; set; }

    [JsonProperty("orders_count")]
    public int OrdersCount { get; set; }

    [JsonProperty("total_spent")]
    public string TotalSpent { get; set; }

    [JsonProperty("total_spent_value")]
    public decimal TotalSpentValue { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("average_order")]
    public string AverageOrder { get; set; }

    [JsonProperty("first_order_date")]
    public string FirstOrderDate { get; set; }

    [JsonProperty("last_order_date")]
    public string LastOrderDate { get; set; }

    [JsonProperty("last_order_number")]
    public string LastOrderNumber { get; set; }

    [JsonProperty("admin_url")]
    public string AdminUrl { get; set; }

    [JsonProperty("billing_address")]
    public SidebarAddress BillingAddress { get; set; }

    [JsonProperty("shipping_address")]
    public SidebarAddress ShippingAddress { get; set; }
}
