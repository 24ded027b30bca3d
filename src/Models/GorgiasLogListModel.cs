using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Gorgias.Models;

/// <summary>
/// Represents Gorgias log list model
/// </summary>
public record GorgiasLogListModel : BasePagedListModel<GorgiasLogModel>
{
}
