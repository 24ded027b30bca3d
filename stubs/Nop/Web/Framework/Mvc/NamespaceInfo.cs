// Stand-in for nopCommerce (Nop.Web.Framework.Mvc): the plugin imports this namespace and uses nothing from it.
namespace Nop.Web.Framework.Mvc;

/// <summary>Keeps the namespace present</summary>
public static class MvcNamespace
{
}
