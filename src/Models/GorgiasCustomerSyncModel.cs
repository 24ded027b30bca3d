using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Gorgias.Models;

/// <summary>
/// Represents a customer sync queue item model.
/// </summary>
public partial record GorgiasCustomerSyncModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the value of the customer id
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Gets or sets the value of the customer name
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Fields.Customer")]
    public string CustomerName { get; set; }

    /// <summary>
    /// Gets or sets the value of the email
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Fields.Email")]
    public string Email { get; set; }

    /// <summary>
    /// Gets or sets the value of the store name
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Fields.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// Gets or sets the value of the status ID
    /// </summary>
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets the value of the status
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Fields.Status")]
    public string Status { get; set; }

    /// <summary>
    /// Gets or sets the value of the last source
    /// </summary>
    public string LastSource { get; set; }

    /// <summary>
    /// Gets or sets the value of the linked Gorgias customer ID
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Fields.GorgiasCustomerId")]
    public long? GorgiasCustomerId { get; set; }

    /// <summary>
    /// Gets or sets the value of the linked Gorgias customer URL
    /// </summary>
    public string GorgiasCustomerUrl { get; set; }

    /// <summary>
    /// Gets or sets the value of the attempt count
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Fields.Attempts")]
    public int Attempts { get; set; }

    /// <summary>
    /// Gets or sets the value of the last error message
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Fields.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets the date and time of the customer sync
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Fields.SyncedOn")]
    public DateTime? SyncedOn { get; set; }

    /// <summary>
    /// Gets or sets the date and time of the next customer sync attempt
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Fields.NextAttemptOn")]
    public DateTime? NextAttemptOn { get; set; }

    /// <summary>
    /// Gets or sets the date and time of the queue item last updated 
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Fields.UpdatedOn")]
    public DateTime UpdatedOn { get; set; }

    #endregion
}
