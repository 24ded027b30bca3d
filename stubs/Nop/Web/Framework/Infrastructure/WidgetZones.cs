// Stand-in for nopCommerce (Nop.Web.Framework.Infrastructure): names of the widget zones the host renders.
namespace Nop.Web.Framework.Infrastructure;

public static partial class PublicWidgetZones
{
    public const string BodyEndHtmlTagBefore = "body_end_html_tag_before";
    public const string OrderDetailsPageBottom = "orderdetails_page_bottom";
}

public static partial class AdminWidgetZones
{
    public const string CustomerDetailsBlock = "admin_customer_details_block";
    public const string OrderDetailsBlock = "admin_order_details_block";
}
