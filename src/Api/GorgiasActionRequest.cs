namespace MelveVo.Plugin.Misc.Gorgias.Api;

/// <summary>
/// Represents an order action requested from the Gorgias sidebar
/// </summary>
public class GorgiasActionRequest
{
    public int OrderId { get; set; }

    public string OrderNumber { get; set; }

    public string Email { get; set; }

    public string Agent { get; set; }

    public long? TicketId { get; set; }

    public decimal? Amount { get; set; }

    public string Note { get; set; }

    public bool DisplayToCustomer { get; set; }

    public bool? NotifyCustomer { get; set; }
}
