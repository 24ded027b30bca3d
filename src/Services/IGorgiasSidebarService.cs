/*
 * Defines building the sidebar response for a customer email, which is returned as JSON with a
 * Cached flag and the response object. It also defines invalidating cached sidebars by email or by
 * order.
 */
using MelveVo.Plugin.Misc.Gorgias.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

public interface IGorgiasSidebarService
{
    Task<SidebarResponse> BuildAsync(Store store, GorgiasSettings settings, string email);

    Task<(string Json, bool Cached, SidebarResponse Response)> GetSidebarJsonAsync(
        Store store, GorgiasSettings settings, string email, bool refresh);

    /// <summary>
    /// Accepts any number of emails through params.
    /// </summary>
    Task InvalidateAsync(params string[] emails);

    Task InvalidateOrderAsync(Order order);
}
