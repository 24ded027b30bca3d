// Stand-in for nopCommerce (Nop.Services.News): the plugin imports this namespace and uses nothing from it.
namespace Nop.Services.News;

/// <summary>Keeps the namespace present</summary>
public static class NewsNamespace
{
}
