// Stand-in for nopCommerce (Nop.Web.Framework.Mvc.Routing): routes that a plugin adds; the host calls every one.
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

public partial interface IRouteProvider
{
    void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

    /// <summary>Higher priorities are registered first</summary>
    int Priority { get; }
}
