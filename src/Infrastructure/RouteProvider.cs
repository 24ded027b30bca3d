/*
 * Maps the plugin's eight fixed endpoints to controller actions. The names and paths all come from
 * GorgiasDefaults. Seven of them route to GorgiasApi, the endpoints that Gorgias calls. The order
 * question route goes to GorgiasPublic.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.Gorgias.Infrastructure;

/// <summary>
/// Represents plugin route provider: the public paths Gorgias and the storefront call
/// </summary>
public class RouteProvider : IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // Local helper that passes controller and action as route defaults through an anonymous
        // object, so each line below only names the route, its pattern and its target.
        void map(string name, string pattern, string controller, string action) =>
            endpointRouteBuilder.MapControllerRoute(name, pattern, new { controller, action });

        map(GorgiasDefaults.PingRouteName, GorgiasDefaults.PingPath, "GorgiasApi", "Ping");
        map(GorgiasDefaults.SidebarRouteName, GorgiasDefaults.SidebarPath, "GorgiasApi", "Sidebar");
        map(GorgiasDefaults.CancelOrderRouteName, GorgiasDefaults.CancelOrderPath, "GorgiasApi", "CancelOrder");
        map(GorgiasDefaults.RefundOrderRouteName, GorgiasDefaults.RefundOrderPath, "GorgiasApi", "RefundOrder");
        map(GorgiasDefaults.PartialRefundRouteName, GorgiasDefaults.PartialRefundPath, "GorgiasApi", "PartiallyRefundOrder");
        map(GorgiasDefaults.ResendConfirmationRouteName, GorgiasDefaults.ResendConfirmationPath, "GorgiasApi", "ResendOrderConfirmation");
        map(GorgiasDefaults.AddNoteRouteName, GorgiasDefaults.AddNotePath, "GorgiasApi", "AddOrderNote");
        // The order id is a path segment with an int constraint, so a request whose segment is not
        // an integer does not match this route.
        map(GorgiasDefaults.AskAboutOrderRouteName, GorgiasDefaults.AskAboutOrderPath + "/{orderId:int}", "GorgiasPublic", "AskAboutOrder");
    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => 0;
}
