using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Gorgias.Models;

/// <summary>
/// Represents Gorgias log search model's
/// </summary>
public record GorgiasLogSearchModel : BaseSearchModel
{
    #region Ctor

    public GorgiasLogSearchModel()
    {
        AvailableStores = [];
        AvailableLogTypes = [];
        AvailableLogLevels = [];
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the logs created from definition
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.Search.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }

    /// <summary>
    /// Gets or sets the logs created to definition
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.Search.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }

    /// <summary>
    /// Gets or sets the store identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.Search.Store")]
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the available stores
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; }

    /// <summary>
    /// Gets or sets the Gorgias Log type identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.Search.LogType")]
    public int LogTypeId { get; set; }

    /// <summary>
    /// Gets or sets the available log types
    /// </summary>
    public IList<SelectListItem> AvailableLogTypes { get; set; }

    /// <summary>
    /// Gets or sets the Gorgias Log log level identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.Search.LogLevel")]
    public int LogLevelId { get; set; }

    /// <summary>
    /// Gets or sets the available log levels
    /// </summary>
    public IList<SelectListItem> AvailableLogLevels { get; set; }

    /// <summary>
    /// Gets or sets the Gorgias Log customer identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.Search.CustomerId")]
    [UIHint("Int32Nullable")]
    public int? CustomerId { get; set; }

    /// <summary>
    /// Gets or sets the Gorgias Log Order identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    /// <summary>
    /// Gets or sets the Gorgias Log search text
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.Search.SearchText")]
    public string SearchText { get; set; }

    #endregion
}
