// Stand-in for nopCommerce (Nop.Web): base classes of the admin and public controllers.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>Base of the controllers of the admin area</summary>
    [Area(AreaNames.ADMIN)]
    public abstract partial class BaseAdminController : Controller
    {
    }
}

namespace Nop.Web.Controllers
{
    /// <summary>Base of the storefront controllers</summary>
    public abstract partial class BasePublicController : Controller
    {
    }
}
