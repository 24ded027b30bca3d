// Stand-in for nopCommerce (Nop.Web): the host's page models that widget zones pass to the plugin, and the
// admin system warnings.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Customers
{
    /// <summary>Customer edited on the admin customer page</summary>
    public partial record CustomerModel : BaseNopEntityModel
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    /// <summary>Order edited on the admin order page</summary>
    public partial record OrderModel : BaseNopEntityModel
    {
    }
}

namespace Nop.Web.Models.Order
{
    /// <summary>Order shown on the storefront order details page</summary>
    public partial record OrderDetailsModel : BaseNopEntityModel
    {
        public bool PrintMode { get; set; }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public partial record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        /// <summary>The text is HTML to show as is</summary>
        public bool DontEncode { get; set; }
    }

    /// <summary>Published while the admin system warnings are gathered; consumers add theirs</summary>
    public partial class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
