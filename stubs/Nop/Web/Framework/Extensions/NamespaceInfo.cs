// Stand-in for nopCommerce (Nop.Web.Framework.Extensions): the plugin imports this namespace and uses nothing from it.
namespace Nop.Web.Framework.Extensions;

/// <summary>Keeps the namespace present</summary>
public static class ExtensionsNamespace
{
}
