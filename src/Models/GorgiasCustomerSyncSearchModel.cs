/*
 * Holds the admin filters for the customer sync queue grid, with paging inherited from
 * BaseSearchModel: store, status, email and an optional customer ID, plus the option lists for the
 * store and status dropdowns. A second group of values, a store and an optional registration-from
 * date, is kept apart from the grid filter so that queuing customers for sync does not change the
 * list being viewed. Subdomain is carried alongside for the view.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Gorgias.Models;

/// <summary>
/// Represents a customer sync queue item search model.
/// </summary>
public partial record GorgiasCustomerSyncSearchModel : BaseSearchModel
{
    #region Ctor

    /// <summary>
    /// Creates a new instance of the <see cref="GorgiasCustomerSyncSearchModel"/> class.
    /// </summary>
    public GorgiasCustomerSyncSearchModel()
    {
        // Both lists start empty, so a view can enumerate them before any options are added;
        // whoever builds the model fills them afterwards.
        AvailableStores = new List<SelectListItem>();
        // A record copy made with "with" is shallow, so the copy shares these same list instances.
        AvailableStatuses = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the value of a search store
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Search.Store")]
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the values of the available stores
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; }

    /// <summary>
    /// Gets or sets the value of a search status
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Search.Status")]
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets the values of the available statuses
    /// </summary>
    public IList<SelectListItem> AvailableStatuses { get; set; }

    /// <summary>
    /// Gets or sets the value of a search email
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Search.Email")]
    public string Email { get; set; }

    /// <summary>
    /// Gets or sets the value of a search customer ID
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Search.CustomerId")]
    [UIHint("Int32Nullable")]
    public int? CustomerId { get; set; }

    /// <summary>
    /// Gets or sets the store whose registered customers are queued
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.Search.Store")]
    public int QueueAllStoreId { get; set; }

    /// <summary>
    /// Gets or sets the value from which to queue the customers sync
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Sync.QueueAll.From")]
    [UIHint("DateNullable")]
    public DateTime? RegisteredFrom { get; set; }

    /// <summary>
    /// Gets or sets the value of a subdomain
    /// </summary>
    public string Subdomain { get; set; }

    #endregion
}
