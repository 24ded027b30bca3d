/*
 * Defines running one GorgiasOrderAction for a store with its settings and request, answered by a
 * GorgiasActionResponse.
 */
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

public interface IGorgiasOrderActionService
{
    Task<GorgiasActionResponse> ExecuteAsync(
        GorgiasOrderAction action, Store store, GorgiasSettings settings, GorgiasActionRequest request);
}
