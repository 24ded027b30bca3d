using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Gorgias.Models;

/// <summary>
/// Represents a customer sync queue item list model.
/// </summary>
public partial record GorgiasCustomerSyncListModel : BasePagedListModel<GorgiasCustomerSyncModel>
{
}
