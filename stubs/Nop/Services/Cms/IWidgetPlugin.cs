// Stand-in for nopCommerce (Nop.Services.Cms): plugins that render view components in widget zones.
using Nop.Services.Plugins;

namespace Nop.Services.Cms;

public partial interface IWidgetPlugin : IPlugin
{
    bool HideInWidgetList { get; }
    Task<IList<string>> GetWidgetZonesAsync();
    /// <summary>Type of the view component to render in the zone</summary>
    Type GetWidgetViewComponent(string widgetZone);
}
