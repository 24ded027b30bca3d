using MelveVo.Plugin.Misc.Gorgias;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Areas.Admin.Models.Customers;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Models.Order;

namespace Example.Controllers;

/// <summary>
/// A host page: its title, the widget zones it renders and the model nopCommerce passes to them
/// </summary>
public record HostPageModel(string Title, object Data, params string[] Zones);

/// <summary>
/// The storefront pages of the host: a plain page and the order details page
/// </summary>
public class HostController : Controller
{
    public IActionResult Index() =>
        View("Page", new HostPageModel("Demo store", null, PublicWidgetZones.BodyEndHtmlTagBefore));

    public IActionResult OrderDetails(int orderId) =>
        View("Page", new HostPageModel($"Order {orderId}", new OrderDetailsModel { Id = orderId },
            PublicWidgetZones.OrderDetailsPageBottom, PublicWidgetZones.BodyEndHtmlTagBefore));
}

/// <summary>
/// The admin customer page of the host
/// </summary>
[Area("Admin")]
public class CustomerController : Controller
{
    public IActionResult Edit(int id) =>
        View("~/Views/Host/Page.cshtml", new HostPageModel($"Customer {id}", new CustomerModel { Id = id }, AdminWidgetZones.CustomerDetailsBlock));
}

/// <summary>
/// The admin order page of the host
/// </summary>
[Area("Admin")]
public class OrderController : Controller
{
    public IActionResult Edit(int id) =>
        View("~/Views/Host/Page.cshtml", new HostPageModel($"Order {id}", new OrderModel { Id = id }, AdminWidgetZones.OrderDetailsBlock));
}
