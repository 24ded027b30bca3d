using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Gorgias.Models;

/// <summary>
/// Represents a model for the Gorgias chat widget on the public pages.
/// </summary>
public partial record ChatWidgetModel : BaseNopModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the snippet
    /// </summary>
    public string Snippet { get; set; }

    /// <summary>
    /// Gets or sets the email
    /// </summary>
    public string Email { get; set; }

    #endregion
}
