// Stand-in for nopCommerce (Nop.Web.Framework.Components): base of the view components.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Components;

public abstract partial class NopViewComponent : ViewComponent
{
}
