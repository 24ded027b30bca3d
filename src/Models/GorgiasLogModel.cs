using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Gorgias.Models;

/// <summary>
/// Represents Gorgias Log model
/// </summary>
public record GorgiasLogModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the Store Name
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// Gets or sets the Log type Id
    /// </summary>
    public int LogTypeId { get; set; }

    /// <summary>
    /// Gets or sets the Log type
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.LogType")]
    public string LogType { get; set; }

    /// <summary>
    /// Gets or sets the log Level id
    /// </summary>
    public int LogLevelId { get; set; }

    /// <summary>
    /// Gets or sets the log level
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.LogLevel")]
    public string LogLevel { get; set; }

    /// <summary>
    /// Gets or sets the Customer identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.CustomerId")]
    public int CustomerId { get; set; }

    /// <summary>
    /// Gets or sets the Customer email
    /// </summary>
    public string CustomerEmail { get; set; }

    /// <summary>
    /// Gets or sets the Order Id
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.OrderId")]
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the Custom Order Number
    /// </summary>
    public string CustomOrderNumber { get; set; }

    /// <summary>
    /// Gets or sets the Agent email
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.AgentEmail")]
    public string AgentEmail { get; set; }

    /// <summary>
    /// Gets or sets the Message
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.Message")]
    public string Message { get; set; }

    /// <summary>
    /// Gets or sets the details
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.Details")]
    public string Details { get; set; }

    /// <summary>
    /// Gets or sets the created on date
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Gorgias.Log.CreatedOn")]
    public DateTime CreatedOn { get; set; }

    #endregion
}
