using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Gorgias.Models;

/// <summary>
/// Represents a model for the Gorgias ask about order button on the public order detail page.
/// </summary>
public partial record AskAboutOrderButtonModel : BaseNopModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the value of the order id
    /// </summary>
    public int OrderId { get; set; }

    #endregion
}
